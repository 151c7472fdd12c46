/*
 * Exercises the device commands and services against devices that DeviceFolder adds and whose
 * state StandInDevices loads and updates. Some tests run the whole program through
 * TestProgram.RunAsync and check exit codes and error text. Others build a provider with Services
 * and call IDeviceProvider, WebDriverAgentInstaller or the muxer, lockdown and testmanagerd
 * clients directly, then read the recorded device state. ListedDevices gives
 * CommonOptions.ResolveUdid a fixed device list. The license tests write "any.license" into the
 * current directory.
 */
using System;
using System.Collections.Generic;
using System.CommandLine;
using System.CommandLine.IO;
using System.CommandLine.Parsing;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dalrilor.Devices.iOS.Managed;
using Dalrilor.Devices.iOS.XcuiTest;
using Dalrilor.iOS.Instruments.Managed;
using Dalrilor.iOS.Instruments.Managed.MobileImageMounter;
using Dalrilor.Primitives;
using Dalrilor.Utilities;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace XcuitRunner.Tests
{
    public class DeviceTests
    {
        /// <summary>
        /// A second UDID form, used both as a second device and as a valid case in the UDID theory.
        /// </summary>
        private const string Paired = "00008030-001A2C3E0C38802E";
        /// <summary>
        /// Bundle identifier that the installer tests install, launch and kill.
        /// </summary>
        private const string Runner = "com.example.WebDriverAgentRunner.xctrunner";

        [Fact]
        public async Task RebootRestartsTheDeviceOnlyWhenALicenseFileIsFound()
        {
            using var folder = new DeviceFolder();
            folder.AddDevice();
            // A mounted image and a running process give the reboot something to clear, which the
            // asserts at the end check.
            StandInDevices.Update(DeviceFolder.Udid, s => { s.MountedImage = "/x.dmg"; s.Processes.Add(new DeviceProcess { Pid = 5 }); });

            var unlicensed = await TestProgram.RunAsync("xcuitrunner", "reboot");
            // The file's content is "x"; the reboot asserts below show that this is enough for the
            // license check on this command.
            File.WriteAllText("any.license", "x");
            var (exitCode, output, _) = await TestProgram.RunAsync("xcuitrunner", "reboot", "-l", "any.license");

            Assert.Equal(-1, unlicensed.ExitCode);
            Assert.Contains("Could not find a valid license", unlicensed.Error);
            Assert.Equal(0, exitCode);
            Assert.Contains($"Rebooting device {DeviceFolder.Udid}", output);
            Assert.Contains($"Successfully rebooted device {DeviceFolder.Udid}", output);
            DeviceState device = StandInDevices.Load(DeviceFolder.Udid);
            // A BootCount of 1 shows that only the licensed run rebooted the device.
            Assert.Equal(1, device.BootCount);
            // The reboot leaves no processes and no mounted image in the device state.
            Assert.Empty(device.Processes);
            Assert.Null(device.MountedImage);
        }

        [Fact]
        public async Task DeviceCommandsSayWhyNoDeviceWasChosen()
        {
            (int ExitCode, string Out, string Error) noUsbmuxd;
            using (new DeviceFolder(create: false))
            {
                // Under that folder the run cannot connect to the device service, and the assert
                // at 243 checks the message.
                noUsbmuxd = await TestProgram.RunAsync("xcuitrunner", "reboot", "-u", DeviceFolder.Udid);
            }

            using var folder = new DeviceFolder();
            // The folder has no devices yet, so this run reports that none are connected.
            var none = await TestProgram.RunAsync("xcuitrunner", "reboot");
            folder.AddDevice();
            folder.AddDevice(Paired, 2);
            // With two devices and no -u, the run refuses and lists both UDIDs.
            var two = await TestProgram.RunAsync("xcuitrunner", "reboot");
            // "xyz" is rejected as an invalid UDID.
            var malformed = await TestProgram.RunAsync("xcuitrunner", "reboot", "-u", "xyz");

            Assert.Equal(-1, noUsbmuxd.ExitCode);
            Assert.Contains("Could not connect to the Apple Mobile Device Service", noUsbmuxd.Error);
            Assert.Contains("No iOS devices are connected to your computer.", none.Error);
            Assert.Contains("You must specify a UDID.", two.Error);
            Assert.Contains("- " + DeviceFolder.Udid, two.Error);
            Assert.Contains("- " + Paired, two.Error);
            Assert.Contains("The UDID 'xyz' is invalid.", malformed.Error);
            // None of these failing runs booted the device.
            Assert.Equal(0, StandInDevices.Load(DeviceFolder.Udid).BootCount);
        }

        [Theory]
        [InlineData(DeviceFolder.Udid, true)]
        [InlineData(Paired, true)]
        [InlineData("0123456789ABCDEF0123456789ABCDEF01234567", false)]
        [InlineData("00008030-001a2c3e0c38802e", false)]
        [InlineData("00008030_001A2C3E0C38802E", false)]
        public void ValidateUdidAcceptsTheSerialAndPairedForms(string udid, bool valid)
        {
            // A command carrying only the UDID option; a parse with no errors counts as valid.
            var command = new Command("x") { CommonOptions.Udid() };

            // Both known forms pass. The 40-character hex string, the lowercase copy of Paired and
            // the underscore separator all fail, so option validation depends on case and
            // separator.
            Assert.Equal(valid, command.Parse("-u", udid).Errors.Count == 0);
        }

        [Fact]
        public async Task CommonResolveUdidPicksOneDeviceOrSaysWhy()
        {
            // usb and wifi share one UDID, and other has a different UDID.
            var usb = new MuxerDevice { Udid = DeviceFolder.Udid, ConnectionType = ConnectionType.USB };
            var wifi = new MuxerDevice { Udid = DeviceFolder.Udid, ConnectionType = ConnectionType.Network };
            var other = new MuxerDevice { Udid = Paired, ConnectionType = ConnectionType.USB };
            var console = new TestConsole();
            // Every call shares one console, so all messages collect in console.Error and are
            // checked together at the end.
            Task<MuxerDevice> Resolve(string udid, params MuxerDevice[] devices) => CommonOptions.ResolveUdid(console, new ListedDevices(devices), udid, default);

            Assert.Null(await Resolve(null));
            // The same UDID seen over Wi-Fi and USB counts as one device, and the USB entry is
            // returned.
            Assert.Same(usb, await Resolve(null, wifi, usb));
            // Two different USB devices with no UDID given give null and the "more than one"
            // message.
            Assert.Null(await Resolve(null, usb, other));
            // A lowercase UDID still finds the device here, so ResolveUdid matches
            // case-insensitively, unlike the option validation above.
            Assert.Same(other, await Resolve(Paired.ToLowerInvariant(), usb, other));
            // An unknown UDID gives null and names that UDID in the message.
            Assert.Null(await Resolve("0000", usb));
            string error = console.Error.ToString();
            Assert.Contains("No iOS device is connected to this PC.", error);
            Assert.Contains("More that one iOS device is connected", error);
            Assert.Contains("Could not find a device with UDID 0000.", error);
        }

        [Fact]
        public async Task DriverStatusIsNotSupportedOnThisPlatform()
        {
            using var folder = new DeviceFolder();
            folder.AddDevice();

            var (exitCode, _, error) = await TestProgram.RunAsync("xcuitrunner", "driver", "status", "-u", DeviceFolder.Udid);

            Assert.Equal((int)ExitCode.NotSupported, exitCode);
            Assert.Contains("not supported on this platform", error);
        }

        [Fact]
        public async Task DeviceProviderRefusesAnUnfinishedSetupAndAMissingDiskImage()
        {
            using var folder = new DeviceFolder();
            // The product version 14.7.1 decides the image folder, and the unfinished setup makes
            // EnsureSetupCompleted throw.
            folder.AddDevice(productVersion: "14.7.1", setupCompleted: false);
            IDeviceProvider provider = Services(folder.Path).GetRequiredService<IDeviceProvider>();
            // The image is expected under the major.minor folder: 14.7.1 becomes "14.7".
            string image = Path.Combine(folder.Path, "14.7", "DeveloperDiskImage.dmg");
            Task Mount() => provider.EnsureDeveloperImageMounted(DeviceFolder.Udid, default);

            // Mounting does not depend on the setup check, because the later mounts succeed on
            // this same unfinished device.
            var setup = await Assert.ThrowsAsync<InvalidOperationException>(() => provider.EnsureSetupCompleted(DeviceFolder.Udid, default));
            // With no image file, the exception names the image path.
            var missing = await Assert.ThrowsAsync<FileNotFoundException>(Mount);
            Directory.CreateDirectory(Path.GetDirectoryName(image));
            File.WriteAllText(image, "image");
            // With the image but no ".signature" beside it, the exception names the signature
            // path.
            var unsigned = await Assert.ThrowsAsync<FileNotFoundException>(Mount);
            File.WriteAllText(image + ".signature", "signature");
            await Mount();
            File.Delete(image);
            // Mounting again after the image file is deleted still succeeds, and MountedImage
            // keeps the original path.
            await Mount();

            Assert.Contains("has not completed its setup", setup.Message);
            Assert.Contains($"'{image}'", missing.Message);
            Assert.Contains($"'{image}.signature'", unsigned.Message);
            Assert.Equal(image, StandInDevices.Load(DeviceFolder.Udid).MountedImage);
        }

        [Fact]
        public async Task WebDriverAgentRunsWithASessionInTheBackgroundUntilKilled()
        {
            using var folder = new DeviceFolder();
            folder.AddDevice();
            // A foreground process with pid 1, so the test can check that launching the runner
            // leaves it in the foreground.
            StandInDevices.Update(DeviceFolder.Udid, s => s.Processes.Add(new DeviceProcess { Pid = 1, BundleIdentifier = "com.apple.springboard" }));
            var installer = Services(folder.Path).GetRequiredService<WebDriverAgentInstaller>();
            string first = Path.Combine(folder.Path, "first.ipa");
            string second = Path.Combine(folder.Path, "second.ipa");
            // Both packages share the runner's bundle identifier but differ in the team of their
            // application-identifier entitlement.
            TestPackages.WriteIpa(first, Runner, new[] { "iPhoneOS" }, new[] { (0x0100000cu, 0u) }, Entitlements("OTHER"));
            TestPackages.WriteIpa(second, Runner, new[] { "iPhoneOS" }, new[] { (0x0100000cu, 0u) }, Entitlements(TestPackages.TeamId));

            // Installing the second package replaces the first, and the device ends with one app
            // under TestPackages.TeamId.
            await installer.DeviceProvider.InstallApp(DeviceFolder.Udid, first, false, null, default);
            await installer.DeviceProvider.InstallApp(DeviceFolder.Udid, second, false, null, default);
            // Port 8100 is checked before and after the launch to show that launching opens it.
            bool openBefore = await installer.DeviceProvider.IsPortOpen(DeviceFolder.Udid, 8100, default);
            await installer.LaunchXcuiTest(DeviceFolder.Udid, Runner, "TestsRunner", new Dictionary<string, object> { ["A"] = "B" }, new Dictionary<string, object> { ["E"] = "F" }, false, default);
            // The snapshot is taken before the kill, so the process asserts describe the running
            // runner.
            DeviceState device = StandInDevices.Load(DeviceFolder.Udid);
            bool open = await installer.DeviceProvider.IsPortOpen(DeviceFolder.Udid, 8100, default);
            // XcuiTasks holds the background task that watches the runner for each UDID; it is
            // still running after launch.
            Task watch = installer.XcuiTasks[DeviceFolder.Udid];
            bool watching = !watch.IsCompleted;
            await installer.KillXcuiTest(DeviceFolder.Udid, Runner, default);
            // Killing the runner must end the watch task within 10 seconds, or WaitAsync throws a
            // TimeoutException.
            await watch.WaitAsync(TimeSpan.FromSeconds(10));

            Assert.Equal($"{TestPackages.TeamId}.{Runner}", device.Apps.Single().ApplicationIdentifier);
            DeviceProcess runner = device.Processes.Single(p => p.BundleIdentifier == Runner);
            // The session id is an uppercase GUID in hyphenated form.
            Assert.Matches("^[0-9A-F]{8}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{12}$", runner.SessionId);
            Assert.Equal("F", runner.Environment["E"]);
            Assert.Equal("B", runner.Configuration["A"]);
            // The launch puts the test module name into the runner's configuration next to the
            // entries passed in.
            Assert.Equal("TestsRunner", runner.Configuration["ModuleName"]);
            Assert.True(runner.Background);
            Assert.False(device.Processes.Single(p => p.Pid == 1).Background);
            Assert.False(openBefore);
            Assert.True(open && watching);
            // After the kill, port 8100 is closed again.
            Assert.False(await installer.DeviceProvider.IsPortOpen(DeviceFolder.Udid, 8100, default));
        }

        [Fact]
        public async Task RecordStopsAtTheLicenseCheck()
        {
            using var folder = new DeviceFolder();
            folder.AddDevice();

            var unlicensed = await TestProgram.RunAsync("xcuitrunner", "record");
            File.WriteAllText("any.license", "x");
            // With a license file the run gets past the missing-license error, but it is refused
            // with -2 and the file's name.
            var refused = await TestProgram.RunAsync("xcuitrunner", "record", "-l", "any.license");

            Assert.Equal(-1, unlicensed.ExitCode);
            Assert.Contains("Could not find a valid license", unlicensed.Error);
            Assert.Equal(-2, refused.ExitCode);
            Assert.Contains("any.license", refused.Error);
        }

        [Fact]
        public async Task RecorderStepsReportEachInputThatReachesTheDevice()
        {
            using var folder = new DeviceFolder();
            folder.AddDevice();
            // A 15.0 disk image and its signature in the developer disk folder let the mount step
            // below succeed.
            Directory.CreateDirectory(Path.Combine(folder.Path, "15.0"));
            File.WriteAllText(Path.Combine(folder.Path, "15.0", "DeveloperDiskImage.dmg"), "image");
            File.WriteAllText(Path.Combine(folder.Path, "15.0", "DeveloperDiskImage.dmg.signature"), "signature");
            // This input is already queued before recording starts, and the final assert shows it
            // is not reported.
            StandInDevices.Update(DeviceFolder.Udid, s => s.Inputs.Add(new DeviceInput { Type = "key", Text = "before" }));
            var actions = new List<DeviceInput>();
            var started = new TaskCompletionSource();
            using var stop = new CancellationTokenSource();

            // The steps of XcuitRecorder.Record behind its license check.
            using var muxer = new MuxerDeviceClient(null);
            // Single expects exactly the one device that the folder holds.
            MuxerDevice device = (await muxer.ListDevices(default)).Single();
            using (var lockdown = await LockdownClient.Connect(muxer, device, default))
            using (var imageMounter = await ImageMounterClient.Create(muxer, device, default))
            {
                await imageMounter.EnsureDeveloperDiskMounted(lockdown, folder.Path, default);
            }

            using var stream = await muxer.Connect(device, "com.apple.testmanagerd.lockdown", default);
            using var client = new XcuiTestRecordingClient(stream, AppleVersion.Parse("19A346"), false);
            // The action callback returns false once two actions are collected, which ends this
            // recording before "key b" is reported; started is set once the recording is under
            // way.
            Task recording = client.Record(Guid.NewGuid(), "id", "/Applications/Xcode.app", 30, 0, started.SetResult, a => { actions.Add((DeviceInput)a); return actions.Count < 2; }, default);
            // A second recording that only cancellation can end; stop is cancelled after the first
            // finishes.
            Task cancelled = client.Record(Guid.NewGuid(), "id", "/Applications/Xcode.app", 30, 0, null, a => true, stop.Token);
            // Waiting for started makes the inputs below arrive after recording has begun.
            await started.Task;
            StandInDevices.Update(DeviceFolder.Udid, s =>
            {
                s.Inputs.Add(new DeviceInput { Type = "tap", X = 10, Y = 20 });
                s.Inputs.Add(new DeviceInput { Type = "key", Text = "a" });
                s.Inputs.Add(new DeviceInput { Type = "key", Text = "b" });
            });
            await recording.WaitAsync(TimeSpan.FromSeconds(10));
            stop.Cancel();
            await cancelled.WaitAsync(TimeSpan.FromSeconds(10));

            // Key inputs carry 0,0 coordinates and tap inputs carry no text.
            Assert.Equal(new[] { "tap:10,20:", "key:0,0:a" }, actions.Select(a => $"{a.Type}:{a.X},{a.Y}:{a.Text}"));
        }

        /// <summary>
        /// A minimal entitlements plist whose application-identifier is the given team followed by
        /// Runner.
        /// </summary>
        private static string Entitlements(string team) => $"<plist><dict><key>application-identifier</key><string>{team}.{Runner}</string></dict></plist>";

        /// <summary>
        /// Builds the program's services from Stubs.Xcodebuild with a real file system. It then
        /// sets Options on the resolved XcuitrunnerConfiguration, so developer disk images are
        /// looked up in the given folder.
        /// </summary>
        private static ServiceProvider Services(string developerDiskDir)
        {
            var services = new ServiceCollection();
            new Stubs.Xcodebuild().ConfigureServices(services, new FileSystem(), new Stubs.Environment());
            services.AddLogging().AddSingleton<IConsole>(new TestConsole());
            ServiceProvider provider = services.BuildServiceProvider();
            provider.GetRequiredService<XcuitrunnerConfiguration>().Options = new ProgramOptions { DeveloperDiskDir = new DirectoryInfo(developerDiskDir) };
            return provider;
        }

        /// <summary>
        /// Gives ResolveUdid a fixed device list. Every other member throws NotSupportedException,
        /// so the ResolveUdid calls in these tests must only list devices.
        /// </summary>
        private class ListedDevices : IMuxerDeviceClient
        {
            private readonly MuxerDevice[] devices;

            public ListedDevices(MuxerDevice[] devices) => this.devices = devices;

            public Task<IList<MuxerDevice>> ListDevices(CancellationToken cancellationToken) => Task.FromResult<IList<MuxerDevice>>(this.devices);

            public Task<MuxerDevice> GetDevice(string udid, CancellationToken cancellationToken) => throw new NotSupportedException();

            public Task Listen(Func<MuxerMessage, MuxerListenAction> attached, Func<MuxerMessage, MuxerListenAction> detached, Func<MuxerMessage, MuxerListenAction> paired, CancellationToken cancellationToken) => throw new NotSupportedException();

            public Task<Stream> Connect(MuxerDevice device, string serviceName, CancellationToken cancellationToken) => throw new NotSupportedException();

            public Task<Stream> Connect(MuxerDevice device, int port, CancellationToken cancellationToken) => throw new NotSupportedException();

            public void Dispose()
            {
            }
        }
    }
}
