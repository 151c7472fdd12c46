/*
 * Parses an ios-deploy style command line into `DeployOptions` and checks a license whose path
 * comes from `Settings`. It then polls the device muxer for a matching device and performs at most
 * one action: print the version, report a missing device, test whether an app is installed,
 * install, uninstall, or launch. The injected console, muxer client, managed context and settings
 * are shared by every step. The async device helpers are blocked on from the synchronous
 * `Execute`. Launching and process listing first mount the developer disk image through
 * `EnsureDeveloperImageMounted`, using the directory from settings.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.CommandLine.IO;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Logging;
using Dalrilor.Common;
using Dalrilor.Common.Licensing;
using Dalrilor.Devices.iOS;
using Dalrilor.Devices.iOS.Managed;
using Dalrilor.iOS.Apps;
using Dalrilor.iOS.CodeSigning;
using Dalrilor.iOS.Instruments.Managed.InstallationProxy;
using Dalrilor.iOS.Mach;
using Dalrilor.iOS.Instruments.Managed.MobileImageMounter;
using Dalrilor.iOS.Common;
using Dalrilor.Devices.iOS.Instruments;

namespace XcuitRunner.Stubs
{
    public class iOSDeploy
    {
        private readonly IMuxerDeviceClient muxerDeviceClient;
        private readonly IManagedContext managedContext;
        private readonly IConsole console;
        private readonly Settings settings;

        /// <summary>
        /// Used whenever `-t` is absent. `FindDevice` keeps polling until this much time has
        /// elapsed or a device matches.
        /// </summary>
        public TimeSpan DefaultTimeout { get; set; } = TimeSpan.FromSeconds(5);

        /// <summary>
        /// Initializes a new instance of the <see cref="iOSDeploy"/> class.
        /// </summary>
        public iOSDeploy(IConsole console, IMuxerDeviceClient muxerDeviceClient, IManagedContext managedContext, Settings settings)
        {
            this.console = console ?? throw new ArgumentNullException(nameof(console));
            this.muxerDeviceClient = muxerDeviceClient ?? throw new ArgumentNullException(nameof(muxerDeviceClient));
            this.managedContext = managedContext ?? throw new ArgumentNullException(nameof(managedContext));
            this.settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        /// <summary>
        /// Joins the file version and the informational version with a plus sign.
        /// </summary>
        public string Version => $"{ThisAssembly.AssemblyFileVersion}+{ThisAssembly.AssemblyInformationalVersion}";

        public static Task<int> Run(string[] args)
        {
            // Builds real muxer and device contexts with loggers that discard output, plus
            // settings read from `appsettings.json` next to the executing assembly.
            var iosDeploy = new iOSDeploy(new SystemConsole(), new MuxerDeviceClient(NullLogger<MuxerDeviceClient>.Instance), new ManagedContext(NullLoggerFactory.Instance), new Settings());
            return iosDeploy.Execute(args);
        }

        public Task<int> Execute(string[] args)
        {
            // Untyped options are boolean flags. Options with several aliases, such as
            // `-1`/`--bundle_id`/`--bundle-id`, accept any of them on the command line.
            var rootCommand = new RootCommand("")
                {
                    new Option<string>(
                    new string[] { "-b", "--bundle" },
                    "the path to the app bundle to be installed")
                    { ArgumentHelpName = "bundle.app" },
                    new Option(
                    new string[] { "-r", "--uninstall" },
                    "uninstall the app before install (do not use with -m; app cache and data are cleared)"),
                    new Option<string>(
                    new string[] { "-1", "--bundle_id", "--bundle-id" },
                    "specify bundle id for list and upload")
                    { ArgumentHelpName = "bundle_id" },
                    new Option(
                    new string[] { "-e", "--exists" },
                    "Check if the app with given bundle_id is installed or not"),
                    new Option<string>(
                    new string[] { "-i", "--id" },
                    "The id of the device to connect to")
                    { ArgumentHelpName = "device_id>" },
                    new Option(
                    new string[] { "-V", "--version" },
                    "print the executable version"),
                    new Option<int>(
                    new string[] { "-t", "--timeout" },
                    "number of seconds to wait for a device to be connected")
                    { ArgumentHelpName = "timeout"},
                    new Option(
                    new string[] { "-W", "--no-wifi" },
                    "ignore wifi devices"),
                    new Option(
                    new string[] { "-c", "--detect" },
                    "only detect if the device is connected"),
                    new Option(
                    new string[] { "-9", "--uninstall_only", "--uninstall-only" },
                    "uninstall the app ONLY. Use only with -1 <bundle_id>"),
                    new Option(
                    new string[] { "-L", "--justlaunch" },
                    "just launch the app and exit lldb (debugger functionality not implemented)"),
                    new Option<string>(
                    new string[] { "-a", "--args" },
                    "command line arguments to pass to the app when launching it")
                    { ArgumentHelpName = "args"}
                };

            // The handler receives the invocation context together with a `DeployOptions` instance
            // bound from the parsed options.
            rootCommand.Handler = CommandHandler.Create<InvocationContext, DeployOptions>(this.Execute);

            return rootCommand.InvokeAsync(args);
        }

        /// <summary>
        /// Exit codes: 0 success, 1 no device found, 255 when -e finds the app is not installed,
        /// -2 when the license is refused.
        /// </summary>
        public int Execute(InvocationContext context, DeployOptions options)
        {
            if (context == null)
            {
                throw new ArgumentNullException(nameof(context));
            }
            if (options == null)
            {
                throw new ArgumentNullException(nameof(options));
            }

            // Bundle and bundle id are read straight from the parse result by option alias,
            // replacing whatever the binder put in those properties.
            options.Bundle = (string)context.ParseResult.ValueForOption("--bundle");
            options.BundleId = (string)context.ParseResult.ValueForOption("--bundle-id");

            string developerDiskDir = settings.DeveloperDiskDir;
            // `LicensePath` is null when the settings file has no `licensePath` key.
            LicenseInformation licenseProvider = new LicenseInformation(new[] { this.settings.LicensePath });

            int exitCode = 0;
            // The license is checked before any device access, so even `-V` fails when the license
            // is invalid.
            licenseProvider.EnsureLicensed(Dalrilor.Primitives.ApplicationType.Desktop, Dalrilor.Primitives.DeviceType.iOS);
            if (!licenseProvider.IsValid)
            {
                foreach (string error in licenseProvider.LicenseErrors)
                {
                    console.Error.WriteLine(error);
                }

                return (int)Dalrilor.Utilities.ExitCode.LicenseInvalid;
            }

            TimeSpan timeout = this.DefaultTimeout;

            // -t is specified on the command line. Update the timeout.
            if (options.Timeout.HasValue)
            {
                // For example, `-t 10` waits up to ten seconds. `-t 0` still polls once, because
                // `FindDevice` uses a do-while loop.
                timeout = TimeSpan.FromSeconds(options.Timeout.Value);
            }

            // The device search and its listing run for every action, including `-V` and `-c`.
            // `udid` is null when nothing matched within the timeout.
            var udid = this.FindDevice(timeout, options.Id, options.NoWifi)?.Udid;

            if (options.Version)
            {
                // The version branch returns 0 even when no device was found.
                console.Out.WriteLine($"Dalrilor ios-deploy version {this.Version}");
                console.Out.WriteLine($"Machine ID: {ComputerId.CalculateComputerId()}");
            }
            else if (!options.Detect && string.IsNullOrEmpty(udid))
            {
                // With `-c`, this branch and the ones below are skipped, so the listing printed by
                // `FindDevice` is the only output and the exit code is 0. Example: `-i abc -W`
                // prints "No device found for udid abc which is connected by usb."
                string deviceError = "No device found";

                if (options.Id != null)
                {
                    deviceError = $"{deviceError} for udid {options.Id}";
                }

                if (options.NoWifi)
                {
                    deviceError += " which is connected by usb.";
                }

                console.Out.WriteLine(deviceError);
                // The exit code goes from 0 to 1.
                exitCode++;
            }
            else if (!options.Detect)
            {
                if (options.Exists)
                {
                    // A missing bundle id prints a message below but leaves the exit code at 0.
                    if (!string.IsNullOrEmpty(options.BundleId) && !string.IsNullOrEmpty(udid))
                    {
                        var exists = this.IsAppInstalled(udid, options.BundleId, CancellationToken.None).GetAwaiter().GetResult();

                        if (!exists)
                        {
                            console.Out.WriteLine("false");
                            // An app that is not installed yields 255, matching the documented
                            // code for `-e`.
                            exitCode = 255;
                        }
                        else
                        {
                            console.Out.WriteLine("true");
                        }
                    }
                    else
                    {
                        console.Out.WriteLine("Bundle id is not specified.");
                    }
                }
                else
                {
                    // A bundle path takes precedence over `-9` and `-L`. When neither `-b`, `-9`
                    // nor `-L` applies, nothing is done and 0 is returned.
                    if (!string.IsNullOrEmpty(options.Bundle) && !string.IsNullOrEmpty(udid))
                    {
                        this.InstallApp(udid, options.Bundle, options.Uninstall, licenseProvider, CancellationToken.None).GetAwaiter().GetResult();
                    }
                    else if (options.UninstallOnly && !string.IsNullOrEmpty(options.BundleId))
                    {
                        // The installer is disposed after use. If the bundle id is not installed,
                        // nothing is uninstalled and the exit code stays 0.
                        using (var proxy = new ApplicationInstaller(this.managedContext, udid))
                        {
                            var installed = proxy.GetInstalledApp(options.BundleId, CancellationToken.None).GetAwaiter().GetResult();
                            if (installed != null)
                            {
                                proxy.UninstallAsync(installed, CancellationToken.None).GetAwaiter().GetResult();
                            }
                        }
                    }
                    else if (!options.UninstallOnly && options.JustLaunch)
                    {
                        List<string> arguments = new List<string>();

                        if (options.Args != null)
                        {
                            // The string is split on single spaces with no quoting, so "a  b"
                            // yields "a", an empty string and "b".
                            arguments = options.Args.Split(' ').ToList();
                        }

                        this.LaunchApp(developerDiskDir, udid, options.BundleId, arguments, CancellationToken.None).GetAwaiter().GetResult();
                    }
                }
            }


            return exitCode;
        }

        public virtual async Task<IEnumerable<RunningProcess>> ListProcesses(string developerDiskDir, string udid, CancellationToken cancellationToken)
        {
            if (udid == null)
            {
                throw new ArgumentNullException(nameof(udid));
            }

            // The developer image must be mounted before the instruments service can be reached.
            await this.EnsureDeveloperImageMounted(udid, developerDiskDir, CancellationToken.None).ConfigureAwait(false);

            using (InstrumentsClient instrumentsClient = await this.managedContext.ConnectToInstruments(udid, cancellationToken).ConfigureAwait(false))
            {
                await instrumentsClient.Connect(cancellationToken).ConfigureAwait(false);
                var processes = await instrumentsClient.GetRunningProcesses(cancellationToken).ConfigureAwait(false);

                await instrumentsClient.Disconnect(cancellationToken).ConfigureAwait(false);

                // Each device process maps to a `RunningProcess`; its command line comes from the
                // real app name.
                return processes.Select(p => new RunningProcess()
                {
                    Name = p.Name,
                    ProcessId = p.Pid,
                    CommandLine = p.RealAppName
                });
            }
        }

        public virtual async Task LaunchApp(string developerDiskDir, string udid, string bundleId, IEnumerable<string> arguments, CancellationToken cancellationToken)
        {
            using (InstallationProxyClient proxy = await this.managedContext.ConnectToInstallationProxy(udid, cancellationToken).ConfigureAwait(false))
            {
                // The query is filtered to the one bundle id. Zero matches or more than one throws
                // before the device is touched any further.
                var installedApps = await proxy.GetInstalledApps(new System.Collections.ObjectModel.Collection<string>() { bundleId }, cancellationToken).ConfigureAwait(false);

                if (installedApps.Count() == 0)
                {
                    throw new Exception();
                }

                if (installedApps.Count() > 1)
                {
                    throw new Exception();
                }

                var installedApp = installedApps.Values.Single();

                // Cancellation is checked once more before the slower mount and instruments steps.
                cancellationToken.ThrowIfCancellationRequested();

                await this.EnsureDeveloperImageMounted(udid, developerDiskDir, CancellationToken.None).ConfigureAwait(false);

                // Automation mode is used only when the get-task-allow entitlement is present and
                // true; an absent value counts as false.
                bool forAutomation = installedApp.Entitlements.GetTaskAllow.HasValue && installedApp.Entitlements.GetTaskAllow.Value;
                using (InstrumentsClient instrumentsClient = await this.managedContext.ConnectToInstruments(udid, cancellationToken).ConfigureAwait(false))
                {
                    await instrumentsClient.Connect(cancellationToken).ConfigureAwait(false);
                    // `Single` throws unless exactly one installed application reported by
                    // instruments has this bundle identifier.
                    var process = (await instrumentsClient.GetInstalledApplications(cancellationToken).ConfigureAwait(false)).Single(a => string.Equals(a.CFBundleIdentifier, bundleId));
                    await instrumentsClient.StartApp(process, arguments, forAutomation, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Reads the app id and entitlements from `appPath`. A file is opened as a package archive.
        /// A directory is treated as an app bundle: `Info.plist` names the executable and the
        /// bundle id, and entitlements come from the first Mach-O slice of that executable. Any
        /// other path throws. The parsed entitlements are passed to the overload below, which does
        /// the actual install.
        /// </summary>
        public virtual async Task InstallApp(string udid, string appPath, bool reinstall, LicenseInformation license, CancellationToken cancellationToken)
        {
            using (ApplicationInstaller proxy = new ApplicationInstaller(managedContext, udid))
            {
                byte[] entitlementsData = null;
                string appId = string.Empty;

                if (File.Exists(appPath))
                {
                    using (var fileStream = File.OpenRead(appPath))
                    {
                        using (var package = IpaFactory.Open(fileStream, parseMetadata: true))
                        {
                            entitlementsData = package.GetEntitlements(license);
                            appId = package.AppId;
                        }
                    }
                }
                else if (Directory.Exists(appPath))
                {
                    using (var infoPlistStream = File.OpenRead(Path.Combine(appPath, "Info.plist")))
                    {
                        if (infoPlistStream == null)
                        {
                            throw new ArgumentException(nameof(appPath), appPath + " is not a valid iOS application package");
                        }

                        var plist = new CoreFoundationPropertyList(infoPlistStream, true);
                        string executableName = plist.BundleExecutable;
                        appId = plist.BundleIdentifier;

                        using (var machObjectStream = File.OpenRead(Path.Combine(appPath, executableName)))
                        {
                            MachFatObject.ApplyOnFirstMach(machObjectStream, (arch, mach) =>
                            {
                                entitlementsData = mach.GetEntitlements(license);
                            });
                        }
                    }
                }
                else
                {
                    throw new ArgumentException(nameof(appPath));
                }

                // `MemoryStream` throws on a null buffer, so one of the branches above must have
                // set the entitlements data.
                using (var entitlementsStream = new MemoryStream(entitlementsData))
                {
                    var entitlements = new Entitlements(entitlementsStream);
                    await this.InstallApp(proxy, appPath, appId, entitlements, reinstall, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        /// <summary>
        /// Looks up the installed copy by app id. It uninstalls that copy first when `reinstall`
        /// (`-r`) is set or when its application identifier differs from the new entitlements. For
        /// example, an installed app with identifier X replaced by a build with identifier Y is
        /// removed, then the new build is installed. With no installed copy, it installs directly.
        /// </summary>
        public virtual async Task InstallApp(IInstallationProxy proxy, string appPath, string appId, IEntitlements entitlements, bool reinstall, CancellationToken cancellationToken)
        {
            if (entitlements == null)
            {
                throw new ArgumentNullException(nameof(entitlements));
            }

            if (proxy == null)
            {
                throw new ArgumentNullException(nameof(proxy));
            }

            var installed = await proxy.GetInstalledApp(appId, cancellationToken).ConfigureAwait(false);
            var applicationId = entitlements.ApplicationIdentifier;

            if (installed != null)
            {
                if (applicationId != installed?.Entitlements?.ApplicationIdentifier || reinstall)
                {
                    await proxy.UninstallAsync(installed, cancellationToken).ConfigureAwait(false);
                }
            }

            await proxy.Install(appPath, null, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Lists devices repeatedly without pausing until one passes the filter or the timeout
        /// elapses. The do-while form guarantees at least one poll.
        /// </summary>
        public virtual MuxerDevice FindDevice(TimeSpan timeout, string udid, bool noWifi)
        {
            MuxerDevice result = null;

            Stopwatch stopwatch = Stopwatch.StartNew();

            IEnumerable<MuxerDevice> devices;

            do
            {
                devices = this.muxerDeviceClient.ListDevices(CancellationToken.None).GetAwaiter().GetResult().AsEnumerable();

                // With no udid, the first listed device is taken; -W drops Wi-Fi devices either way.
                devices = devices.Where(d => (string.IsNullOrEmpty(udid) || d.Udid == udid) && (!noWifi || d.ConnectionType == ConnectionType.USB));

                result = devices.FirstOrDefault();
            }
            while (stopwatch.Elapsed < timeout && result == null);

            // Lists the last poll's devices, filtered by udid when one was given and by -W.
            console.Out.WriteLine("Available devices:");
            // Prints the filtered list from the final poll; when nothing matched, only the header
            // and an empty line appear.
            console.Out.WriteLine(string.Join(System.Environment.NewLine, devices.Select(d => $"{d.Udid} is connected by {d.ConnectionType}")));

            return result;
        }

        /// <summary>
        /// returns a value indicating whether the specified app is installed
        /// </summary>
        public virtual async Task<bool> IsAppInstalled(string udid, string bundleId, CancellationToken cancellationToken)
        {
            using (InstallationProxyClient proxy = await this.managedContext.ConnectToInstallationProxy(udid, cancellationToken).ConfigureAwait(false))
            {
                // Returns true when the filtered query returns a key. `SingleOrDefault` throws if
                // more than one key comes back.
                return (await proxy.GetInstalledApps(new System.Collections.ObjectModel.Collection<string>() { bundleId }, cancellationToken).ConfigureAwait(false)).Keys.SingleOrDefault() != null;
            }
        }

        internal virtual async Task EnsureDeveloperImageMounted(string deviceId, string developerDiskDir, CancellationToken cancellationToken)
        {
            // Opens the image-mounter and lockdown connections for the same device. The lockdown
            // client is handed to the mount call, and both are disposed once it finishes.
            using (var imageMounterClient = await this.managedContext.ConnectToImageMounter(deviceId, cancellationToken).ConfigureAwait(false))
            {
                using (var lockDownClient = await this.managedContext.ConnectToLockdown(deviceId, cancellationToken).ConfigureAwait(false))
                {
                    await imageMounterClient.EnsureDeveloperDiskMounted(lockDownClient, developerDiskDir, cancellationToken).ConfigureAwait(false);
                }
            }
        }
    }
}
