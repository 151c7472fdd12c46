// Stand-in for the Dalrilor device library's installation proxy interface, application installer
// and port forwarding (iproxy on Linux).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Dalrilor.Devices.iOS.Managed;

namespace Dalrilor.Devices.iOS
{
    public interface IInstallationProxy : IDisposable
    {
        Task<Dictionary<string, InstalledApp>> GetInstalledApps(Collection<string> bundleIdentifiers, CancellationToken cancellationToken);

        Task<InstalledApp> GetInstalledApp(string bundleIdentifier, CancellationToken cancellationToken);

        Task UninstallAsync(InstalledApp app, CancellationToken cancellationToken);

        Task Install(string path, IProgress<int> progress, CancellationToken cancellationToken);
    }

    public class ApplicationInstaller : IInstallationProxy
    {
        public ApplicationInstaller(IManagedContext context, string udid)
        {
            throw new NotImplementedException("Dalrilor.Devices.iOS: ApplicationInstaller");
        }

        public Task<Dictionary<string, InstalledApp>> GetInstalledApps(Collection<string> bundleIdentifiers, CancellationToken cancellationToken) => throw new NotImplementedException("Dalrilor.Devices.iOS: ApplicationInstaller");

        public Task<InstalledApp> GetInstalledApp(string bundleIdentifier, CancellationToken cancellationToken) => throw new NotImplementedException("Dalrilor.Devices.iOS: ApplicationInstaller");

        public Task UninstallAsync(InstalledApp app, CancellationToken cancellationToken) => throw new NotImplementedException("Dalrilor.Devices.iOS: ApplicationInstaller");

        public Task Install(string path, IProgress<int> progress, CancellationToken cancellationToken) => throw new NotImplementedException("Dalrilor.Devices.iOS: ApplicationInstaller");

        public void Dispose()
        {
        }
    }

    public interface IPortForwardManager
    {
        IPEndPoint StartPortForwarding(MuxerDevice device, int devicePort, int? localPort);
    }

    public class PortForwardManager : IPortForwardManager
    {
        public IPEndPoint StartPortForwarding(MuxerDevice device, int devicePort, int? localPort)
        {
            throw new NotImplementedException("Dalrilor.Devices.iOS: PortForwardManager");
        }
    }
}

namespace Dalrilor.Devices.iOS.Managed
{
    public class DeveloperProperties
    {
        public string SDKBuild { get; set; }
    }

    public class InstalledApp
    {
        public string BundleIdentifier { get; set; }

        public string BundleExecutable { get; set; }

        public string Path { get; set; }

        public Guid? TestPackageBuild { get; set; }

        public Dalrilor.iOS.Apps.IEntitlements Entitlements { get; set; }

        public DeveloperProperties DeveloperProperties { get; set; }
    }
}

namespace Dalrilor.iOS.Instruments.Managed.InstallationProxy
{
    using Dalrilor.Devices.iOS;

    public class InstallationProxyClient : IInstallationProxy
    {
        public InstallationProxyClient(string udid)
        {
            this.Udid = udid;
        }

        public string Udid { get; }

        public Task<Dictionary<string, InstalledApp>> GetInstalledApps(Collection<string> bundleIdentifiers, CancellationToken cancellationToken) => throw new NotImplementedException("InstallationProxyClient");

        public Task<InstalledApp> GetInstalledApp(string bundleIdentifier, CancellationToken cancellationToken) => throw new NotImplementedException("InstallationProxyClient");

        public Task UninstallAsync(InstalledApp app, CancellationToken cancellationToken) => throw new NotImplementedException("InstallationProxyClient");

        public Task Install(string path, IProgress<int> progress, CancellationToken cancellationToken) => throw new NotImplementedException("InstallationProxyClient");

        public void Dispose()
        {
        }
    }
}

namespace Dalrilor.iOS.Instruments.Managed.MobileImageMounter
{
    public class ImageMounterClient : IDisposable
    {
        private ImageMounterClient(string udid)
        {
            this.Udid = udid;
        }

        public string Udid { get; }

        public static Task<ImageMounterClient> Create(IMuxerDeviceClient muxer, MuxerDevice device, CancellationToken cancellationToken)
        {
            throw new NotImplementedException("ImageMounterClient.Create");
        }

        public Task EnsureDeveloperDiskMounted(ILockdownClient lockdown, string developerDiskDirectory, CancellationToken cancellationToken)
        {
            throw new NotImplementedException("ImageMounterClient.EnsureDeveloperDiskMounted");
        }

        public void Dispose()
        {
        }
    }
}

namespace Dalrilor.iOS.Instruments
{
    using Microsoft.Extensions.Logging;

    public static class InstrumentsEventSources
    {
        public static ILoggerFactory LoggerFactory { get; private set; }

        public static void Initialize(ILoggerFactory loggerFactory) => LoggerFactory = loggerFactory;
    }
}
