using Dalrilor.Devices.iOS;
using Dalrilor.Devices.iOS.Managed;
using System;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace XcuitRunner
{
    internal class DeviceProvider : IDeviceProvider
    {
        public DeviceProvider(IManagedContext managedContext, IPortForwardManager portForwardManager, XcuitrunnerConfiguration configuration)
        {
            this.ManagedContext = managedContext ?? throw new ArgumentNullException(nameof(managedContext));
        }

        public IManagedContext ManagedContext { get; }

        public string DeveloperDiskDir => throw new NotImplementedException("DeviceProvider");

        public Task<Guid?> GetApplicationVersion(string udid, string packageName, CancellationToken cancellationToken) => throw new NotImplementedException("DeviceProvider");

        public Task InstallApp(string udid, string appPath, bool reinstall, IProgress<int> progress, CancellationToken cancellationToken) => throw new NotImplementedException("DeviceProvider");

        public Task InstallApp(IInstallationProxy proxy, string appPath, Dalrilor.iOS.Apps.IIpaPackage package, Dalrilor.iOS.Apps.IEntitlements entitlements, bool reinstall, IProgress<int> progress, CancellationToken cancellationToken) => throw new NotImplementedException("DeviceProvider");

        public Task<InstalledApp> GetInstalledApp(string udid, string appId, CancellationToken cancellationToken) => throw new NotImplementedException("DeviceProvider");

        public Task<bool> IsPortOpen(string udid, int devicePort, CancellationToken cancellationToken) => throw new NotImplementedException("DeviceProvider");

        public Task<bool> KillProcessByBundleIdentifier(string udid, string bundleIdentifier, CancellationToken cancellationToken) => throw new NotImplementedException("DeviceProvider");

        public Task KillProcess(string udid, int processId, CancellationToken cancellationToken) => throw new NotImplementedException("DeviceProvider");

        public IPEndPoint StartPortForwarding(MuxerDevice device, int devicePort, int? forwardPort = null) => throw new NotImplementedException("DeviceProvider");

        public Task EnsureDeveloperImageMounted(string deviceId, CancellationToken cancellationToken) => throw new NotImplementedException("DeviceProvider");

        public Task EnsureSetupCompleted(string deviceId, CancellationToken cancellationToken) => throw new NotImplementedException("DeviceProvider");
    }
}
