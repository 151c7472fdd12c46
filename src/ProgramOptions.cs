using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace XcuitRunner
{
    /// <summary>
    /// Represents the options which <see cref="XcuitRunner"/> can be configured with on the command line.
    /// </summary>
    public class ProgramOptions
    {
        /// <summary>
        /// Gets or sets the UDID of the device on which to start the application.
        /// </summary>
        public string Udid { get; set; }

        /// <summary>
        /// Gets or sets the path of the developer profile which is used to sign the PPE app.
        /// </summary>
        public FileInfo DeveloperProfilePath { get; set; }

        /// <summary>
        /// Gets or sets the password of the developer profile which is used to sign the PPE app.
        /// </summary>
        public string DeveloperProfilePassword { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether the PPE app should be re-signed. This is only required if
        /// the certificate used to sign the app has expired or if you're switching development teams.
        /// </summary>
        public bool Resign { get; set; }

        /// <summary>
        /// Gets or sets the path of the license file on disk.
        /// </summary>
        public FileInfo License { get; set; }

        /// <summary>
        /// Gets or sets the path where the developer disk image(s) are stored. This is required to start <c>testmanagerd</c>
        /// from <c>DeveloperDiskImage.dmg</c>.
        /// </summary>
        public DirectoryInfo DeveloperDiskDir { get; set; }

        /// <summary>
        /// Gets or sets the path of the test bundle.
        /// </summary>
        public string TestBundlePath {get;set;}

        /// <summary>
        /// Gets or sets the test bundle ID identifying the test bundle which contains the UI tests
        /// to run - e.g. SafariLaunchTests.xctrunner.
        /// </summary>
        public string TestBundleId { get; set; }

        /// <summary>
        /// Gets or sets the test bundle ID identifying the plugin which should be sent to the device.
        /// </summary>
        public string TestBundlePlugin { get;set; }

        /// <summary>
        /// Gets or sets a value indicating whether to forward data between your machine and your device.
        /// This allows you to communicate with the WebDriverAgent (which could be useful for debugging) on port 8100,
        /// the VNC server (for recording) on port 5900 and video streaming on port 8300.
        /// </summary>
        public bool ShouldForward { get; set; }

        /// <summary>
        /// Gets or sets the TCP/IP port on which data should be forwarded. Needs to be used in conjunction with <see cref="ShouldForward"/>.
        /// </summary>
        public int? ForwardPort { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to start the VNC server on port <see cref="VncServerPort"/>.
        /// </summary>
        public bool ShouldStartVnc { get; set; }

        /// <summary>
        /// Gets or sets the port on which the VNC server should listen.
        /// </summary>
        public int? VncServerPort { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to wait until XCUITest has exited, and in that case to print an exit code.
        /// </summary>
        public bool WaitForExit { get; set; } = true;

        /// <summary>
        /// Gets or sets the custom environment which is sent to XCUITest.
        /// </summary>
        public Dictionary<string, object> CustomEnvironment { get; set; }

        /// <summary>
        /// Gets or sets custom test configuration.
        /// </summary>
        public Dictionary<string, object> CustomConfiguration { get; set; }

        /// <summary>
        /// Gets or sets the application data to send to XCUITest.
        /// </summary>
        public string AppData { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to stream video over the H.264 protocol.
        /// </summary>
        public bool H264 { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether SpringBoard should be restarted before the UI tests are launched.
        /// </summary>
        public bool RestartSpringboard { get; set; }
    }
}
