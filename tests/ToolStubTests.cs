/*
 * Runs the program under other process names to check its help text, its startup header and its
 * answers when called as carthage, xcode-select, xcrun, clang or xcodebuild. The process name
 * handed to TestProgram decides which behaviour runs. Tests that touch files or environment
 * variables work inside a DeviceFolder and reset what they set.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Dalrilor.Utilities;
using Xunit;

namespace XcuitRunner.Tests
{
    public class ToolStubTests
    {
        [Fact]
        public async Task HelpListsTheCommandsAndACommandPrintsTheHeader()
        {
            var (_, help, _) = await TestProgram.RunAsync("xcuitrunner", "--help");
            foreach (string command in new[] { "run", "developerProfile", "record", "driver", "reboot" })
            {
                // Help lists each command indented by two spaces and followed by a space, which
                // this match relies on.
                Assert.Contains("  " + command + " ", help);
            }

            var (_, runHelp, _) = await TestProgram.RunAsync("xcuitrunner", "run", "--help");
            Assert.Contains("-t, --testBundle <path>", runHelp);

            // A command that fails validation still prints the version header and machine ID to
            // standard output, while the errors go to the error stream.
            var (exitCode, output, error) = await TestProgram.RunAsync("xcuitrunner", "developerProfile");
            Assert.Equal(-1, exitCode);
            Assert.StartsWith("Dalrilor Xcode UI Test Runner, version 2.0.37+", output);
            Assert.Contains("Machine ID: ", output);
            Assert.Contains("path to the developer profile", error);
            Assert.Contains("password for the developer profile", error);
        }

        [Fact]
        public async Task CarthageBootstrapCopiesTheCartfileTwice()
        {
            using (var folder = new DeviceFolder())
            {
                // Written into the temporary current directory; bootstrap copies it to
                // Carthage/Cartfile.resolved.
                File.WriteAllText("Cartfile.resolved", "github \"a/b\" \"v1\"");

                // The first run, with --platform, must succeed; the second, without it, is checked
                // for the header and the unchanged copy.
                Assert.Equal(0, (await TestProgram.RunAsync("carthage", "bootstrap", "--platform", "iOS")).ExitCode);
                var (exitCode, output, _) = await TestProgram.RunAsync("carthage", "bootstrap");

                Assert.Equal(0, exitCode);
                Assert.StartsWith("Dalrilor Carthage stub", output);
                Assert.Equal("github \"a/b\" \"v1\"", File.ReadAllText(Path.Combine("Carthage", "Cartfile.resolved")));
            }
        }

        /// <summary>
        /// Each case gives the tool name, text expected on standard output, then the arguments; all
        /// expect exit code 0.
        /// </summary>
        [Theory]
        [InlineData("xcode-select", "Contents/Developer", "--print-path")]
        [InlineData("xcrun", "12.0", "--sdk", "iphoneos", "--show-sdk-version")]
        [InlineData("xcrun", "{ \"devices\": { } }", "simctl", "list", "devices", "-j")]
        [InlineData("clang", "Apple clang version", "--version")]
        public async Task ToolStubsAnswer(string tool, string expected, params string[] args)
        {
            var (exitCode, output, _) = await TestProgram.RunAsync(tool, args);

            Assert.Equal(0, exitCode);
            Assert.Contains(expected, output);
        }

        [Fact]
        public async Task XcodebuildRefusesBadArguments()
        {
            var clean = await TestProgram.RunAsync("xcodebuild", "clean");
            Assert.Equal(0, clean.ExitCode);
            Assert.Contains("does not implement clean", clean.Out);

            var repeated = await TestProgram.RunAsync("xcodebuild", "clean", "A=1", "A=2");
            // A repeated setting exits with 1, unlike the other xcodebuild failures here, which
            // return -1.
            Assert.Equal(1, repeated.ExitCode);
            Assert.Contains("The setting A is given more than once.", repeated.Error);

            var noDestination = await TestProgram.RunAsync("xcodebuild", "build-for-testing", "test-without-building");
            Assert.Equal(-1, noDestination.ExitCode);
            Assert.Contains("You did not specify any destination", noDestination.Error);

            var badDestination = await TestProgram.RunAsync("xcodebuild", "build-for-testing", "test-without-building", "-destination", "name=iPhone");
            Assert.Equal(-1, badDestination.ExitCode);
            Assert.Contains("You specified an invalid destination", badDestination.Error);

            var unknown = await TestProgram.RunAsync("xcodebuild", "-scheme", "WebDriverAgentRunner");
            Assert.Equal(-1, unknown.ExitCode);
            Assert.Contains("An invalid command was specified", unknown.Error);

            // A destination given by device id passes the argument checks, and the password and
            // developer disk path come from environment variables, so the run gets as far as
            // needing the developer profile path and stops there with ExitCode.NotSupported.
            using var folder = new DeviceFolder();
            Environment.SetEnvironmentVariable(CommonOptions.DeveloperProfilePasswordEnvironmentVariable, "password");
            Environment.SetEnvironmentVariable(CommonOptions.DeveloperDiskPathEnvironmentVariable, folder.Path);
            try
            {
                var noProfile = await TestProgram.RunAsync("xcodebuild", "build-for-testing", "test-without-building", "-destination", "id=" + DeviceFolder.Udid);
                Assert.Equal((int)ExitCode.NotSupported, noProfile.ExitCode);
                Assert.Contains("The path to the developer profile is missing", noProfile.Error);
            }
            finally
            {
                // Cleared before the folder is disposed at the end of the method, so later tests
                // do not inherit them.
                Environment.SetEnvironmentVariable(CommonOptions.DeveloperProfilePasswordEnvironmentVariable, null);
                Environment.SetEnvironmentVariable(CommonOptions.DeveloperDiskPathEnvironmentVariable, null);
            }
        }
    }
}
