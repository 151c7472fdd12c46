/*
 * Declares the device operations the runner depends on, and the host registers DeviceProvider as
 * its implementation. Most calls name a device by its UDID string and take a cancellation token.
 * One InstallApp overload works on an IInstallationProxy that is already open, with an IPA package
 * and entitlements that are already parsed, instead of a UDID. StartPortForwarding takes a
 * MuxerDevice and returns an IPEndPoint.
 */
using Dalrilor.Devices.iOS;
using Dalrilor.Devices.iOS.Managed;
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace XcuitRunner
{
    /// <summary>
    /// Creates devices.
    /// </summary>
    internal interface IDeviceProvider
    {
        IManagedContext ManagedContext { get; }

        string DeveloperDiskDir { get; }

        Task<Guid?> GetApplicationVersion(string udid, string packageName, CancellationToken cancellationToken);

        Task InstallApp(string udid, string appPath, bool reinstall, IProgress<int> progress, CancellationToken cancellationToken);

        Task InstallApp(IInstallationProxy proxy, string appPath, Dalrilor.iOS.Apps.IIpaPackage package, Dalrilor.iOS.Apps.IEntitlements entitlements, bool reinstall, IProgress<int> progress, CancellationToken cancellationToken);

        Task<InstalledApp> GetInstalledApp(string udid, string appId, CancellationToken cancellationToken);

        Task<bool> IsPortOpen(string udid, int devicePort, CancellationToken cancellationToken);

        Task<bool> KillProcessByBundleIdentifier(string udid, string bundleIdentifier, CancellationToken cancellationToken);

        Task KillProcess(string udid, int processId, CancellationToken cancellationToken);
        /// <summary>
        /// When forwardPort is omitted it is null, and the implementation chooses the port.
        /// </summary>
        IPEndPoint StartPortForwarding(MuxerDevice device, int devicePort, int? forwardPort = null);
        Task EnsureDeveloperImageMounted(string deviceId, CancellationToken cancellationToken);
        Task EnsureSetupCompleted(string deviceId, CancellationToken cancellationToken);
    }
}
