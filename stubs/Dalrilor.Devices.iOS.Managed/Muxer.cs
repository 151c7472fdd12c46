// Stand-in for the usbmuxd client of the Dalrilor device library. It answers from the
// DALRILOR_DEVICES folder (see StandInDevice.cs) instead of a usbmuxd socket.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dalrilor.Devices.iOS.Instruments;
using Dalrilor.iOS.Instruments.Managed;
using Dalrilor.iOS.Instruments.Managed.InstallationProxy;
using Dalrilor.iOS.Instruments.Managed.MobileImageMounter;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Dalrilor.Devices.iOS.Managed
{
    public enum ConnectionType
    {
        USB = 1,
        Network = 2,
    }

    public enum MuxerListenAction
    {
        Continue,
        Stop,
    }

    public class MuxerException : Exception
    {
        public MuxerException(string message)
            : base(message)
        {
        }
    }

    public class MuxerDevice
    {
        public int DeviceID { get; set; }

        public string Udid { get; set; }

        public ConnectionType ConnectionType { get; set; }

        public override string ToString() => $"{this.Udid} ({this.ConnectionType})";
    }

    /// <summary>
    /// A usbmuxd notification: a device attached, detached or paired.
    /// </summary>
    public class MuxerMessage
    {
        public int DeviceID { get; set; }

        public string Udid { get; set; }
    }

    public interface IMuxerDeviceClient : IDisposable
    {
        Task<IList<MuxerDevice>> ListDevices(CancellationToken cancellationToken);

        Task<MuxerDevice> GetDevice(string udid, CancellationToken cancellationToken);

        Task Listen(Func<MuxerMessage, MuxerListenAction> attached, Func<MuxerMessage, MuxerListenAction> detached, Func<MuxerMessage, MuxerListenAction> paired, CancellationToken cancellationToken);

        Task<Stream> Connect(MuxerDevice device, string serviceName, CancellationToken cancellationToken);

        Task<Stream> Connect(MuxerDevice device, int port, CancellationToken cancellationToken);
    }

    public class MuxerDeviceClient : IMuxerDeviceClient
    {
        private readonly ILogger logger;

        public MuxerDeviceClient(ILogger logger)
        {
            this.logger = logger ?? NullLogger.Instance;
            StandInDevices.EnsureRunning();
        }

        public Task<IList<MuxerDevice>> ListDevices(CancellationToken cancellationToken)
        {
            IList<MuxerDevice> devices = StandInDevices.List().Select(ToDevice).ToList();
            this.logger.LogDebug("usbmuxd lists {count} devices", devices.Count);
            return Task.FromResult(devices);
        }

        public async Task<MuxerDevice> GetDevice(string udid, CancellationToken cancellationToken)
        {
            return (await this.ListDevices(cancellationToken).ConfigureAwait(false))
                .Where(d => string.Equals(d.Udid, udid, StringComparison.OrdinalIgnoreCase))
                .OrderBy(d => d.ConnectionType)
                .FirstOrDefault();
        }

        /// <summary>
        /// Watches the device folder and reports devices that appear or disappear, until a callback
        /// answers Stop or the token is cancelled.
        /// </summary>
        public async Task Listen(Func<MuxerMessage, MuxerListenAction> attached, Func<MuxerMessage, MuxerListenAction> detached, Func<MuxerMessage, MuxerListenAction> paired, CancellationToken cancellationToken)
        {
            var known = new Dictionary<string, int>();
            bool first = true;
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    var current = StandInDevices.IsRunning ? StandInDevices.List().ToDictionary(d => d.Udid, d => d.DeviceID) : new Dictionary<string, int>();
                    foreach (var device in current.Where(d => !known.ContainsKey(d.Key)))
                    {
                        if (!first && attached?.Invoke(new MuxerMessage { DeviceID = device.Value, Udid = device.Key }) == MuxerListenAction.Stop)
                        {
                            return;
                        }
                    }

                    foreach (var device in known.Where(d => !current.ContainsKey(d.Key)))
                    {
                        if (detached?.Invoke(new MuxerMessage { DeviceID = device.Value, Udid = device.Key }) == MuxerListenAction.Stop)
                        {
                            return;
                        }
                    }

                    known = current;
                    first = false;
                    await Task.Delay(200, cancellationToken).ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
            }
        }

        public Task<Stream> Connect(MuxerDevice device, string serviceName, CancellationToken cancellationToken)
        {
            _ = device ?? throw new ArgumentNullException(nameof(device));
            StandInDevices.Load(device.Udid);
            return Task.FromResult<Stream>(new DeviceServiceStream(device.Udid, serviceName));
        }

        /// <summary>
        /// Connects to a TCP port on the device; fails when nothing listens there.
        /// </summary>
        public Task<Stream> Connect(MuxerDevice device, int port, CancellationToken cancellationToken)
        {
            _ = device ?? throw new ArgumentNullException(nameof(device));
            if (!StandInDevices.Load(device.Udid).IsListening(port))
            {
                throw new MuxerException($"Nothing listens on port {port} of the device {device.Udid}.");
            }

            return Task.FromResult<Stream>(new DeviceServiceStream(device.Udid, port.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        }

        public void Dispose()
        {
        }

        internal static MuxerDevice ToDevice(DeviceState state) => new MuxerDevice { DeviceID = state.DeviceID, Udid = state.Udid, ConnectionType = state.ConnectionType };
    }

    /// <summary>
    /// The connection to a service on a stand-in device. It carries no bytes: the clients built on it
    /// work on the device's state.
    /// </summary>
    public class DeviceServiceStream : MemoryStream
    {
        public DeviceServiceStream(string udid, string serviceName)
        {
            this.Udid = udid;
            this.ServiceName = serviceName;
        }

        public string Udid { get; }

        public string ServiceName { get; }
    }

    public interface IManagedContext
    {
        IMuxerDeviceClient CreateMuxerDeviceClient();

        Task<ILockdownClient> ConnectToLockdown(string udid, CancellationToken cancellationToken);

        Task<ILockdownClient> ConnectToLockdown(MuxerDevice device, CancellationToken cancellationToken);

        Task<InstrumentsClient> ConnectToInstruments(string udid, CancellationToken cancellationToken);

        Task<InstallationProxyClient> ConnectToInstallationProxy(string udid, CancellationToken cancellationToken);

        Task<ImageMounterClient> ConnectToImageMounter(string udid, CancellationToken cancellationToken);

        Task<DiagnosticsRelayClient> ConnectToDiagnosticsRelay(string udid, CancellationToken cancellationToken);
    }

    public class ManagedContext : IManagedContext
    {
        private readonly ILoggerFactory loggerFactory;

        public ManagedContext(ILoggerFactory loggerFactory)
        {
            this.loggerFactory = loggerFactory ?? NullLoggerFactory.Instance;
        }

        public IMuxerDeviceClient CreateMuxerDeviceClient() => new MuxerDeviceClient(this.loggerFactory.CreateLogger<MuxerDeviceClient>());

        public async Task<ILockdownClient> ConnectToLockdown(string udid, CancellationToken cancellationToken)
        {
            using (var muxer = this.CreateMuxerDeviceClient())
            {
                MuxerDevice device = await muxer.GetDevice(udid, cancellationToken).ConfigureAwait(false)
                    ?? throw new MuxerException($"The device {udid} is not connected.");
                return await this.ConnectToLockdown(device, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task<ILockdownClient> ConnectToLockdown(MuxerDevice device, CancellationToken cancellationToken)
        {
            using (var muxer = this.CreateMuxerDeviceClient())
            {
                return await LockdownClient.Connect(muxer, device, cancellationToken).ConfigureAwait(false);
            }
        }

        public Task<InstrumentsClient> ConnectToInstruments(string udid, CancellationToken cancellationToken)
        {
            StandInDevices.Load(udid);
            return Task.FromResult(new InstrumentsClient(udid));
        }

        public Task<InstallationProxyClient> ConnectToInstallationProxy(string udid, CancellationToken cancellationToken)
        {
            StandInDevices.Load(udid);
            return Task.FromResult(new InstallationProxyClient(udid));
        }

        public async Task<ImageMounterClient> ConnectToImageMounter(string udid, CancellationToken cancellationToken)
        {
            using (var muxer = this.CreateMuxerDeviceClient())
            {
                MuxerDevice device = await muxer.GetDevice(udid, cancellationToken).ConfigureAwait(false)
                    ?? throw new MuxerException($"The device {udid} is not connected.");
                return await ImageMounterClient.Create(muxer, device, cancellationToken).ConfigureAwait(false);
            }
        }

        public Task<DiagnosticsRelayClient> ConnectToDiagnosticsRelay(string udid, CancellationToken cancellationToken)
        {
            StandInDevices.Load(udid);
            return Task.FromResult(new DiagnosticsRelayClient(udid));
        }
    }

    public interface ILockdownClient : IDisposable
    {
        Task StartSession(CancellationToken cancellationToken);

        Task StopSession(CancellationToken cancellationToken);

        Task<string> GetDeviceName(CancellationToken cancellationToken);

        Task<string> GetBuildVersion(CancellationToken cancellationToken);

        Task<string> GetProductVersion(CancellationToken cancellationToken);

        Task<string> GetDeviceClass(CancellationToken cancellationToken);

        Task<string> GetProductType(CancellationToken cancellationToken);

        Task<Dalrilor.Primitives.CpuType> GetCpuArchitecture(CancellationToken cancellationToken);

        Task<bool> GetSetupCompleted(CancellationToken cancellationToken);
    }

    /// <summary>
    /// The diagnostics relay of a stand-in device: a reboot ends every process, unmounts the
    /// developer disk image and counts the boot.
    /// </summary>
    public class DiagnosticsRelayClient : IDisposable
    {
        public DiagnosticsRelayClient(string udid)
        {
            this.Udid = udid;
        }

        public string Udid { get; }

        public Task Restart(CancellationToken cancellationToken)
        {
            StandInDevices.Update(this.Udid, state =>
            {
                state.Processes.Clear();
                state.MountedImage = null;
                state.BootCount++;
            });
            return Task.CompletedTask;
        }

        public void Dispose()
        {
        }
    }
}
