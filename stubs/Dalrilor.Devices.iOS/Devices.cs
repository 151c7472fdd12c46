// Stand-in for the Dalrilor device library's installation proxy interface, application installer,
// image mounter and port forwarding (iproxy on Linux). They work on the stand-in device's state (see
// Dalrilor.Devices.iOS.Managed/StandInDevice.cs) and read packages with Dalrilor.iOS.Apps.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Dalrilor.Devices.iOS.Managed;
using Dalrilor.iOS.Apps;
using Dalrilor.iOS.Common;

namespace Dalrilor.Devices.iOS
{
    public interface IInstallationProxy : IDisposable
    {
        Task<Dictionary<string, InstalledApp>> GetInstalledApps(Collection<string> bundleIdentifiers, CancellationToken cancellationToken);

        Task<InstalledApp> GetInstalledApp(string bundleIdentifier, CancellationToken cancellationToken);

        Task UninstallAsync(InstalledApp app, CancellationToken cancellationToken);

        Task Install(string path, IProgress<int> progress, CancellationToken cancellationToken);
    }

    /// <summary>
    /// Installs applications through a new installation proxy connection for each call.
    /// </summary>
    public class ApplicationInstaller : IInstallationProxy
    {
        private readonly IManagedContext context;
        private readonly string udid;

        public ApplicationInstaller(IManagedContext context, string udid)
        {
            this.context = context ?? throw new ArgumentNullException(nameof(context));
            this.udid = udid ?? throw new ArgumentNullException(nameof(udid));
        }

        public Task<Dictionary<string, InstalledApp>> GetInstalledApps(Collection<string> bundleIdentifiers, CancellationToken cancellationToken)
            => this.WithProxy(p => p.GetInstalledApps(bundleIdentifiers, cancellationToken), cancellationToken);

        public Task<InstalledApp> GetInstalledApp(string bundleIdentifier, CancellationToken cancellationToken)
            => this.WithProxy(p => p.GetInstalledApp(bundleIdentifier, cancellationToken), cancellationToken);

        public Task UninstallAsync(InstalledApp app, CancellationToken cancellationToken)
            => this.WithProxy(async p => { await p.UninstallAsync(app, cancellationToken).ConfigureAwait(false); return true; }, cancellationToken);

        public Task Install(string path, IProgress<int> progress, CancellationToken cancellationToken)
            => this.WithProxy(async p => { await p.Install(path, progress, cancellationToken).ConfigureAwait(false); return true; }, cancellationToken);

        public void Dispose()
        {
        }

        private async Task<T> WithProxy<T>(Func<IInstallationProxy, Task<T>> action, CancellationToken cancellationToken)
        {
            using (IInstallationProxy proxy = await this.context.ConnectToInstallationProxy(this.udid, cancellationToken).ConfigureAwait(false))
            {
                return await action(proxy).ConfigureAwait(false);
            }
        }
    }

    public interface IPortForwardManager
    {
        IPEndPoint StartPortForwarding(MuxerDevice device, int devicePort, int? localPort);
    }

    /// <summary>
    /// Forwards a local port to a device port with iproxy, which runs until this process exits.
    /// </summary>
    public class PortForwardManager : IPortForwardManager
    {
        public IPEndPoint StartPortForwarding(MuxerDevice device, int devicePort, int? localPort)
        {
            _ = device ?? throw new ArgumentNullException(nameof(device));
            int port = localPort ?? GetFreePort();
            var startInfo = new ProcessStartInfo(RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? "/usr/bin/iproxy" : "iproxy")
            {
                Arguments = $"{port}:{devicePort} -u {device.Udid}{(device.ConnectionType == ConnectionType.Network ? " -n" : string.Empty)}",
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };

            Process process = Process.Start(startInfo);
            process.OutputDataReceived += (s, e) => { };
            process.ErrorDataReceived += (s, e) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            AppDomain.CurrentDomain.ProcessExit += (s, e) =>
            {
                if (!process.HasExited)
                {
                    process.Kill();
                }
            };

            return new IPEndPoint(IPAddress.Loopback, port);
        }

