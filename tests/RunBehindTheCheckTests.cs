/*
 * Each test uses a fresh instance with one device record and a developer disk image folder for
 * version 15.0. Every test drives a whole session, configured through environment variables,
 * command-line arguments or ProgramOptions. Sessions that wait for CTRL-C run on the thread pool
 * while DetachWhenWaiting polls the shared TestConsole for the prompt; it then captures the device
 * state and deletes the record, which makes the run see a disconnect and return.
 * StandInDevices.Update seeds the same record before a run, and StandInDevices.Load reads it
 * afterwards, so the asserts check what the session did to the device.
 */
using System;
using System.Collections.Generic;
using System.CommandLine;
using System.CommandLine.IO;
using System.CommandLine.Parsing;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Threading.Tasks;
using Dalrilor.Common.Licensing;
using Dalrilor.Devices.iOS.Managed;
using Dalrilor.Primitives;
using Dalrilor.Utilities;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Xunit;

namespace XcuitRunner.Tests
{
    /// <summary>
    /// Runs behind the licence check: through the xcodebuild stub, which registers the unlicensed
    /// mode, and through XcuitRunner.Run with the services Program.ConfigureServices registers.
    /// </summary>
    public class RunBehindTheCheckTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own device folder and
        /// console; Dispose releases the folder.
        /// </summary>
        private readonly DeviceFolder folder = new DeviceFolder();
        /// <summary>
        /// Output accumulates for the whole test, so DetachWhenWaiting and the asserts search all
        /// text written so far.
        /// </summary>
        private readonly TestConsole console = new TestConsole();

        public RunBehindTheCheckTests()
        {
            this.folder.AddDevice();
            // Created relative to the working directory; runs are given its full path as
            // DeveloperDiskDir or through the environment variable.
            Directory.CreateDirectory(Path.Combine("devimg", "15.0"));
            File.WriteAllText(Path.Combine("devimg", "15.0", "DeveloperDiskImage.dmg"), "dmg");
            File.WriteAllText(Path.Combine("devimg", "15.0", "DeveloperDiskImage.dmg.signature"), "signature");
        }

        [Fact]
        public async Task XcodebuildRunsTheBuiltInWebDriverAgentUntilTheDeviceIsDetached()
        {
            // A wildcard application identifier for the built-in agent's bundle prefix, listing
            // this device, so the agent can be resigned for it.
            TestPackages.WriteDeveloperProfile("wda.developerprofile", TestPackages.Password, new TestProvisioning("WDA", TestPackages.TeamId + ".com.facebook.*", new[] { DeviceFolder.Udid }));
            // The xcodebuild personality reads the profile, password and disk folder from these
            // variables; they are process-wide, so the finally sets each to null to remove it
            // before other tests run.
            var variables = new Dictionary<string, string>
            {
                [CommonOptions.DeveloperProfilePathEnvironmentVariable] = Path.GetFullPath("wda.developerprofile"),
                [CommonOptions.DeveloperProfilePasswordEnvironmentVariable] = TestPackages.Password,
                [CommonOptions.DeveloperDiskPathEnvironmentVariable] = Path.GetFullPath("devimg"),
            };

            try
            {
                foreach (var variable in variables)
                {
                    Environment.SetEnvironmentVariable(variable.Key, variable.Value);
                }

                // Run on the thread pool because Run blocks until the device goes away.
                Task<int> run = Task.Run(() => new TestProgram(this.console, "xcodebuild").Run(new[] { "build-for-testing", "test-without-building", "-destination", "id=" + DeviceFolder.Udid }));
                // The state is captured while the agent is still running, just before the record
                // is deleted.
                DeviceState running = await this.DetachWhenWaiting(run);

                // The 30-second bound turns a run that ignores the disconnect into a failure
                // instead of a hang.
                Assert.Equal(0, await run.WaitAsync(TimeSpan.FromSeconds(30)));
                DeviceApp app = running.Apps.Single();
                Assert.Equal("com.facebook.WebDriverAgentRunner.xctrunner", app.BundleIdentifier);
                Assert.NotNull(app.SignedBy);
                Assert.NotNull(running.Processes.Single(p => p.BundleIdentifier == app.BundleIdentifier).SessionId);
                // The dmg from the devimg folder has to be mounted before the agent process gets
                // its session.
                Assert.EndsWith("DeveloperDiskImage.dmg", running.MountedImage);
                string output = this.console.Out.ToString();
                Assert.Contains("The Xcode UI Test will be resigned:", output);
                Assert.Contains("Device disconnected", output);
            }
            finally
            {
                foreach (var variable in variables)
                {
                    Environment.SetEnvironmentVariable(variable.Key, null);
                }
            }
        }

