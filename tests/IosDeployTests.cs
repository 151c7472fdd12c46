/*
 * Drives the program as ios-deploy against the device records in a DeviceFolder and checks exit
 * codes and console text for several cases: a refused licence, an install, a replacement,
 * existence queries and an uninstall of one app, and that absent or network-only devices are never
 * chosen. IosDeploy points both console writers at one StringWriter around each
 * TestProgram.RunAsync call, so calls within a test run one after another and each result holds
 * only that call's output. Every command reads and changes the same device record, so later calls
 * see what earlier ones installed or removed.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using Xunit;

namespace XcuitRunner.Tests
{
    public class IosDeployTests
    {
        /// <summary>
        /// Bundle identifier written into both packages and used by every -e and -9 lookup, so it
        /// must match what WriteIpa puts in the package.
        /// </summary>
        private const string App = "com.example.app";

        [Fact]
        public async Task InstalledAppExistsUntilUninstalled()
        {
            using var folder = new DeviceFolder();
            folder.AddDevice();
            string ipa = Path.Combine(folder.Path, "app.ipa");
            // No entitlements argument is passed here; the signed package below passes an
            // entitlements plist as the extra argument.
            TestPackages.WriteIpa(ipa, App, new[] { "iPhoneOS" }, new[] { (0x0100000cu, 0u) });
            string settings = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
            string original = File.ReadAllText(settings);
            // The settings file beside the test binaries is pointed at a licence path that is
            // never created, so this one install is refused; the finally restores the original
            // before any other call, otherwise the following calls would read the same licence
            // path.
            File.WriteAllText(settings, "{ \"iosdeploy\": { \"licensePath\": \"some.license\" } }");
            (int ExitCode, string Out) refused;
            try
            {
                refused = await IosDeploy("-b", ipa, "-t", "0");
            }
            finally
            {
                File.WriteAllText(settings, original);
            }

            // Queried before anything is installed, so the expected exit code is 255.
            var notInstalled = await IosDeploy("-e", "-1", App, "-t", "0");
            var install = await IosDeploy("-b", ipa, "-t", "0");
            string signed = Path.Combine(folder.Path, "signed.ipa");
            TestPackages.WriteIpa(signed, App, new[] { "iPhoneOS" }, new[] { (0x0100000cu, 0u) }, "<plist><dict><key>application-identifier</key><string>X.com.example.app</string></dict></plist>");
            // Unpacking the signed archive leaves Payload/Tests.app in the folder, so the replace
            // step installs from an app directory rather than an .ipa file.
            ZipFile.ExtractToDirectory(signed, folder.Path);
            var replace = await IosDeploy("-b", Path.Combine(folder.Path, "Payload", "Tests.app"), "-t", "0");
            // The first app must now carry the signed package's identifier; had the install added
            // a second entry instead of replacing, Apps[0] would still hold the first package.
            string replaced = (string)folder.ReadDevice()["Apps"][0]["ApplicationIdentifier"];
            var exists = await IosDeploy("-e", "-1", App, "-t", "0");
            var uninstall = await IosDeploy("-9", "-1", App, "-t", "0");
            var gone = await IosDeploy("-e", "-1", App, "-t", "0");

            // Exit codes expected across the calls: -2 for the refused licence, 255 when the app
            // is absent, 0 otherwise; -e also prints true or false.
            Assert.Equal(-2, refused.ExitCode);
            Assert.Contains("some.license' does not exist.", refused.Out);
            Assert.Equal(255, notInstalled.ExitCode);
            Assert.Equal(0, install.ExitCode);
            Assert.Equal(0, replace.ExitCode);
            Assert.Equal("X.com.example.app", replaced);
            Assert.Equal(0, exists.ExitCode);
            Assert.Contains("true", exists.Out);
            Assert.Equal(0, uninstall.ExitCode);
            Assert.Equal(255, gone.ExitCode);
            Assert.Contains("false", gone.Out);
        }

        [Fact]
        public async Task AbsentAndWifiDevicesAreNotChosen()
        {
            using var folder = new DeviceFolder();
            // AddDevice with a udid and "Network" registers only that device and returns its udid;
            // the default DeviceFolder.Udid device is never added here.
            string wifi = folder.AddDevice("00008030-001A2C3E0C38802E", 2, "Network");

            // DeviceFolder.Udid has no record in this test, so selecting it with -i ends with exit
            // code 1.
            var absent = await IosDeploy("-i", DeviceFolder.Udid, "-t", "0");
            var detected = await IosDeploy("-c", "-t", "0");
            // With -W only usb devices count, so both the automatic pick and the explicit -i of
            // the network device fail; the message names the udid only when one was given.
            var noWifi = await IosDeploy("-e", "-1", App, "-W", "-t", "0");
            var noWifiById = await IosDeploy("-e", "-1", App, "-W", "-i", wifi, "-t", "0");

            Assert.Equal(1, absent.ExitCode);
            Assert.Contains($"No device found for udid {DeviceFolder.Udid}", absent.Out);
            Assert.Contains($"{wifi} is connected by Network", detected.Out);
            Assert.Equal(1, noWifi.ExitCode);
            Assert.Contains("No device found which is connected by usb.", noWifi.Out);
            Assert.Equal(1, noWifiById.ExitCode);
            Assert.Contains($"No device found for udid {wifi} which is connected by usb.", noWifiById.Out);
        }

        /// <summary>
        /// Runs the program as ios-deploy, which writes to the process console; returns both of its streams.
        /// </summary>
        private static async Task<(int ExitCode, string Out)> IosDeploy(params string[] args)
        {
            TextWriter previous = Console.Out;
            TextWriter previousError = Console.Error;
            // One writer takes both streams, so Out holds stdout and stderr interleaved in write
            // order; the two strings RunAsync returns are discarded.
            var output = new StringWriter();
            Console.SetOut(output);
            Console.SetError(output);
            try
            {
                var (exitCode, _, _) = await TestProgram.RunAsync("ios-deploy", args);
                return (exitCode, output.ToString());
            }
            finally
            {
                // Restored in finally so that later writes to the console do not land in this
                // writer even when the run throws.
                Console.SetOut(previous);
                Console.SetError(previousError);
            }
        }
    }
}