        private static int GetFreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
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

    /// <summary>
    /// The installation proxy of a stand-in device: installs .ipa files and .app folders, lists,
    /// looks up and uninstalls apps.
    /// </summary>
    public class InstallationProxyClient : IInstallationProxy
    {
        public InstallationProxyClient(string udid)
        {
            this.Udid = udid;
        }

        public string Udid { get; }

        /// <summary>
        /// Returns the installed apps among the given bundle identifiers (all apps when none are given).
        /// </summary>
        public Task<Dictionary<string, InstalledApp>> GetInstalledApps(Collection<string> bundleIdentifiers, CancellationToken cancellationToken)
        {
            return Task.FromResult(StandInDevices.Load(this.Udid).Apps
                .Where(a => bundleIdentifiers == null || bundleIdentifiers.Count == 0 || bundleIdentifiers.Contains(a.BundleIdentifier))
                .ToDictionary(a => a.BundleIdentifier, ToInstalledApp));
        }

        public async Task<InstalledApp> GetInstalledApp(string bundleIdentifier, CancellationToken cancellationToken)
        {
            var apps = await this.GetInstalledApps(new Collection<string> { bundleIdentifier }, cancellationToken).ConfigureAwait(false);
            return apps.Values.SingleOrDefault();
        }

        /// <summary>
        /// Removes the app and ends its processes.
        /// </summary>
        public Task UninstallAsync(InstalledApp app, CancellationToken cancellationToken)
        {
            _ = app ?? throw new ArgumentNullException(nameof(app));
            StandInDevices.Update(this.Udid, state =>
            {
                state.Apps.RemoveAll(a => a.BundleIdentifier == app.BundleIdentifier);
                state.Processes.RemoveAll(p => p.BundleIdentifier == app.BundleIdentifier);
            });
            return Task.CompletedTask;
        }

        /// <summary>
        /// Installs an .ipa file or an .app folder, replacing an installed app with the same bundle
        /// identifier and application identifier; a different application identifier is refused, as
        /// on a device.
        /// </summary>
        public Task Install(string path, IProgress<int> progress, CancellationToken cancellationToken)
        {
            DeviceApp app = ReadPackage(path ?? throw new ArgumentNullException(nameof(path)));
            progress?.Report(50);
            StandInDevices.Update(this.Udid, state =>
            {
                DeviceApp installed = state.Apps.SingleOrDefault(a => a.BundleIdentifier == app.BundleIdentifier);
                if (installed != null && installed.ApplicationIdentifier != app.ApplicationIdentifier)
                {
                    throw new InvalidOperationException($"MismatchedApplicationIdentifierEntitlement: {app.BundleIdentifier} is installed with the application identifier '{installed.ApplicationIdentifier}'; uninstall it first.");
                }

                state.Apps.RemoveAll(a => a.BundleIdentifier == app.BundleIdentifier);
                state.Processes.RemoveAll(p => p.BundleIdentifier == app.BundleIdentifier);
                state.Apps.Add(app);
            });
            progress?.Report(100);
            return Task.CompletedTask;
        }

        public void Dispose()
        {
        }

        internal static InstalledApp ToInstalledApp(DeviceApp app) => new InstalledApp
        {
            BundleIdentifier = app.BundleIdentifier,
            BundleExecutable = app.BundleExecutable,
            Path = app.Path,
            TestPackageBuild = app.TestPackageBuild,
            Entitlements = new InstalledEntitlements(app.ApplicationIdentifier, app.GetTaskAllow),
            DeveloperProperties = new DeveloperProperties { SDKBuild = app.SDKBuild },
        };

