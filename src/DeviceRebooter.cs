using Dalrilor.Devices.iOS.Managed;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace XcuitRunner
{
    internal class DeviceRebooter
    {
        public virtual Task Reboot(string udid, CancellationToken cancellationToken) => throw new NotImplementedException("DeviceRebooter");
    }
}
