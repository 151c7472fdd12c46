using Microsoft.Extensions.Logging;
using Dalrilor.Common.Licensing;
using Dalrilor.Devices.iOS;
using Dalrilor.Devices.iOS.Instruments;
using Dalrilor.Devices.iOS.Managed;
using Dalrilor.Devices.iOS.XcuiTest;
using Dalrilor.iOS;
using Dalrilor.iOS.Apps;
using Dalrilor.iOS.CodeSigning;
using Dalrilor.Primitives;
using Dalrilor.Vnc.iOS;
using System;
using System.Collections.Generic;
using System.CommandLine;
using System.CommandLine.IO;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace XcuitRunner
{
    /// <summary>
    /// Installs WebDriverAgent on a device, and starts it.
    /// </summary>
    internal partial class WebDriverAgentInstaller
    {
        /// <summary>
        /// The port on which WebDriverAgent is running.
        /// </summary>
        public const int WebDriverAgentPort = 8100;
        private readonly ILogger logger;
        private readonly XcuitrunnerConfiguration xcuitrunnerConfiguration;
        private readonly IConsole console;

        /// <summary>
        /// <para>
        /// Returns the task for the Xcode UI Test which is currently running for each device. This value is typically
        /// provided by calling <see cref="LaunchXcuiTest(string, string, CodeSignSettings, Dictionary{string, object}, Dictionary{string, object}, bool, CancellationToken)" />.
        /// </para>
        /// <para>
        /// The key is the device identifier of the device on which the test is running and the value is a <see cref="Task" />
        /// which runs infinitely until the test is canceled.
        /// </para>
        /// </summary>
        internal Dictionary<string, Task> XcuiTasks { get; } = new Dictionary<string, Task>();

        /// <summary>
        /// Initializes a new instance of the <see cref="WebDriverAgentInstaller"/> class.
        /// </summary>
        public WebDriverAgentInstaller(IWebDriverAgentBuilder webDriverAgentBuilder, LicenseInformation license, IDeviceProvider deviceProvider, ITestBundleCache testServerCache, XcuitrunnerConfiguration xcuitrunnerConfiguration, IConsole console, ILogger<WebDriverAgentInstaller> logger)
        {
            this.WebDriverAgentBuilder = webDriverAgentBuilder ?? throw new ArgumentNullException(nameof(webDriverAgentBuilder));
            this.License = license ?? throw new ArgumentNullException(nameof(license));
            this.DeviceProvider = deviceProvider ?? throw new ArgumentNullException(nameof(deviceProvider));
            this.TestServerCache = testServerCache ?? throw new ArgumentNullException(nameof(testServerCache));

            // The lambda captures this and reads DeviceProvider on each call. Replacing
            // DeviceProvider later changes the context used by testers created after that.
            this.XcuiTesterFactory = () => new XcuiTester(this.DeviceProvider.ManagedContext);
            // Every client gets null as its second argument. The internal setter allows this
            // factory to be replaced.
            this.TestServerClientFactory = (endPoint) => new WebDriverAgentClient(endPoint, null);
            this.xcuitrunnerConfiguration = xcuitrunnerConfiguration ?? throw new ArgumentNullException(nameof(xcuitrunnerConfiguration));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.console = console ?? throw new ArgumentNullException(nameof(console));
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="WebDriverAgentInstaller"/> class.
        /// </summary>
        protected WebDriverAgentInstaller()
        {
        }

        /// <summary>
        /// Gets or sets an instance of <see cref="IDeviceProvider" /> that provides access to all connected devices.
        /// </summary>
        internal virtual IDeviceProvider DeviceProvider { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to create an <see cref="IXcuiTester"/>.
        /// </summary>
        internal Func<IXcuiTester> XcuiTesterFactory { get; set; }

        /// <summary>
        /// Gets or sets a delegate that can be used to create an <see cref="ITestServerClient"/>.
        /// </summary>
        internal Func<System.Net.IPEndPoint, ITestServerClient> TestServerClientFactory { get; set; }

        /// <summary>
        /// Gets an instance of <see cref="IWebDriverAgentBuilder" />, which builds WebDriverAgent and signs the application
        /// with your certificiates.
        /// </summary>
        internal IWebDriverAgentBuilder WebDriverAgentBuilder { get; private set; }

        /// <summary>
        /// Gets the license information for the current user.
        /// </summary>
        internal LicenseInformation License { get; private set; }

        /// <summary>
        /// Gets the test server cache.
        /// </summary>
        internal ITestBundleCache TestServerCache { get; private set; }

        /// <summary>
        /// <para>
        /// Launches an Xcode UI Test on a device. This test remains running until <paramref name="cancellationToken"/>
        /// is canceled. While the test is running, you can communicate with it using a <see cref="TestServerClientFactory" />.
        /// </para>
        /// </summary>
        /// <param name="udid">
        /// The unique identifier of the device to which WebDriverAgent should be installed.
        /// </param>
        /// <param name="testBundlePath">
        /// <para>
        /// The file system path to test bundle which should be launched.
        /// </para>
        /// </param>
        /// <param name="settings">
        /// Settings pertaining to how the application should be signed.
        /// </param>
        /// <param name="customConfiguration">
        /// A string which contains custom configuration which should be added to the WebDriverAgent configuration.
        /// </param>
        /// <param name="customEnvironment">
        /// A list of custom environment variables which should be loading the test bundle.
        /// </param>
        /// <param name="restartSpringboard">
        /// A value indicating whether the springboard should be restarted before running the test.
        /// </param>
        /// <param name="cancellationToken">
        /// A cancellation token which can be used to stop the test.
        /// </param>
        /// <returns>
        /// A <see cref="Task"/> which represents the asynchronous operation.
        /// </returns>
        public virtual async Task LaunchXcuiTest(string udid, string testBundlePath, CodeSignSettings settings, Dictionary<string, object> customConfiguration, Dictionary<string, object> customEnvironment, bool restartSpringboard, CancellationToken cancellationToken)
        {
            // settings may be null, in which case InstallXcuiTest installs the bundle as it is.
            _ = udid ?? throw new ArgumentNullException(nameof(udid));
            _ = testBundlePath ?? throw new ArgumentNullException(nameof(testBundlePath));

            // Device setup and the developer image must be in place before the bundle is installed
            // and launched.
            await this.DeviceProvider.EnsureSetupCompleted(udid, cancellationToken).ConfigureAwait(false);
            await this.DeviceProvider.EnsureDeveloperImageMounted(udid, cancellationToken).ConfigureAwait(false);

            this.logger.LogInformation("Starting {testBundlePath} on device {udid}", testBundlePath, udid);
            // Installation comes before the IPA is read. The identifier, plugin name and Xcode
            // version below are read from the file at testBundlePath, not from any cached copy.
            await this.InstallXcuiTest(udid, testBundlePath, settings, cancellationToken).ConfigureAwait(false);

            string testBundleIdentifier;
            string testBundlePluginName;
            AppleVersion xctestVersion;

            using (Stream testBundleStream = File.OpenRead(testBundlePath))
            using (IIpaPackage testBundlePackage = IpaFactory.Open(testBundleStream, true))
            {
                testBundleIdentifier = testBundlePackage.AppId;

                // Strictly speaking, there can be more than one plugin bundle in a test bundle IPA package,
                // but Xcode UI tests expect exactly one.
                IPluginBundle pluginBundle = testBundlePackage.GetPluginBundles().Single();
                // The plugin's executable name becomes the module name passed to the launch.
                testBundlePluginName = pluginBundle.CoreFoundationProperties.BundleExecutable;

                var framework = new XcuiTestBundle(testBundlePackage).GetXCTestFramework();
                // The XCTest framework inside the bundle gives the Xcode version the test was
                // built with.
                xctestVersion = framework.XcodeVersion;

                this.logger.LogInformation("Using Xcode UI Test version {xctestVersion}", xctestVersion);
            }

            Version iosVersion;
            using (ILockdownClient lockdown = await this.DeviceProvider.ManagedContext.ConnectToLockdown(udid, cancellationToken).ConfigureAwait(false))
            {
                // Version.Parse needs at least major and minor parts: "16.4" parses, while "16"
                // throws.
                iosVersion = Version.Parse(await lockdown.GetProductVersion(cancellationToken).ConfigureAwait(false));
            }

            // This entry point always launches with debug false.
            await this.LaunchXcuiTest(udid, testBundleIdentifier, testBundlePluginName, xctestVersion, iosVersion, false, customConfiguration, customEnvironment, restartSpringboard, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Launches WebDriverAgent on a device, from an IPA package stored on that device.
        /// </summary>
        /// <param name="udid">
        /// The unique identifier of the device to which WebDriverAgent should be installed.
        /// </param>
        /// <param name="testBundleId">
        /// The unique identifier of the test bundle.
        /// </param>
        /// <param name="testBundlePluginName">
        /// The name of the plugin file (i.e. 'WebDriverAgent Runner.xctest').
        /// </param>
        /// <param name="customConfiguration">
        /// A string which contains custom configuration which should be added to the WebDriverAgent configuration.
        /// </param>
        /// <param name="customEnvironment">
        /// A list of custom environment variables which should be loading the test bundle.
        /// </param>
        /// <param name="restartSpringboard">
        /// A value indicating whether the springboard should be restarted before launching the test bundle.
        /// </param>
        /// <param name="cancellationToken">
        /// A cancellation token which can be used to stop the test.
        /// </param>
        /// <returns>
        /// A <see cref="Task"/> which represents the asynchronous operation.
        /// </returns>
        public virtual async Task LaunchXcuiTest(string udid, string testBundleId, string testBundlePluginName, Dictionary<string, object> customConfiguration, Dictionary<string, object> customEnvironment, bool restartSpringboard, CancellationToken cancellationToken)
        {
            _ = udid ?? throw new ArgumentNullException(nameof(udid));
            _ = testBundleId ?? throw new ArgumentNullException(nameof(testBundleId));
            _ = testBundlePluginName ?? throw new ArgumentNullException(nameof(testBundlePluginName));

            // A null result means the bundle identifier is not installed on the device.
            InstalledApp testBundle = await this.DeviceProvider.GetInstalledApp(udid, testBundleId, cancellationToken).ConfigureAwait(false);

            if (testBundle == null)
            {
                throw new Exception($"The test bundle '{testBundleId}' is not installed on this device. Cannot launch the Xcode UI Test.");
            }

            // With no IPA at hand on this path, the Xcode version is taken from the installed
            // app's SDK build.
            AppleVersion xctestVersion = AppleVersion.Parse(testBundle.DeveloperProperties.SDKBuild);

            Version iosVersion;
            using (ILockdownClient lockdown = await this.DeviceProvider.ManagedContext.ConnectToLockdown(udid, cancellationToken).ConfigureAwait(false))
            {
                iosVersion = Version.Parse(await lockdown.GetProductVersion(cancellationToken).ConfigureAwait(false));
            }

            // Like the IPA-based overload, this always launches with debug false.
            await this.LaunchXcuiTest(udid, testBundleId, testBundlePluginName, xctestVersion, iosVersion, false, customConfiguration, customEnvironment, restartSpringboard, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Installs the Xcode UI Test on a device.
        /// </summary>
        /// <param name="udid">The device on which to operate.</param>
        /// <param name="testBundlePath">The path to the test bundle which is to be launched.</param>
        /// <param name="codeSignSettings">Code signing settings to use when signing the application.</param>
        /// <param name="cancellationToken">
        /// A cancellation token which can be used to cancel the startup process.
        /// </param>
        /// <returns>
        /// A <see cref="Task" /> which completes when the Xcode UI Test is installed.
        /// </returns>
        public async Task InstallXcuiTest(string udid, string testBundlePath, CodeSignSettings codeSignSettings, CancellationToken cancellationToken)
        {
            _ = udid ?? throw new ArgumentNullException(nameof(udid));

            // Without code sign settings the bundle is installed on every call, with no version
            // comparison and no cache.
            if (codeSignSettings == null)
            {
                this.logger.LogInformation("Installing {testBundlePath} 'as is' on device {udid}", testBundlePath, udid);
                await this.DeviceProvider.InstallApp(udid, testBundlePath, true, null, cancellationToken).ConfigureAwait(false);
                return;
            }

            this.logger.LogInformation("Populating the test server cache for {testBundlePath}", testBundlePath);
            // The cache yields the bundle to install for these settings, together with its
            // identifier and a GUID used to detect an up-to-date install.
            CachedTestBundle cachedTestBundle = await this.TestServerCache.GetOrAddTestBundle(testBundlePath, codeSignSettings, cancellationToken).ConfigureAwait(false);

            Guid? deviceVersion = await this.DeviceProvider.GetApplicationVersion(udid, cachedTestBundle.TestBundleIdentifier, cancellationToken).ConfigureAwait(false);

            this.logger.LogInformation("Version {deviceVersion} of {testBundleId} is running on device {udid}", deviceVersion, cachedTestBundle.TestBundleIdentifier, udid);

            // Reinstalls only when the device reports no version or a different GUID. A matching
            // GUID skips installation entirely.
            if ((!deviceVersion.HasValue) || (deviceVersion.Value != cachedTestBundle.TestBundleGuid))
            {
                this.logger.LogInformation("Installing {path} on device {udid}", cachedTestBundle.Path, udid);
                await this.DeviceProvider.InstallApp(udid, cachedTestBundle.Path, false, null, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Launches WebDriverAgent on an iOS device. The launched WebDriverAgent will stay alive until <paramref name="cancellationToken"/>
        /// is canceled.
        /// </summary>
        /// <param name="udid">
        /// The unique identifier of the device to which WebDriverAgent should be installed.
        /// </param>
        /// <param name="testBundleIdentifier">
        /// The required module of the test.
        /// </param>
        /// <param name="moduleName">
        /// The name of this module.
        /// </param>
        /// <param name="xctestVersion">
        /// The required version of the test. This represents the version of Xcode which was used to build the test.
        /// </param>
        /// <param name="iosVersion">
        /// The version of the iOS device.
        /// </param>
        /// <param name="debug">
        /// A value indicating whether debug output should be printed.
        /// </param>
        /// <param name="customConfiguration">
        /// A string which contains custom configuration which should be added to the WebDriverAgent configuration.
        /// </param>
        /// <param name="customEnvironment">
        /// A list of custom environment variables which should be loading the test bundle.
        /// </param>
        /// <param name="restartSpringboard">
        /// A value indicating whether the springboard should be restarted before launching the test bundle.
        /// </param>
        /// <param name="cancellationToken">
        /// A cancellation token which can be used to stop the test.
        /// </param>
        /// <returns>
        /// A <see cref="Task"/> which represents the asynchronous operation.
        /// </returns>
        public async Task LaunchXcuiTest(string udid, string testBundleIdentifier, string moduleName, AppleVersion xctestVersion, Version iosVersion, bool debug, Dictionary<string, object> customConfiguration, Dictionary<string, object> customEnvironment, bool restartSpringboard, CancellationToken cancellationToken)
        {
            this.logger.LogInformation("Launching test bundle {testBundleIdentifier} on device {udid}", testBundleIdentifier, udid);

            // One task is tracked per udid. The entry is written by the callback passed to Launch
            // below, so until that callback runs, a call for the same device finds no running
            // task.
            Task currentTask = this.XcuiTasks.ContainsKey(udid) ? this.XcuiTasks[udid] : null;
            // A finished, faulted or cancelled task is replaced by a new launch. A running one
            // makes this call return at once, ignoring restartSpringboard and the other arguments.
            if (currentTask != null && !currentTask.IsCompleted)
            {
                this.logger.LogInformation("Re-using an existing task for running test bundle {testBundleIdentifier} on device {udid}", testBundleIdentifier, udid);
                // Already WebDriverAgent running, or some other task taking care of launching WebDriverAgent
                return;
            }

            // The match is a case-sensitive substring test, so only bundles whose identifier
            // contains "WebDriverAgent" restart the springboard. On iOS 14.x this always happens;
            // on iOS 15 and later only when restartSpringboard is true.
            if (testBundleIdentifier.Contains("WebDriverAgent") && (iosVersion.Major < 15 || restartSpringboard))
            {
                // Need to restart springboard to avoid crashes for older versions of iOS
                this.logger.LogInformation("Restarting springboard on device {udid}", udid);
                await this.RestartSpringBoard(udid, cancellationToken).ConfigureAwait(false);
            }

            // A new tester is created for every launch; handlers attached below belong to this
            // launch only.
            IXcuiTester xcuiTester = this.XcuiTesterFactory();

            if (debug)
            {
                // In debug mode status updates go to both the log and the console, and
                // OutputReceived is not subscribed.
                xcuiTester.StatusUpdate += (object sender, StatusEventArgs e) => this.logger.LogInformation("Xcode UI Test Status Update: {category} {level} {message}", e.Category, e.Level, e.Message);
                xcuiTester.StatusUpdate += (object sender, StatusEventArgs e) => this.console.Out.Write($"{e.Category} {e.Level} {e.Message}");
            }
            else
            {
                // Handle the OutputReceived event for WebDriverAgent to avoid dead-locks when the output
                // buffers get full
                xcuiTester.OutputReceived += (object sender, OutputReceivedEventArgs e) =>
                {
                    // Null output is dropped: it is neither logged nor written to the console.
                    if (e.Output == null)
                    {
                        return;
                    }

                    this.logger.LogInformation("Xcode UI Test Output: {output}", e.Output);

                    if (e.Output.EndsWith("\n"))
                    {
                        // The output from Instruments already ends with a newline, so do not add an extra one
                        this.console.Out.Write(e.Output);
                    }
                    else
                    {
                        this.console.Out.WriteLine(e.Output);
                    }
                };
            }

            // Launch the Xcode UI test and keep it alive until cancellationToken is canceled.
            await xcuiTester
                .Launch(
                    testBundleIdentifier,
                    moduleName,
                    xctestVersion,
                    iosVersion,
                    udid,
                    customConfiguration,
                    customEnvironment,
                    40,
                    (s) => this.logger.LogInformation(s),
                    (task) => this.XcuiTasks[udid] = task,
                    async () => await this.SendAppsToBackground(udid, cancellationToken).ConfigureAwait(false),
                    cancellationToken)
                .ConfigureAwait(false);
        }

        /// <summary>
        /// Kills WebDriverAgent on an iOS device.
        /// </summary>
        /// <param name="udid">
        /// The unique identifier of the device to which WebDriverAgent should be installed.
        /// </param>
        /// <param name="bundleIdentifier">
        /// The unique identifier of the bundle for which to kill all processes.
        /// </param>
        /// <param name="cancellationToken">
        /// A cancellation token which can be used to cancel the asynchronous operation.
        /// </param>
        /// <returns>
        /// A <see cref="Task"/> which represents the asynchronous operation.
        /// </returns>
        public virtual Task KillXcuiTest(string udid, string bundleIdentifier, CancellationToken cancellationToken)
        {
            // The killed test is no longer the device's running test, so a later launch starts a new one.
            this.XcuiTasks.Remove(udid);
            // The entry is removed before the kill is attempted, so it is gone even if the kill
            // fails. The kill task is returned unawaited.
            return this.DeviceProvider.KillProcessByBundleIdentifier(udid, bundleIdentifier, cancellationToken);
        }

        /// <summary>
        /// Restarts the springboard on a device, and sends all user applications to the background.
        /// </summary>
        /// <param name="udid">
        /// The unique identifier of the device to start.
        /// </param>
        /// <param name="cancellationToken">
        /// The cancellation token to use when cancelling a request.
        /// </param>
        /// <returns>
        /// A task which completes when the springboard has been restarted.
        /// </returns>
        public virtual async Task RestartSpringBoard(string udid, CancellationToken cancellationToken)
        {
            this.logger.LogInformation("Restaring springboard for device {udid}", udid);

            // Restart the springboard to avoid the error message "LaunchApplication command timed out.Terminating app due to uncaught exception 'NSGenericException', reason: 'Axserver received unexpected null app info"
            if (await this.DeviceProvider.KillProcessByBundleIdentifier(udid, "com.apple.springboard", cancellationToken).ConfigureAwait(false))
            {
                this.logger.LogInformation("Killed the springboard process on device {udid}.", udid);

                // When the springboard restarts it sends all applications to the background, including WebDriverAgentRunner.
                // If those applications are sent to the background before xcodebuild sets `SleepInBackground` WebDriverAgent will die
                // while running: https://github.com/facebook/WebDriverAgent/wiki/Queries#user-content-terminating-condition
                await Task.Delay(TimeSpan.FromMilliseconds(500)).ConfigureAwait(false);
                // Runs only after the delay, so apps are sent to the background after the
                // springboard has had time to restart.
                await this.SendAppsToBackground(udid, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
