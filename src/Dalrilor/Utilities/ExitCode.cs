namespace Dalrilor.Utilities
{
    /// <summary>
    /// Standardized exit codes for the xcuitrunner.
    /// </summary>
    public enum ExitCode
    {
        /// <summary>
        /// The operation completed successfully.
        /// </summary>
        Success = 0,

        /// <summary>
        /// No Dalrilor license could be found.
        /// </summary>
        LicenseNotFound = -1,

        /// <summary>
        /// The Dalrilor license is invalid or expired.
        /// </summary>
        LicenseInvalid = -2,

        /// <summary>
        /// The device specified (or no device) could not be found.
        /// </summary>
        DeviceNotFound = -3,

        /// <summary>
        /// An invalid combination of options was specified.
        /// </summary>
        InvalidOperation = -4,

        /// <summary>
        /// An insufficient permission error occurred.
        /// </summary>
        InsufficientPermissions = -5,

        /// <summary>
        /// A selected result is not supported.
        /// </summary>
        NotSupported = -6
    }
}
