using System.Security.Cryptography;
using Dalrilor.Devices.iOS.Managed;

namespace XcuitRunner
{
    /// <summary>
    /// Shared per-run state filled in by XcuitRunner for other services.
    /// </summary>
    internal class XcuitrunnerConfiguration
    {
        public ProgramOptions Options { get; set; }

        /// <summary>
        /// Null until the device has been found.
        /// </summary>
        public MuxerDevice Device { get; set; }

        public string DeviceName { get; set; }

        /// <summary>
        /// The password of this run's VNC server: eight random characters, as VNC reads no more.
        /// </summary>
        public string VncPassword { get; } = RandomNumberGenerator.GetString("abcdefghijkmnpqrstuvwxyz23456789", 8);
    }
}
