/*
 * Runs an XCUITest bundle on one connected iOS device, behind a license check, and keeps it
 * running until it is told to stop. The host-level Run checks the license and takes a concurrency
 * token, then hands off to the second Run while it holds that token. The second Run first finds
 * the device through the muxer and reads its name through lockdown. It can set up H.264 screen
 * mirroring, then either prepares (and optionally resigns) a test bundle file or launches an
 * installed bundle by ID, and reports telemetry. For WebDriverAgent it waits for the agent's port
 * and can add port forwarding and a VNC server. It then blocks on a shared ManualResetEvent that a
 * device detach, Ctrl-C, process exit or a lapsed license can signal, and kills the test unless
 * the device went away.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Dalrilor.Common.FFmpeg;
using Dalrilor.Common.IO.Licensing;
using Dalrilor.Common.Licensing;
using Dalrilor.Devices.iOS.Managed;
using Dalrilor.iOS;
using Dalrilor.iOS.Apps;
using Dalrilor.iOS.CodeSigning;
using Dalrilor.iOS.QuickTime;
using Dalrilor.iOS.ScreenMirror;
using Dalrilor.Primitives;
using Dalrilor.Utilities;
using Dalrilor.Vnc.iOS;
using Dalrilor.WebDriverAgent;
using Resources = Dalrilor.WebDriverAgent.Resources;
using RemoteViewing.Vnc;
using System;
using System.CommandLine;
using System.CommandLine.IO;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace XcuitRunner
{
    /// <summary>
    /// The public constructor fills every field and rejects nulls. The second Run reads its
    /// services, its configuration and the device record from these fields, not from its arguments.
    /// </summary>
    internal class XcuitRunner
    {
        /// <summary>
        /// Host whose services the second Run resolves: the Valeria activator and context, the
        /// WebDriverAgent and MJPEG clients, the VNC server and the framebuffer source.
        /// </summary>
        private readonly IHost host;
        private readonly WebDriverAgentConfiguration webDriverAgentConfiguration;
        /// <summary>
        /// Shared mutable run state. Run sets Device, clears it and looks it up again, writes
        /// DeviceName twice, and prints VncPassword.
        /// </summary>
        private readonly XcuitrunnerConfiguration configuration;
        private readonly DeveloperProfilePackageFactory developerProfilePackageFactory;
        private readonly IpaPackageFactory ipaPackageFactory;
        private readonly ScreenMirrorProcessorFactory screenMirrorProcessorFactory;

        public XcuitRunner(
            IHost host,
            DeveloperProfilePackageFactory developerProfilePackageFactory,
            IpaPackageFactory ipaPackageFactory,
            ScreenMirrorProcessorFactory screenMirrorProcessorFactory,
            XcuitrunnerConfiguration xcuitrunnerConfiguration,
            WebDriverAgentConfiguration webDriverAgentConfiguration)
        {
            this.host = host ?? throw new ArgumentNullException(nameof(host));
            this.developerProfilePackageFactory = developerProfilePackageFactory ?? throw new ArgumentNullException(nameof(developerProfilePackageFactory));
            this.ipaPackageFactory = ipaPackageFactory ?? throw new ArgumentNullException(nameof(ipaPackageFactory));
            this.screenMirrorProcessorFactory = screenMirrorProcessorFactory ?? throw new ArgumentNullException(nameof(screenMirrorProcessorFactory));
            this.webDriverAgentConfiguration = webDriverAgentConfiguration ?? throw new ArgumentNullException(nameof(webDriverAgentConfiguration));

            this.configuration = xcuitrunnerConfiguration ?? throw new ArgumentNullException(nameof(xcuitrunnerConfiguration));
        }

        /// <summary>
        /// Leaves every field null. Both Run overloads reach the fields through the second one,
        /// which reads this.configuration and this.host right away.
        /// </summary>
        protected XcuitRunner()
        {
        }

        /// <summary>
        /// Returns LicenseInvalid when the license check fails or when no concurrency token can be
        /// had. Otherwise it returns whatever the second Run returns. The options are stored on the
        /// configuration service taken from the host argument before anything else runs.
        /// </summary>
        public async virtual Task<ExitCode> Run(IHost host, ProgramOptions options, ILoggerFactory loggerFactory, IConsole console)
        {
            XcuitrunnerConfiguration xcuitrunnerConfiguration = host.Services.GetService<XcuitrunnerConfiguration>();
            xcuitrunnerConfiguration.Options = options;

            LicenseInformation license = host.Services.GetRequiredService<LicenseInformation>();
            // One telemetry instance, built from the license, is passed down so that every
            // request, event and exception in the run goes through it and is flushed once at the
            // end.
            ApplicationInsights monitoring = new ApplicationInsights(license);
            // IsValid and LicenseErrors are read only after this call, so the early exit below
            // reflects the check for this application and device type.
            license.EnsureLicensed(ApplicationType.XcuiTestRunner, DeviceType.iOS);

            if (!license.IsValid)
            {
                foreach (string error in license.LicenseErrors)
                {
                    console.Error.WriteLine(error);
                }

                return ExitCode.LicenseInvalid;
            }

            // A null Current does not stop the run. It only prints the trial notice with the
            // computed machine ID, and the one-minute timer in the second Run keeps checking
            // IsValid.
            if (license.Current != null)
            {
                console.Out.WriteLine($"Using a license for {license.Current.MachineId} which expires on {license.Current.Expires}");
            }
            else
            {
                console.Out.WriteLine("No license found. The XCode UI Test Runner will stop after 5 minutes.");
                console.Out.WriteLine("You can request a trial license at http://license-portal.example/mwc/license?machineid=" + ComputerId.CalculateComputerId());
            }

            console.Out.WriteLine();

            // The token caps concurrent devices. On failure the message falls back to the computed
            // machine ID and to a limit of 1 when no license is loaded.
            if (!LicenseToken.Acquire(license, out IDisposable licenseToken))
            {
                console.Error.WriteLine($"Could not acquire a license token for {license.Current?.MachineId ?? ComputerId.CalculateComputerId()}. Your license allows {license.Current?.MaximumNumberOfConcurrentDevices ?? 1} concurrent devices");
                return ExitCode.LicenseInvalid;
            }

            // The token is released only when the second Run returns or throws, so the device slot
            // stays taken through the whole wait for exit.
            using (licenseToken)
            {
                WebDriverAgentInstaller installer = host.Services.GetRequiredService<WebDriverAgentInstaller>();

                return await this.Run(license, options, installer, loggerFactory, monitoring, console).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Returns DeviceNotFound, NotSupported or Success. Any exception is sent to telemetry and
        /// rethrown, and the finally block flushes telemetry and disposes the VNC server on every
        /// exit path, early returns included.
        /// </summary>
        public async Task<ExitCode> Run(LicenseInformation license, ProgramOptions options, WebDriverAgentInstaller installer, ILoggerFactory loggerFactory, ApplicationInsights monitoring, IConsole console, CancellationToken cancellationToken = default)
        {
            // Written by the detach callback on the listener's side and read after the wait, so
            // the method can tell a detach apart from Ctrl-C, process exit or a lapsed license.
            bool deviceDisconnected = false;
            ManualResetEvent closing;

            // Declared outside the try block so that the finally block can dispose them.
            IVncServer vncServer = null;
            IVncFramebufferSource framebufferSource = null;

            try
            {
                // Cleared first so that a failed lookup leaves null rather than a device from an
                // earlier call.
                this.configuration.Device = null;

                using (IMuxerDeviceClient muxer = installer.DeviceProvider.ManagedContext.CreateMuxerDeviceClient())
                {
                    this.configuration.Device = await muxer.GetDevice(options.Udid, cancellationToken).ConfigureAwait(false);
                    if (this.configuration.Device == null)
                    {
                        console.Error.WriteLine($"Could not find a device with UDID {options.Udid}.");
                        return ExitCode.DeviceNotFound;
                    }

                    // The session is started and stopped on the same lockdown connection, and only
                    // the device name is read inside it.
                    using (ILockdownClient lockdown = await installer.DeviceProvider.ManagedContext.ConnectToLockdown(this.configuration.Device, cancellationToken).ConfigureAwait(false))
                    {
                        await lockdown.StartSession(cancellationToken).ConfigureAwait(false);

                        configuration.DeviceName = await lockdown.GetDeviceName(cancellationToken).ConfigureAwait(false);

                        await lockdown.StopSession(cancellationToken).ConfigureAwait(false);
                    }
                }

                // The platform check comes before any bundle is written, resigned or launched, so
                // unsupported platforms return NotSupported without touching the device.
                if (options.H264)
                {
                    if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows) && !RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                    {
                        console.Error.WriteLine("H.264 streams are supported on Windows and Linux only.");
                        return ExitCode.NotSupported;
                    }

                    IValeriaActivator valeriaActivator = host.Services.GetRequiredService<IValeriaActivator>();
                    // The Valeria stream is requested only after the activator reports the device
                    // for this UDID.
                    await valeriaActivator.WaitForDevice(options.Udid, cancellationToken).ConfigureAwait(false);

                    ValeriaContext valeriaContext = host.Services.GetRequiredService<ValeriaContext>();
                    valeriaContext.ValeriaStream = await valeriaActivator.GetValeriaStream(cancellationToken).ConfigureAwait(false);
                    valeriaContext.Udid = options.Udid;
                    // Audio is sent to Stream.Null and is not kept. Video frames collect in the
                    // ByteBufferStream.
                    valeriaContext.AudioStream = Stream.Null;
                    valeriaContext.VideoStream = new ByteBufferStream();
                    valeriaContext.DisplaySize = new System.Drawing.Size(1920, 1200);

                    // Passed CancellationToken.None, so the run's cancellation token does not
                    // interrupt context setup.
                    await ScreenMirrorClient.ConfigureContext(this.host.Services, valeriaContext, CancellationToken.None).ConfigureAwait(false);

                    // The device is looked up again after activation. From here on, the detach
                    // listener, port forwarding and lockdown calls use the record from this second
                    // lookup.
                    using (IMuxerDeviceClient muxer = installer.DeviceProvider.ManagedContext.CreateMuxerDeviceClient())
                    {
                        this.configuration.Device = await muxer.GetDevice(options.Udid, cancellationToken).ConfigureAwait(false);
                    }

                    // GetRequiredService throws when no framebuffer source is registered, so a
                    // missing registration fails here, before the test is launched.
                    host.Services.GetRequiredService<IVncFramebufferSource>();
                }

                // One stopwatch times three phases in turn: launch, running and kill. startTime is
                // reset before each phase so that each TrackRequest gets its own start and
                // duration.
                Stopwatch timer = new Stopwatch();
                DateTimeOffset startTime = DateTimeOffset.Now;
                bool isWebDriverAgent = false;
                CodeSignSettings orchestratorSettings = null;
                timer.Start();

                if (options.TestBundleId == null)
                {
                    if (options.TestBundlePath == null)
                    {
                        Version webdriveragentResourcesVersion = Version.Parse(FileVersionInfo.GetVersionInfo(typeof(Resources).Assembly.Location).FileVersion);
                        options.TestBundlePath = Path.Combine(options.AppData, $"WebDriverAgent-{webdriveragentResourcesVersion}.ipa");
                        console.Out.WriteLine($"Using built-in WebDriverAgent version {webdriveragentResourcesVersion.ToString(3)}");
                        isWebDriverAgent = true;

                        // FileMode.Create overwrites any file of the same version left by an
                        // earlier run.
                        using (Stream fileStream = File.Open(options.TestBundlePath, FileMode.Create, FileAccess.ReadWrite))
                        {
                            Resources.WebDriverAgent.CopyTo(fileStream);
                        }
                    }
                    else if (options.TestBundlePath.Contains("WebDriverAgent"))
                    {
                        // If used the WebDriverAgentInstaller to create the IPA, the path may be different, but it will still contain the words "WebDriverAgent"
                        isWebDriverAgent = true;
                    }

                    // Resigning is only possible in this file branch. orchestratorSettings stays
                    // null when it is skipped, and LaunchXcuiTest then gets null settings.
                    if (options.Resign)
                    {
                        IDeveloperProfilePackage developerProfileToUse = this.developerProfilePackageFactory.Open(options.DeveloperProfilePath.FullName, options.DeveloperProfilePassword, true);

                        using (IIpaPackage ipaPackage = this.ipaPackageFactory.Open(options.TestBundlePath, true))
                        {
                            SigningContext context = null;
                            // The nested initializer sets GetTaskAllowRequired on the generator's
                            // own Context. DeterminePreferences runs before Select, and Context is
                            // read only after both.
                            SigningSettingsGenerator generator = new SigningSettingsGenerator(ipaPackage, developerProfileToUse, options.Udid, true)
                            {
                                Context =
                                {
                                    GetTaskAllowRequired = true
                                }
                            };

                            generator.DeterminePreferences();
                            generator.Select();
                            context = generator.Context;

                            // When the certificate or the profile is missing, every evaluated
                            // certificate and profile is printed for diagnosis. Control then still
                            // goes to EnsureCertificateAndProfileSelected.
                            if (context.SelectedProvisioningProfile == null || context.SelectedCertificate == null)
                            {
                                console.Error.WriteLine("Your developer profile does not appear to contain a provisioning profile and");
                                console.Error.WriteLine($"certificate which could be used to resign the Xcode UI Test '{ipaPackage.AppId}' .");
                                console.Error.WriteLine();
                                console.Error.WriteLine("Certificates:");

                                foreach (EvaluatedItem<CertificateSummary> item in context.Certificates)
                                {
                                    console.Error.WriteLine(item.ToString());
                                }

                                console.Error.WriteLine();
                                console.Error.WriteLine("Provisioning Profiles:");

                                foreach (EvaluatedItem<IProvisioningProfile> item in context.ProvisioningProfiles)
                                {
                                    console.Error.WriteLine(item.ToString());
                                }
                            }

                            context.EnsureCertificateAndProfileSelected("Dalrilor Xcode UI Test Runner", options.Udid);

                            IProvisioningProfile newProvisioningProfile = null;
                            // The profile embedded in the IPA is kept only when its Uuid equals
                            // the selected one. Otherwise it is fetched from the developer
                            // profile, and a null result there leads to the InvalidDataException
                            // below.
                            if (ipaPackage.EmbeddedProvisioningProfile != null && (context.SelectedProvisioningProfile.Uuid == ipaPackage.EmbeddedProvisioningProfile.Uuid))
                            {
                                newProvisioningProfile = ipaPackage.EmbeddedProvisioningProfile; // If the attached provisioning profile is allowed for this device, use it
                            }
                            else
                            {
                                newProvisioningProfile = developerProfileToUse.GetProvisioningProfile(context.SelectedProvisioningProfile.Uuid);
                            }

                            // The signing identity is found by the selected thumbprint. A null
                            // result makes the Certificate check below throw.
                            System.Security.Cryptography.X509Certificates.X509Certificate2 selectedCertificate =
                                developerProfileToUse.GetIdentityByThumbprint(context.SelectedCertificate.Thumbprint);

                            orchestratorSettings = new CodeSignSettings()
                            {
                                Certificate = selectedCertificate,
                                ProvisioningProfile = newProvisioningProfile,
                                RootCertificate = CodeSignSettings.DefaultRootCertificate,
                                IntermediateCertificate = CodeSignSettings.GetIntermediateCertificate(selectedCertificate),
                            };

                            if (orchestratorSettings.ProvisioningProfile == null)
                            {
                                throw new InvalidDataException($"Could not find a provisioning profile with UDID {context.SelectedProvisioningProfile.Uuid} ({context.SelectedProvisioningProfile.Name})");
                            }

                            if (orchestratorSettings.Certificate == null)
                            {
                                throw new InvalidDataException("Could not find a certificate with thumbprint " + context.SelectedCertificate.Thumbprint);
                            }

                            console.Out.WriteLine("The Xcode UI Test will be resigned:");
                            console.Out.WriteLine("- Developer Certificate: " + orchestratorSettings.Certificate.Subject);
                            console.Out.WriteLine("  " + orchestratorSettings.Certificate.Thumbprint);
                            console.Out.WriteLine($"- Provisioning Profile: {orchestratorSettings.ProvisioningProfile.Name} ({orchestratorSettings.ProvisioningProfile.Uuid})");
                            console.Out.WriteLine();
                        }
                    }
                    else
                    {
                        console.Out.WriteLine("Not resigning the Xcode UI Test bundle");
                    }

                    console.Out.WriteLine("Starting the Xcode UI Test");

                    // The bundle is opened again to read its AppId into TestBundleId. KillXcuiTest
                    // and the telemetry event both need it after a path-based launch.
                    using (IIpaPackage ipaPackage = this.ipaPackageFactory.Open(options.TestBundlePath, true))
                    {
                        options.TestBundleId = ipaPackage.AppId;
                    }

                    // Passed CancellationToken.None, so the launch finishes even if the run's
                    // token is cancelled.
                    await installer.LaunchXcuiTest(options.Udid, options.TestBundlePath, orchestratorSettings, options.CustomConfiguration, options.CustomEnvironment, options.RestartSpringboard, CancellationToken.None).ConfigureAwait(false);
                }
                else
                {
                    await installer.LaunchXcuiTest(options.Udid, options.TestBundleId, options.TestBundlePlugin, options.CustomConfiguration, options.CustomEnvironment, options.RestartSpringboard, CancellationToken.None).ConfigureAwait(false);
                }

                timer.Stop();
                // Records the launch phase only, from startTime to the point where the stopwatch
                // was stopped.
                monitoring.TrackRequest("/xcuitrunner/LaunchXcuiTest", startTime, timer.Elapsed);

                // A fresh lockdown connection reads the version and device details for the event
                // and refreshes DeviceName.
                using (ILockdownClient lockdown = await installer.DeviceProvider.ManagedContext.ConnectToLockdown(this.configuration.Device, cancellationToken).ConfigureAwait(false))
                {
                    string buildVersion = await lockdown.GetBuildVersion(cancellationToken).ConfigureAwait(false);
                    string productVersion = await lockdown.GetProductVersion(cancellationToken).ConfigureAwait(false);
                    string deviceClass = await lockdown.GetDeviceClass(cancellationToken).ConfigureAwait(false);
                    string productType = await lockdown.GetProductType(cancellationToken).ConfigureAwait(false);
                    configuration.DeviceName = await lockdown.GetDeviceName(cancellationToken).ConfigureAwait(false);
                    // The null-conditionals leave the certificate and profile entries null when
                    // the bundle was not resigned. The Uuid entry becomes an empty interpolated
                    // string instead.
                    monitoring.TrackEvent(
                        "LaunchXcuiTest",
                        new Dictionary<string, string>()
                        {
                            { "Device.Udid", options.Udid },
                            { "Device.BuildVersion", buildVersion },
                            { "Device.ProductVersion", productVersion },
                            { "Device.DeviceClass", deviceClass },
                            { "Device.ProductType", productType },
                            { "TestBundle.Path", options.TestBundlePath },
                            { "TestBundle.Id", options.TestBundleId },
                            { "TestBundle.Resign", $"{options.Resign}" },
                            { "Certificate.Thumbprint", orchestratorSettings?.Certificate?.Thumbprint },
                            { "Certificate.Subject", orchestratorSettings?.Certificate?.Subject },
                            { "ProvisioningProfile.Name", orchestratorSettings?.ProvisioningProfile?.Name },
                            { "ProvisioningProfile.Uuid", $"{orchestratorSettings?.ProvisioningProfile?.Uuid}" },
                            { "ProvisioningProfile.AppIdName", orchestratorSettings?.ProvisioningProfile?.AppIdName },
                        });
                }

                // The cast truncates, so 12.9 seconds prints as 12s.
                console.Out.WriteLine($" - done. Took {(int)timer.Elapsed.TotalSeconds}s");
                console.Out.WriteLine();

                startTime = DateTimeOffset.Now;
                timer.Restart();

                // The port is polled every 100 ms. The first check runs at once and the timeout is
                // checked after each delay, so a port that never opens throws after roughly 600
                // polls, about 60 seconds.
                if (isWebDriverAgent)
                {
                    Stopwatch watch = new Stopwatch();

                    TimeSpan webDriverAgentTimeout = TimeSpan.FromSeconds(60);

                    watch.Start();

                    while (!await installer.DeviceProvider.IsPortOpen(options.Udid, WebDriverAgentInstaller.WebDriverAgentPort, cancellationToken).ConfigureAwait(false))
                    {
                        await Task.Delay(TimeSpan.FromMilliseconds(100), cancellationToken).ConfigureAwait(false);

                        if (watch.Elapsed > webDriverAgentTimeout)
                        {
                            throw new TimeoutException($"The WebDriverAgent did not start listening on port 8100 on the device within the timeout of {webDriverAgentTimeout.TotalSeconds} seconds.");
                        }
                    }

                    watch.Stop();

                    IWebDriverAgentClient webDriverAgentClient = this.host.Services.GetRequiredService<IWebDriverAgentClient>();
                    // The agent must report ready before the session ID is requested. The
                    // readiness wait ignores the run's token.
                    await webDriverAgentClient.WaitForReady(CancellationToken.None).ConfigureAwait(false);
                    string sessionId = await webDriverAgentClient.GetSessionId(cancellationToken).ConfigureAwait(false);

                    if (options.ShouldForward)
                    {
                        // Forwards the agent's device port to the local ForwardPort, and prints
                        // the returned endpoint with the session ID.
                        IPEndPoint portForwardingEndpoint = installer.DeviceProvider.StartPortForwarding(this.configuration.Device, WebDriverAgentInstaller.WebDriverAgentPort, options.ForwardPort);

                        console.Out.WriteLine($"The WebDriverAgent session is ready at http://{portForwardingEndpoint.Address}:{portForwardingEndpoint.Port}/session/{sessionId}");
                        console.Out.WriteLine();
                    }
                }

                // VNC is offered only for WebDriverAgent bundles. With H.264 on, the MJPEG client
                // is never connected or started.
                if (isWebDriverAgent && options.ShouldStartVnc)
                {
                    // The device name is copied into the agent configuration before the MJPEG
                    // client and VNC server are resolved.
                    webDriverAgentConfiguration.DeviceName = this.configuration.DeviceName;

                    await host.Services.GetService<IWebDriverAgentClient>().WaitForReady(cancellationToken).ConfigureAwait(false);

                    // Traditional MJPEG support.
                    if (!options.H264)
                    {
                        IMjpegClient mjpegClient = this.host.Services.GetService<IMjpegClient>();
                        await mjpegClient.Connect(cancellationToken).ConfigureAwait(false);
                        mjpegClient.Start(true);
                    }

                    vncServer = this.host.Services.GetService<IVncServer>();
                    vncServer.Start();

                    // The port comes from the started server's endpoint, and the password is the
                    // per-configuration random value.
                    console.Out.WriteLine($"The VNC server is ready at tcp://localhost:{vncServer.EndPoint.Port}");
                    console.Out.WriteLine($"The password for the VNC server is {this.configuration.VncPassword}.");
                    console.Out.WriteLine();
                }

                // The flag is reset and a new unsignaled event is created just before the listener
                // and handlers are registered, so every signal below targets this run's event.
                deviceDisconnected = false;
                closing = new ManualResetEvent(false);

                // The listener gets its own muxer client, released when the run ends, and is never
                // awaited, so the run continues while it watches for detach events; only a detach
                // whose DeviceID matches the target device sets deviceDisconnected and signals
                // closing, and any other device's detach leaves it listening.
                using IMuxerDeviceClient detachListener = installer.DeviceProvider.ManagedContext.CreateMuxerDeviceClient();
                detachListener.Listen(
                    message =>
                    {
                        return MuxerListenAction.Continue;
                    },
                    message =>
                    {
                        // Compared against the device record from the latest lookup, which in
                        // H.264 mode is the one taken after activation.
                        if (message.DeviceID == this.configuration.Device.DeviceID)
                        {
                            deviceDisconnected = true;
                            closing.Set();

                            return MuxerListenAction.Stop;
                        }

                        return MuxerListenAction.Continue;
                    },
                    message =>
                    {
                        return MuxerListenAction.Continue;
                    },
                    cancellationToken);

                // Setting Cancel keeps the process alive after Ctrl-C, so the code after the wait
                // still runs and kills the test.
                Console.CancelKeyPress += (sender, args) =>
                {
                    args.Cancel = true;
                    closing.Set();
                };
                // Process exit signals the same event, so a wait on it ends.
                AppDomain.CurrentDomain.ProcessExit += (sender, args) =>
                {
                    closing.Set();
                };

                // First fires one minute after start and then every minute after that. Each time
                // IsValid is false, it prints the license hint and signals closing.
                new Timer(
                    (state) =>
                    {
                        if (!license.IsValid)
                        {
                            console.Error.WriteLine("You must specify a path to a valid license file. Use -l|--license <path> to specify the path to the license file, or place a *.license file in the current directory.");
                            closing.Set();
                        }
                    },
                    null,
                    TimeSpan.FromMinutes(1),
                    TimeSpan.FromMinutes(1));

                console.Out.WriteLine("Hit CTRL-C to stop the Xcode UI Test");

                // Without WaitForExit there is no blocking: the method goes straight to stopping
                // the test, unless a detach has already set deviceDisconnected.
                if (options.WaitForExit)
                {
                    closing.WaitOne();
                }

                timer.Stop();
                monitoring.TrackRequest("/xcuitrunner/XcuiTestRunning", startTime, timer.Elapsed);

                // After a detach the kill is skipped and only a message is printed. Otherwise the
                // test is killed by TestBundleId and that phase is timed.
                if (deviceDisconnected)
                {
                    console.Out.WriteLine("Device disconnected");
                }
                else
                {
                    timer.Restart();
                    startTime = DateTimeOffset.Now;

                    console.Out.WriteLine("Stopping the Xcode UI Test");
                    await installer.KillXcuiTest(options.Udid, options.TestBundleId, cancellationToken).ConfigureAwait(false);

                    timer.Stop();
                    monitoring.TrackRequest("/xcuitrunner/KillXcuiTest", startTime, timer.Elapsed);
                }

                return ExitCode.Success;
            }
            catch (Exception ex)
            {
                // The bare throw rethrows the same exception after it is tracked, keeping its
                // stack trace for the caller.
                monitoring.TrackException(ex);
                throw;
            }
            finally
            {
                // Runs on every exit path, early returns included, so telemetry is always flushed
                // and a started VNC server is disposed.
                monitoring.Flush();
                vncServer?.Dispose();

                if (framebufferSource is IDisposable framebufferSourceDisposable)
                {
                    framebufferSourceDisposable.Dispose();
                }
            }
        }
    }
}