        [Fact]
        public async Task RunWithoutALicenseFileStartsTheTestOncePerIteration()
        {
            TestPackages.WriteDeveloperProfile("dev.developerprofile", TestPackages.Password, new TestProvisioning("All"));
            // No -p is passed below, so the password comes from this file beside the profile,
            // trailing newline stripped, as ResolveDeveloperProfilePassword does.
            File.WriteAllText("dev.developerprofile.password", TestPackages.Password + "\n");
            TestPackages.WriteIpa("UITests.ipa", "com.example.UITests", new[] { "iPhoneOS" }, new[] { (0x0100000Cu, 0u) });

            // With -c 2 each run launches the test twice, so the first run is expected to start at
            // pid 1001 and the second at 1003. The second run finds the bundle by id and plugin
            // name and relies on the first run having installed it.
            var bundle = await TestProgram.RunAsync("xcuitrunner", "run", "-t", "UITests.ipa", "-d", "dev.developerprofile", "-k", "devimg", "-nf", "-x", "-c", "2");
            var preinstalled = await TestProgram.RunAsync("xcuitrunner", "run", "-tbi", "com.example.UITests", "-tbp", "TestsRunner", "-k", "devimg", "-nf", "-x", "-c", "2");

            // The error stream is the failure message, so a non-zero exit shows what went wrong.
            Assert.True(bundle.ExitCode == 0, bundle.Error);
            Assert.Contains("No license found. The XCode UI Test Runner will stop after 5 minutes.", bundle.Out);
            Assert.Contains("Running TestsRunner from com.example.UITests as process 1001", bundle.Out);
            Assert.True(preinstalled.ExitCode == 0, preinstalled.Error);
            Assert.Contains("Running TestsRunner from com.example.UITests as process 1003", preinstalled.Out);
        }

        [Fact]
        public async Task TheBuiltInWebDriverAgentIsForwardedAfterSpringBoardRestarts()
        {
            TestPackages.WriteDeveloperProfile("wda.developerprofile", TestPackages.Password, new TestProvisioning("WDA", TestPackages.TeamId + ".com.facebook.*"));
            // Seeds springboard as pid 1 and a foreground Mail app as pid 2, so the springboard
            // restart and the resulting process list can be observed.
            StandInDevices.Update(DeviceFolder.Udid, s =>
            {
                s.Apps.Add(new DeviceApp { BundleIdentifier = "com.example.Mail" });
                s.Processes.Add(new DeviceProcess { Pid = 1, BundleIdentifier = "com.apple.springboard" });
                s.Processes.Add(new DeviceProcess { Pid = 2, BundleIdentifier = "com.example.Mail" });
            });
            ProgramOptions options = this.Options();
            options.Resign = true;
            options.DeveloperProfilePath = new FileInfo("wda.developerprofile");
            options.DeveloperProfilePassword = TestPackages.Password;
            options.ShouldForward = true;
            // Offset by process id so that parallel test processes are less likely to share a
            // port; for example, pid 4321 gives 18100 + 321 = 18421. The range is 18100 to 19099.
            options.ForwardPort = 18100 + (Environment.ProcessId % 1000);
            options.RestartSpringboard = true;
            // Without waiting for exit, Run returns once the session is forwarded, so no detach is
            // needed.
            options.WaitForExit = false;

            Assert.Equal(ExitCode.Success, await Task.Run(() => this.RunBehindTheCheck(options)));

            // The session id is matched as 36 uppercase hexadecimal digits or dashes after the
            // forwarded port.
            Assert.Matches($"The WebDriverAgent session is ready at http://127.0.0.1:{options.ForwardPort}/session/[0-9A-F-]{{36}}", this.console.Out.ToString());
            DeviceState after = StandInDevices.Load(DeviceFolder.Udid);
            // Only Mail is left afterwards, moved to the background.
            Assert.True(after.Processes.Single().Background);
            Assert.Equal("com.example.Mail", after.Processes.Single().BundleIdentifier);
        }

        [Fact]
        public async Task ATestBundleIsResignedInstalledAndLaunchedWithItsValues()
        {
            TestPackages.WriteDeveloperProfile("dev.developerprofile", TestPackages.Password, new TestProvisioning("All"));
            TestPackages.WriteIpa("UITests.ipa", "com.example.UITests", new[] { "iPhoneOS" }, new[] { (0x0100000Cu, 0u) });
            ProgramOptions options = this.Options();
            options.TestBundlePath = "UITests.ipa";
            options.Resign = true;
            options.DeveloperProfilePath = new FileInfo("dev.developerprofile");
            options.DeveloperProfilePassword = TestPackages.Password;
            options.CustomEnvironment = new Dictionary<string, object> { ["A"] = "B" };
            // Custom environment and configuration values must reach the launched process
            // unchanged; ModuleName is added alongside them from the plugin executable.
            options.CustomConfiguration = new Dictionary<string, object> { ["C"] = "D" };

            Task<ExitCode> run = Task.Run(() => this.RunBehindTheCheck(options));
            DeviceState running = await this.DetachWhenWaiting(run);

            Assert.Equal(ExitCode.Success, await run.WaitAsync(TimeSpan.FromSeconds(30)));
            Assert.NotNull(running.Apps.Single(a => a.BundleIdentifier == "com.example.UITests").SignedBy);
            DeviceProcess process = running.Processes.Single(p => p.BundleIdentifier == "com.example.UITests");
            Assert.Equal("B", process.Environment["A"]);
            Assert.Equal("D", process.Configuration["C"]);
            Assert.Equal("TestsRunner", process.Configuration["ModuleName"]);
        }

