/*
 * Covers three licence paths: a licence file that cannot be verified makes `run` exit with -2
 * before the UI test starts and without touching the device record; an empty list of licence files
 * starts invalid and becomes valid, with no current licence and no errors, once EnsureLicensed is
 * called; and LicenseToken lets only one holder at a time run.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Dalrilor.Common.IO.Licensing;
using Dalrilor.Common.Licensing;
using Dalrilor.Primitives;
using Xunit;

namespace XcuitRunner.Tests
{
    public class LicensingTests
    {
        [Fact]
        public async Task RunWithALicenseFileStopsAtTheRefusedLicense()
        {
            using (var folder = new DeviceFolder())
            {
                folder.AddDevice();
                Directory.CreateDirectory("devimg");
                // The file exists but is empty, so the refusal comes from verification, not from a
                // missing path.
                File.WriteAllText("some.license", string.Empty);
                // Snapshot of the device record, compared afterwards to show the refused run
                // changed nothing on the device.
                string before = File.ReadAllText(Path.Combine(folder.Devices, DeviceFolder.Udid + ".json"));

                var (exitCode, output, error) = await TestProgram.RunAsync("xcuitrunner", "run", "-l", "some.license", "-s", "-nf", "-k", "devimg");

                Assert.Equal(-2, exitCode);
                Assert.Contains("some.license' could not be verified", error);
                Assert.DoesNotContain("Starting the Xcode UI Test", output);
                Assert.Equal(before, File.ReadAllText(Path.Combine(folder.Devices, DeviceFolder.Udid + ".json")));
            }
        }

        [Fact]
        public void WithoutALicenseFileTheUnlicensedModeIsValidAndHasNoCurrentLicense()
        {
            var license = new LicenseInformation(Array.Empty<string>());
            Assert.False(license.IsValid);

            license.EnsureLicensed(ApplicationType.XcuiTestRunner, DeviceType.iOS);

            Assert.True(license.IsValid);
            Assert.Null(license.Current);
            Assert.Empty(license.LicenseErrors);
        }

        [Fact]
        public void ALicenseTokenLimitsConcurrentRuns()
        {
            var license = new LicenseInformation(Array.Empty<string>());
            license.EnsureLicensed(ApplicationType.XcuiTestRunner, DeviceType.iOS);

            Assert.True(LicenseToken.Acquire(license, out IDisposable first));
            // A second Acquire while the first token is held returns false; disposing the first
            // frees the slot, so the next Acquire succeeds.
            Assert.False(LicenseToken.Acquire(license, out _));

            first.Dispose();
            Assert.True(LicenseToken.Acquire(license, out IDisposable second));
            second.Dispose();
        }
    }
}
