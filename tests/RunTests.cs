/*
 * Each test creates a DeviceFolder, which points DALRILOR_DEVICES at a temporary folder and makes
 * it the current directory, and adds one USB arm64 device. It then runs the program through
 * TestProgram.RunAsync with "run" arguments that fail validation. Every case expects exit code -1
 * and a message on the error stream. Packages and developer profiles are written into that folder
 * with TestPackages, which is why the relative names given to -t and -d resolve.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace XcuitRunner.Tests
{
    /// <summary>
    /// The checks `run` makes before the run, through the program as Main joins it.
    /// </summary>
    public class RunTests
    {
        /// <summary>
        /// CPU type and subtype pairs that TestPackages.WriteIpa writes into the executable's
        /// Mach-O header; the device added by AddDevice reports arm64, so only Arm64 matches it.
        /// </summary>
        private static readonly (uint, uint) Arm64 = (0x0100000C, 0);
        private static readonly (uint, uint) X86_64 = (0x01000007, 3);

        [Fact]
        public async Task RunRefusesConflictingOptionsAndMalformedValues()
        {
            using (var folder = new DeviceFolder())
            {
                folder.AddDevice();

                // A bundle identifier without its plugin is refused.
                var plugin = await TestProgram.RunAsync("xcuitrunner", "run", "-tbi", "com.example.Tests", "-nf");
                Assert.Equal(-1, plugin.ExitCode);
                Assert.Contains("You must specify the --testBundlePlugin value if you specify --testBundleId.", plugin.Error);

                // A valid iPhoneOS arm64 package, so the next run fails only because -t and -tbi
                // are combined.
                TestPackages.WriteIpa("UITests.ipa", "com.example.Tests", new[] { "iPhoneOS" }, new[] { Arm64 });
                var both = await TestProgram.RunAsync("xcuitrunner", "run", "-t", "UITests.ipa", "-tbi", "com.example.Tests", "-tbp", "TestsRunner", "-nf");
                Assert.Equal(-1, both.ExitCode);
                Assert.Contains("either the --testBundle or --testBundleId parameter, but not both", both.Error);

                // One run with three faults: "-e A" has no equals sign, the configuration value
                // "X=Y=Z" is refused, and --xcode comes without --appium; all three messages
                // appear in the same run, so validation reports every error rather than stopping
                // at the first.
                var values = await TestProgram.RunAsync("xcuitrunner", "run", "-s", "-nf", "-e", "A", "-e", "B=C", "--configuration", "X=Y=Z", "--xcode", "12.4");
                Assert.Equal(-1, values.ExitCode);
                Assert.Contains("You must specify environment variables in the form A=B.", values.Error);
                Assert.Contains("You must specify configuration variables in the form A=B.", values.Error);
                Assert.Contains("The --xcode flag can be used only together with the --appium flag.", values.Error);

                // With the options valid, the next check is for a developer disk directory, which
                // the temporary folder does not provide.
                var disk = await TestProgram.RunAsync("xcuitrunner", "run", "-s", "-nf");
                Assert.Equal(-1, disk.ExitCode);
                Assert.Contains("Could not find a developer disk directory.", disk.Error);
            }
        }

        [Fact]
        public async Task RunChecksTheDeveloperProfileBeforeResigning()
        {
            using (var folder = new DeviceFolder())
            {
                folder.AddDevice();
                TestPackages.WriteDeveloperProfile("dev.developerprofile", TestPackages.Password, new TestProvisioning("All"));

                // Without -d or -p, both missing values are reported in one run.
                var missing = await TestProgram.RunAsync("xcuitrunner", "run", "-nf");
                Assert.Equal(-1, missing.ExitCode);
                Assert.Contains("You must specify the path to the developer profile.", missing.Error);
                Assert.Contains("You must specify a password for the developer profile.", missing.Error);

                var wrongPassword = await TestProgram.RunAsync("xcuitrunner", "run", "-nf", "-d", "dev.developerprofile", "-p", "wrong");
                Assert.Equal(-1, wrongPassword.ExitCode);
                Assert.Contains("The password for the developer profile 'dev.developerprofile' is invalid.", wrongPassword.Error);

                // The profile path can come from DEVELOPER_PROFILE_PATH instead of -d; it is
                // cleared in finally because the tests share one process and run one at a time.
                Environment.SetEnvironmentVariable("DEVELOPER_PROFILE_PATH", Path.Combine(folder.Path, "gone.developerprofile"));
                try
                {
                    var gone = await TestProgram.RunAsync("xcuitrunner", "run", "-nf", "-p", TestPackages.Password);
                    Assert.Equal(-1, gone.ExitCode);
                    Assert.Contains("gone.developerprofile' does not exist.", gone.Error);
                }
                finally
                {
                    Environment.SetEnvironmentVariable("DEVELOPER_PROFILE_PATH", null);
                }
            }
        }

        [Fact]
        public async Task RunRefusesABundleForAnotherPlatformOrCpu()
        {
            using (var folder = new DeviceFolder())
            {
                folder.AddDevice();
                TestPackages.WriteIpa("Simulator.ipa", "com.example.Simulator", new[] { "iPhoneSimulator" }, new[] { Arm64 });
                TestPackages.WriteIpa("Intel.ipa", "com.example.Intel", new[] { "iPhoneOS" }, new[] { X86_64 });

                // Refused for its platform even though its slice is arm64 like the device.
                var platform = await TestProgram.RunAsync("xcuitrunner", "run", "-s", "-nf", "-t", "Simulator.ipa");
                Assert.Equal(-1, platform.ExitCode);
                Assert.Contains("The test bundle com.example.Simulator does not support the iPhoneOS platform.", platform.Error);

                var cpu = await TestProgram.RunAsync("xcuitrunner", "run", "-s", "-nf", "-t", "Intel.ipa");
                Assert.Equal(-1, cpu.ExitCode);
                Assert.Contains($"The device {DeviceFolder.Udid} uses a ARM64 CPU, which is not supported by test bundle com.example.Intel.", cpu.Error);
            }
        }
    }
}