        [Fact]
        public async Task APreinstalledBundleIsLaunchedAndKilledAndAMissingOneIsRefused()
        {
            // The app is seeded directly on the device with executable and SDK build, so no
            // package is resigned or installed.
            StandInDevices.Update(DeviceFolder.Udid, s => s.Apps.Add(new DeviceApp { BundleIdentifier = "com.example.Preinstalled", BundleExecutable = "Preinstalled", SDKBuild = "19A339" }));
            ProgramOptions options = this.Options();
            options.TestBundleId = "com.example.Preinstalled";
            options.TestBundlePlugin = "PreinstalledRunner";
            options.WaitForExit = false;

            // With WaitForExit off, the run stops the test process itself: the app stays installed
            // and no process is left.
            Assert.Equal(ExitCode.Success, await this.RunBehindTheCheck(options));
            Assert.Contains("Running PreinstalledRunner from com.example.Preinstalled as process", this.console.Out.ToString());
            Assert.Contains("Stopping the Xcode UI Test", this.console.Out.ToString());
            DeviceState after = StandInDevices.Load(DeviceFolder.Udid);
            Assert.Single(after.Apps);
            Assert.Empty(after.Processes);

            options.TestBundleId = "com.example.Missing";
            // Reuses the same options with an id missing from the device.
            // Assert.ThrowsAsync<Exception> matches only the exact type Exception, not subclasses.
            var missing = await Assert.ThrowsAsync<Exception>(() => this.RunBehindTheCheck(options));
            Assert.Equal("The test bundle 'com.example.Missing' is not installed on this device. Cannot launch the Xcode UI Test.", missing.Message);
        }

        public void Dispose() => this.folder.Dispose();

        /// <summary>
        /// Base options shared by the RunBehindTheCheck tests; forwarding is off unless a test
        /// turns it on.
        /// </summary>
        private ProgramOptions Options() => new ProgramOptions
        {
            Udid = DeviceFolder.Udid,
            DeveloperDiskDir = new DirectoryInfo(Path.GetFullPath("devimg")),
            AppData = this.folder.Path,
            ShouldForward = false,
        };

        /// <summary>
        /// Runs XcuitRunner.Run with the services that Program.ConfigureServices registers for `run`,
        /// which without a licence file include the unlicensed LicenseInformation.
        /// </summary>
        private Task<ExitCode> RunBehindTheCheck(ProgramOptions options)
        {
            // Parsing a bare "run" gives ConfigureServices the registrations used for `run` with
            // no options given.
            var root = new RootCommand { new RunCommand() };
            ParseResult parseResult = root.Parse("run");
            IHost host = new HostBuilder().ConfigureServices(services =>
            {
                services.AddSingleton<IConsole>(this.console);
                new TestProgram(this.console).ConfigureServices(services, parseResult, new FileSystem(), new Stubs.Environment());
            }).Build();

            var license = host.Services.GetRequiredService<LicenseInformation>();
            // Called before Run, so the licence is already in the valid unlicensed mode shown in
            // LicensingTests.
            license.EnsureLicensed(ApplicationType.XcuiTestRunner, DeviceType.iOS);
            // The configuration service is given the same options object that is passed to Run, so
            // services that read it see the test's settings.
            host.Services.GetRequiredService<XcuitrunnerConfiguration>().Options = options;
            return host.Services.GetRequiredService<XcuitRunner>().Run(license, options, host.Services.GetRequiredService<WebDriverAgentInstaller>(), host.Services.GetRequiredService<ILoggerFactory>(), new ApplicationInsights(license), this.console);
        }

        /// <summary>
        /// Waits until the run (started on the thread pool, as it blocks while it waits) waits for CTRL-C, reads the device and detaches it.
        /// </summary>
        private async Task<DeviceState> DetachWhenWaiting(Task run)
        {
            // Polls every 100 ms for up to 600 rounds, about 60 seconds, and stops early when the
            // run ends or the CTRL-C prompt appears.
            for (int i = 0; i < 600 && !run.IsCompleted && !this.console.Out.ToString().Contains("Hit CTRL-C to stop the Xcode UI Test"); i++)
            {
                await Task.Delay(100);
            }

            // If the run ended before the prompt, both output streams become the failure message.
            Assert.False(run.IsCompleted, this.console.Out.ToString() + this.console.Error.ToString());
            DeviceState state = StandInDevices.Load(DeviceFolder.Udid);
            // Deleting the record is what detaches the device; the state was read first, because
            // nothing is left to load afterwards.
            File.Delete(Path.Combine(this.folder.Devices, DeviceFolder.Udid + ".json"));
            return state;
        }
    }
}
