// Stand-in for the lockdown client of the Dalrilor device library: answers the device's values from
// its stand-in state (see Dalrilor.Devices.iOS.Managed/StandInDevice.cs).
using System;
using System.Threading;
using System.Threading.Tasks;
using Dalrilor.Devices.iOS.Managed;
using Dalrilor.Primitives;

namespace Dalrilor.iOS.Instruments.Managed
{
    public class LockdownClient : ILockdownClient
    {
        private LockdownClient(string udid)
        {
            this.Udid = udid;
        }

        public string Udid { get; }

        public bool SessionStarted { get; private set; }

        public static Task<LockdownClient> Connect(IMuxerDeviceClient muxer, MuxerDevice device, CancellationToken cancellationToken)
        {
            _ = muxer ?? throw new ArgumentNullException(nameof(muxer));
            _ = device ?? throw new ArgumentNullException(nameof(device));
            StandInDevices.Load(device.Udid);
            return Task.FromResult(new LockdownClient(device.Udid));
        }

        public Task StartSession(CancellationToken cancellationToken)
        {
            this.SessionStarted = true;
            return Task.CompletedTask;
        }

        public Task StopSession(CancellationToken cancellationToken)
        {
            this.SessionStarted = false;
            return Task.CompletedTask;
        }

        public Task<string> GetDeviceName(CancellationToken cancellationToken) => Task.FromResult(this.State.DeviceName);

        public Task<string> GetBuildVersion(CancellationToken cancellationToken) => Task.FromResult(this.State.BuildVersion);

        public Task<string> GetProductVersion(CancellationToken cancellationToken) => Task.FromResult(this.State.ProductVersion);

        public Task<string> GetDeviceClass(CancellationToken cancellationToken) => Task.FromResult(this.State.DeviceClass);

        public Task<string> GetProductType(CancellationToken cancellationToken) => Task.FromResult(this.State.ProductType);

        public Task<bool> GetSetupCompleted(CancellationToken cancellationToken) => Task.FromResult(this.State.SetupCompleted);

        public Task<CpuType> GetCpuArchitecture(CancellationToken cancellationToken)
        {
            switch (this.State.CpuArchitecture?.ToLowerInvariant())
            {
                case "arm64":
                    return Task.FromResult(CpuType.ARM64);
                case "arm64e":
                    return Task.FromResult(CpuType.ARM64e);
                case "armv7":
                    return Task.FromResult(CpuType.ARMv7);
                case "armv7s":
                    return Task.FromResult(CpuType.ARMv7s);
                default:
                    return Task.FromResult(CpuType.Invalid);
            }
        }

        public void Dispose()
        {
        }

        private DeviceState State => StandInDevices.Load(this.Udid);
    }
}