        private static DeviceApp ReadPackage(string path)
        {
            using (Stream stream = Directory.Exists(path) ? ZipAppFolder(path) : File.OpenRead(path))
            using (IIpaPackage package = IpaFactory.Open(stream, true))
            using (var entitlementsStream = new MemoryStream(package.GetEntitlements(null) ?? Array.Empty<byte>()))
            {
                CoreFoundationPropertyList info = package.CoreFoundationProperties;
                var entitlements = new Entitlements(entitlementsStream);
                Guid build = package.GetTestPackageBuild();
                return new DeviceApp
                {
                    BundleIdentifier = info.BundleIdentifier,
                    BundleExecutable = info.BundleExecutable,
                    Path = Path.GetFullPath(path),
                    SDKBuild = info.SdkBuild,
                    TestPackageBuild = build == Guid.Empty ? (Guid?)null : build,
                    ApplicationIdentifier = entitlements.ApplicationIdentifier,
                    GetTaskAllow = entitlements.GetTaskAllow,
                    SignedBy = package.SignerThumbprint,
                    PlugIns = package.GetPluginBundles().Select(p => p.Name).ToList(),
                };
            }
        }

        /// <summary>
        /// Packs an .app folder as an .ipa in memory, so that both are read the same way.
        /// </summary>
        private static Stream ZipAppFolder(string path)
        {
            var stream = new MemoryStream();
            string root = "Payload/" + Path.GetFileName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(path))) + "/";
            using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                foreach (string file in Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories))
                {
                    zip.CreateEntryFromFile(file, root + Path.GetRelativePath(path, file).Replace('\\', '/'));
                }
            }

            stream.Position = 0;
            return stream;
        }

        private class InstalledEntitlements : IEntitlements
        {
            public InstalledEntitlements(string applicationIdentifier, bool? getTaskAllow)
            {
                this.ApplicationIdentifier = applicationIdentifier;
                this.GetTaskAllow = getTaskAllow;
            }

            public bool? GetTaskAllow { get; }

            public string ApplicationIdentifier { get; }
        }
    }
}

namespace Dalrilor.iOS.Instruments.Managed.MobileImageMounter
{
    /// <summary>
    /// The image mounter of a stand-in device: mounts the developer disk image that matches the
    /// device's iOS version.
    /// </summary>
    public class ImageMounterClient : IDisposable
    {
        private ImageMounterClient(string udid)
        {
            this.Udid = udid;
        }

        public string Udid { get; }

        public static Task<ImageMounterClient> Create(IMuxerDeviceClient muxer, MuxerDevice device, CancellationToken cancellationToken)
        {
            _ = muxer ?? throw new ArgumentNullException(nameof(muxer));
            _ = device ?? throw new ArgumentNullException(nameof(device));
            StandInDevices.Load(device.Udid);
            return Task.FromResult(new ImageMounterClient(device.Udid));
        }

        /// <summary>
        /// Mounts <c>developerDiskDirectory/major.minor/DeveloperDiskImage.dmg</c>, which needs its
        /// <c>.signature</c> beside it, unless an image is mounted already.
        /// </summary>
        public async Task EnsureDeveloperDiskMounted(ILockdownClient lockdown, string developerDiskDirectory, CancellationToken cancellationToken)
        {
            _ = lockdown ?? throw new ArgumentNullException(nameof(lockdown));
            if (StandInDevices.Load(this.Udid).MountedImage != null)
            {
                return;
            }

            string productVersion = await lockdown.GetProductVersion(cancellationToken).ConfigureAwait(false);
            string version = string.Join(".", productVersion.Split('.').Take(2));
            string image = Path.Combine(developerDiskDirectory ?? throw new InvalidOperationException($"Could not mount the developer disk image for iOS {version}: no developer disk directory is set."), version, "DeveloperDiskImage.dmg");
            foreach (string file in new[] { image, image + ".signature" })
            {
                if (!File.Exists(file))
                {
                    throw new FileNotFoundException($"Could not mount the developer disk image for iOS {version}: the file '{file}' does not exist.", file);
                }
            }

            StandInDevices.Update(this.Udid, state => state.MountedImage = image);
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
