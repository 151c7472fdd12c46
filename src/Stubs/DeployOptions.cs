using System;

namespace XcuitRunner.Stubs
{
    /// <summary>
    /// Bound by name from the ios-deploy command line options; each property matches the option
    /// with the same long name.
    /// </summary>
    public class DeployOptions
    {
        /// <summary>
        /// Gets or sets the path to the app bundle to be installed
        /// </summary>
        public string Bundle { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to uninstall the app before install (do not use with -m; app cache and data are cleared).
        /// </summary>
        public bool Uninstall { get; set; }

        /// <summary>
        /// Gets or sets the bundle id of the app.
        /// </summary>
        public string BundleId { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to check if the app with the given bundle id is installed.
        /// </summary>
        public bool Exists { get; set; }

        /// <summary>
        /// Gets or sets the device UDID.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to print the version
        /// </summary>
        public bool Version { get; set; }

        /// <summary>
        /// Gets or sets a value indicating the number of seconds to wait for a device to be connected.
        /// </summary>
        public int? Timeout { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to ignore wifi devices.
        /// </summary>
        public bool NoWifi { get; set; }

        /// <summary>
        /// Gets or sets a value indicating only to check if a device is connected.
        /// </summary>
        public bool Detect { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to uninstall the app ONLY. Use only with -1 &lt;bundle_id&gt;.
        /// </summary>
        public bool UninstallOnly { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to start the app
        /// </summary>
        public bool JustLaunch { get; set; }

        /// <summary>
        /// Gets or sets the command line arguments to pass to the app when launching it.
        /// </summary>
        public string Args { get; set; }
    }
}
