using System;

namespace XcuitRunner
{
    internal class DriverCommand : DeviceCommand
    {
        public DriverCommand()
            : base("driver", "Manages the screen-mirroring driver of an iOS device.")
        {
        }
    }
}
