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
    }
}
