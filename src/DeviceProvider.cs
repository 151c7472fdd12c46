/*
 * Carries out operations on one iOS device, named by its UDID. Most methods open their own service
 * connection through the managed context, do one job and dispose the connection before returning,
 * so no connection outlives a call. Installing reads the IPA from disk and extracts its
 * entitlements with the optional license. It then compares them with the app already on the device
 * to decide whether to uninstall first. The instruments-based kills connect, act and disconnect in
 * that order. Port forwarding goes to the injected port-forward manager, and the developer-disk
 * directory comes from the configuration options.
 */
using Dalrilor.Common.Licensing;
using Dalrilor.Devices.iOS;
using Dalrilor.Devices.iOS.Instruments;
using Dalrilor.Devices.iOS.Managed;
using Dalrilor.iOS.Apps;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace XcuitRunner
{
    /// <summary>
    /// Gives access to the apps, processes, ports and developer disk image of the connected devices.
    /// </summary>
    internal class DeviceProvider : IDeviceProvider
    {
        /// <summary>
        /// Used only by StartPortForwarding.
        /// </summary>
        private readonly IPortForwardManager portForwardManager;
        private readonly XcuitrunnerConfiguration configuration;
        /// <summary>
        /// May be null; it is handed to the package's GetEntitlements as it is.
        /// </summary>
        private readonly LicenseInformation license;

        /// <summary>
        /// The license is used to read the entitlements of packages; it is registered only when a
        /// license file was found.
        /// </summary>
        public DeviceProvider(IManagedContext managedContext, IPortForwardManager portForwardManager, XcuitrunnerConfiguration configuration, LicenseInformation license = null)
        {
            this.ManagedContext = managedContext ?? throw new ArgumentNullException(nameof(managedContext));
            this.portForwardManager = portForwardManager ?? throw new ArgumentNullException(nameof(portForwardManager));
            this.configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            this.license = license;
        }

        public IManagedContext ManagedContext { get; }

        /// <summary>
        /// Null when no options were loaded or no developer-disk directory was given.
        /// EnsureDeveloperImageMounted passes it on unchanged.
        /// </summary>
        public string DeveloperDiskDir => this.configuration.Options?.DeveloperDiskDir?.FullName;

        public async Task<Guid?> GetApplicationVersion(string udid, string packageName, CancellationToken cancellationToken)
        {
            // An app that is not installed gives a null app, and so a null version.
            InstalledApp app = await this.GetInstalledApp(udid, packageName, cancellationToken).ConfigureAwait(false);
            return app?.TestPackageBuild;
        }

        public async Task InstallApp(string udid, string appPath, bool reinstall, IProgress<int> progress, CancellationToken cancellationToken)
        {
            // The proxy, file stream, package and entitlements stream are disposed in reverse
            // order when the block ends, after the install has been awaited.
            using (var proxy = new ApplicationInstaller(this.ManagedContext, udid))
            using (Stream stream = File.OpenRead(appPath))
            using (IIpaPackage package = IpaFactory.Open(stream, true))
            using (var entitlementsStream = new MemoryStream(package.GetEntitlements(this.license) ?? Array.Empty<byte>()))
            {
                // When the package yields no entitlements, the stream above is empty, so the
                // entitlements are built from zero bytes.
                var entitlements = new Entitlements(entitlementsStream);
                await this.InstallApp(proxy, appPath, package, entitlements, reinstall, progress, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Uninstalls the app first when <paramref name="reinstall"/> is set, or when the installed
        /// app has another application identifier, which the device would refuse to replace.
        /// </summary>
        public async Task InstallApp(IInstallationProxy proxy, string appPath, IIpaPackage package, IEntitlements entitlements, bool reinstall, IProgress<int> progress, CancellationToken cancellationToken)
        {
            _ = proxy ?? throw new ArgumentNullException(nameof(proxy));
            _ = package ?? throw new ArgumentNullException(nameof(package));
            _ = entitlements ?? throw new ArgumentNullException(nameof(entitlements));

            // The lookup is by the package's AppId, so only an installed app with that id is
            // checked against the new entitlements.
            InstalledApp installed = await proxy.GetInstalledApp(package.AppId, cancellationToken).ConfigureAwait(false);
            // Example: installed identifier A and package identifier B gives uninstall then
            // install. Identical identifiers with reinstall false install over the app directly.
            // An installed app without entitlements gives null, which differs from any non-null
            // identifier, so it is uninstalled.
            if (installed != null && (reinstall || installed.Entitlements?.ApplicationIdentifier != entitlements.ApplicationIdentifier))
            {
                await proxy.UninstallAsync(installed, cancellationToken).ConfigureAwait(false);
            }

            // The install runs in every case, whether or not an uninstall happened.
            await proxy.Install(appPath, progress, cancellationToken).ConfigureAwait(false);
        }

        public async Task<InstalledApp> GetInstalledApp(string udid, string appId, CancellationToken cancellationToken)
        {
            // A fresh installation-proxy connection is opened for each lookup and disposed after
            // it.
            using (IInstallationProxy proxy = await this.ManagedContext.ConnectToInstallationProxy(udid, cancellationToken).ConfigureAwait(false))
            {
                return await proxy.GetInstalledApp(appId, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Tells whether a connection to the device port can be made.
        /// </summary>
        public async Task<bool> IsPortOpen(string udid, int devicePort, CancellationToken cancellationToken)
        {
            using (IMuxerDeviceClient muxer = this.ManagedContext.CreateMuxerDeviceClient())
            {
                // A device that is not connected throws here, outside the try below, so the caller
                // gets the exception rather than false.
                MuxerDevice device = await muxer.GetDevice(udid, cancellationToken).ConfigureAwait(false)
                    ?? throw new MuxerException($"The device {udid} is not connected.");
                try
                {
                    // The stream is disposed at once; only whether Connect succeeded matters.
                    using (await muxer.Connect(device, devicePort, cancellationToken).ConfigureAwait(false))
                    {
                        return true;
                    }
                }
                catch (MuxerException)
                {
                    // Only a MuxerException counts as a closed port; any other failure propagates.
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns false when no process of the bundle was running.
        /// </summary>
        public async Task<bool> KillProcessByBundleIdentifier(string udid, string bundleIdentifier, CancellationToken cancellationToken)
        {
            using (InstrumentsClient instruments = await this.ManagedContext.ConnectToInstruments(udid, cancellationToken).ConfigureAwait(false))
            {
                await instruments.Connect(cancellationToken).ConfigureAwait(false);
                // Matching uses ordinal, case-sensitive string equality. ToList fixes the matched
                // set before any kill, so the count below is the number of matched processes, not
                // a recount after killing.
                var processes = (await instruments.GetRunningProcesses(cancellationToken).ConfigureAwait(false)).Where(p => p.BundleIdentifier == bundleIdentifier).ToList();
                foreach (ProcessInfo process in processes)
                {
                    await instruments.Kill(process.Pid, cancellationToken).ConfigureAwait(false);
                }

                // Skipped when a Kill throws; the using block still disposes the client.
                await instruments.Disconnect(cancellationToken).ConfigureAwait(false);
                // True as soon as one process matched, whether or not each kill had an effect on
                // the device.
                return processes.Count > 0;
            }
        }

        public async Task KillProcess(string udid, int processId, CancellationToken cancellationToken)
        {
            using (InstrumentsClient instruments = await this.ManagedContext.ConnectToInstruments(udid, cancellationToken).ConfigureAwait(false))
            {
                await instruments.Connect(cancellationToken).ConfigureAwait(false);
                // The process id is not checked against the running processes first.
                await instruments.Kill(processId, cancellationToken).ConfigureAwait(false);
                await instruments.Disconnect(cancellationToken).ConfigureAwait(false);
            }
        }

        public IPEndPoint StartPortForwarding(MuxerDevice device, int devicePort, int? forwardPort = null)
        {
            // The optional forward port is passed through unchanged; the manager decides what null
            // means.
            return this.portForwardManager.StartPortForwarding(device, devicePort, forwardPort);
        }

        public async Task EnsureDeveloperImageMounted(string deviceId, CancellationToken cancellationToken)
        {
            // Both the image mounter and the lockdown connection stay open while the mount is
            // ensured, and both are disposed afterwards.
            using (var imageMounter = await this.ManagedContext.ConnectToImageMounter(deviceId, cancellationToken).ConfigureAwait(false))
            using (ILockdownClient lockdown = await this.ManagedContext.ConnectToLockdown(deviceId, cancellationToken).ConfigureAwait(false))
            {
                await imageMounter.EnsureDeveloperDiskMounted(lockdown, this.DeveloperDiskDir, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task EnsureSetupCompleted(string deviceId, CancellationToken cancellationToken)
        {
            using (ILockdownClient lockdown = await this.ManagedContext.ConnectToLockdown(deviceId, cancellationToken).ConfigureAwait(false))
            {
                // A device that has not finished setup throws InvalidOperationException instead of
                // returning, so callers can only continue after this check.
                if (!await lockdown.GetSetupCompleted(cancellationToken).ConfigureAwait(false))
                {
                    throw new InvalidOperationException($"The device {deviceId} has not completed its setup. Complete the setup on the device and try again.");
                }
            }
        }
    }
}
