/*
 * Exercises developer profiles and app packages. It covers the developerProfile command's listing
 * and its refusals, and how the profile path and password are resolved from an option, the
 * environment and files. It checks how a provisioning profile and certificate are chosen for a
 * device, with a reason recorded for each profile that is rejected. It also reads a package,
 * stamps it with a test package build and re-signs it. Packages and profiles are written by
 * TestPackages into the DeviceFolder's directory and opened with TestPackages.Password.
 */
using System;
using System.Collections;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Dalrilor.Devices.iOS.XcuiTest;
using Dalrilor.iOS;
using Dalrilor.iOS.Apps;
using Dalrilor.iOS.CodeSigning;
using Dalrilor.Primitives;
using Dalrilor.Utilities;
using Xunit;

namespace XcuitRunner.Tests
{
    public class PackageTests
    {
        /// <summary>
        /// The profile named Exact is built from the team id and this value, so changing it changes
        /// which profile matches.
        /// </summary>
        private const string BundleId = "com.example.UITests.xctrunner";

        [Fact]
        public async Task DeveloperProfileJobDumpsIdentitiesAndProfiles()
        {
            using var folder = new DeviceFolder();
            string path = Path.Combine(folder.Path, "profile.zip");
            // Listed names only DeviceFolder.Udid; All passes Certificate: 1, and the listing
            // below is expected to show the thumbprint of certificates[1].
            var listed = new TestProvisioning("Listed", Devices: new[] { DeviceFolder.Udid });
            var all = new TestProvisioning("All", Certificate: 1);
            var certificates = TestPackages.WriteDeveloperProfile(path, TestPackages.Password, listed, all);

            // No -k or licence options are passed; the command only reads the profile and prints
            // it.
            var (exitCode, output, _) = await TestProgram.RunAsync("xcuitrunner", "developerProfile", "-d", path, "-p", TestPackages.Password);

            Assert.Equal(0, exitCode);
            Assert.Contains("- Apple Development: Tester 1 (TEAM123456)", output);
            Assert.Contains(certificates[0].Thumbprint, output);
            Assert.Contains($"- Listed ({listed.Uuid})", output);
            Assert.Contains($"- All ({all.Uuid})", output);
            Assert.Contains(DeviceFolder.Udid, output);
            // The leading spaces are part of the match, so changing the listing's indentation
            // breaks this assert.
            Assert.Contains("          *", output);
            Assert.Contains("get-task-allow: True", output);
            Assert.Contains($"Thumbprint: {certificates[1].Thumbprint}", output);
        }

        [Fact]
        public async Task DeveloperProfileJobRefusesBadInput()
        {
            using var folder = new DeviceFolder();
            string path = Path.Combine(folder.Path, "profile.zip");
            TestPackages.WriteDeveloperProfile(path, TestPackages.Password, new TestProvisioning("All"));
            string text = Path.Combine(folder.Path, "profile.txt");
            File.WriteAllText(text, "not a zip");

            // Each bad input exits with -1 and reports on the error stream.
            var wrong = await TestProgram.RunAsync("xcuitrunner", "developerProfile", "-d", path, "-p", "wrong");
            var notZip = await TestProgram.RunAsync("xcuitrunner", "developerProfile", "-d", text, "-p", TestPackages.Password);
            var noPassword = await TestProgram.RunAsync("xcuitrunner", "developerProfile", "-d", path);
            // With no arguments at all, both the missing path and the missing password are
            // reported in the same run.
            var nothing = await TestProgram.RunAsync("xcuitrunner", "developerProfile");

            Assert.Equal(-1, wrong.ExitCode);
            Assert.Contains($"The password for the developer profile '{path}' is invalid.", wrong.Error);
            Assert.Equal(-1, notZip.ExitCode);
            Assert.Contains($"The developer profile '{text}' is not a valid developer profile.", notZip.Error);
            Assert.Equal(-1, noPassword.ExitCode);
            Assert.Contains("You must specify a password", noPassword.Error);
            Assert.Equal(-1, nothing.ExitCode);
            Assert.Contains("path to the developer profile", nothing.Error);
            Assert.Contains("You must specify a password", nothing.Error);
        }

        [Fact]
        public void DeveloperProfileAndPasswordResolveFromOptionEnvironmentAndFile()
        {
            using var folder = new DeviceFolder();
            var fileSystem = new FileSystem();
            var profile = new FileInfo(Path.Combine(folder.Path, "profile.zip"));
            // An empty file is enough here, because the resolvers only look at paths and the
            // sibling password file, not at the profile's contents.
            File.WriteAllText(profile.FullName, string.Empty);
            string passwordFile = Path.Combine(folder.Path, "password.txt");
            File.WriteAllText(passwordFile, "from-file\n");
            // A password file named after the profile with ".password" appended; its trailing CR
            // LF is stripped, as the "beside" result shows.
            File.WriteAllText(profile.FullName + ".password", "beside\r\n");
            var environment = new Hashtable { [CommonOptions.DeveloperProfilePathEnvironmentVariable] = "/env/profile.zip" };

            // Path precedence: an option naming an existing file wins over the environment
            // variable; a missing file falls back to the variable; with neither, the result is
            // null.
            Assert.Equal(profile, CommonOptions.ResolveDeveloperProfile(fileSystem, environment, profile));
            Assert.Equal("/env/profile.zip", CommonOptions.ResolveDeveloperProfile(fileSystem, environment, new FileInfo("/missing.zip")).FullName);
            Assert.Null(CommonOptions.ResolveDeveloperProfile(fileSystem, new Hashtable(), null));

            // Password precedence, with one higher-ranked source added per assert: the file beside
            // the profile, then the file named by the password-path variable (trailing newline
            // stripped), then the password variable, then the explicit option.
            Assert.Equal("beside", CommonOptions.ResolveDeveloperProfilePassword(fileSystem, new Hashtable(), null, profile));
            environment[CommonOptions.DeveloperProfilePasswordPathEnvironmentVariable] = passwordFile;
            Assert.Equal("from-file", CommonOptions.ResolveDeveloperProfilePassword(fileSystem, environment, null, profile));
            environment[CommonOptions.DeveloperProfilePasswordEnvironmentVariable] = "from-env";
            Assert.Equal("from-env", CommonOptions.ResolveDeveloperProfilePassword(fileSystem, environment, null, profile));
            Assert.Equal("option", CommonOptions.ResolveDeveloperProfilePassword(fileSystem, environment, "option", profile));
        }

        [Fact]
        public void SigningSelectsTheFittingProfileAndTellsWhyOthersDoNotFit()
        {
            using var folder = new DeviceFolder();
            string path = Path.Combine(folder.Path, "profile.zip");
            string[] device = { DeviceFolder.Udid };
            // Six profiles, five of them broken in one way each: an app id pattern for another
            // bundle, a device list without this device, an expiry in the past, get-task-allow
            // off, and Certificate: 2. Only Exact fits this bundle and device.
            TestPackages.WriteDeveloperProfile(
                path,
                TestPackages.Password,
                new TestProvisioning("OtherApp", TestPackages.TeamId + ".com.other.*", device),
                new TestProvisioning("OtherDevice", Devices: new[] { "ffff" }),
                new TestProvisioning("Expired", Devices: device, ExpiresInDays: -1),
                new TestProvisioning("NoDebug", Devices: device, ExpiresInDays: 60, GetTaskAllow: false),
                new TestProvisioning("NoIdentity", Devices: device, ExpiresInDays: 50, Certificate: 2),
                new TestProvisioning("Exact", $"{TestPackages.TeamId}.{BundleId}", device, ExpiresInDays: 40, Certificate: 1));
            string ipa = Path.Combine(folder.Path, "app.ipa");
            TestPackages.WriteIpa(ipa, BundleId, new[] { "iPhoneOS" }, new[] { (0x0100000cu, 0u) });

            using var developerProfile = new DeveloperProfilePackageFactory().Open(path, TestPackages.Password, true);
            using var package = new IpaPackageFactory().Open(ipa, true);
            // A new generator is built for each udid and run through DeterminePreferences and then
            // Select; Context holds the result, with Accepted and Reason for each profile and
            // certificate.
            SigningContext Select(string udid)
            {
                var generator = new SigningSettingsGenerator(package, developerProfile, udid, true);
                generator.DeterminePreferences();
                generator.Select();
                return generator.Context;
            }

            SigningContext context = Select(DeviceFolder.Udid);
            // Profile names are matched on the profile name plus a space, because Name carries
            // more text after the profile's own name.
            string Reason(string name) => context.ProvisioningProfiles.Single(p => p.Name.StartsWith(name + " ")).Reason;

            Assert.Equal("Exact", context.SelectedProvisioningProfile.Name);
            Assert.Equal("Apple Development: Tester 1 (TEAM123456)", context.SelectedCertificate.CommonName);
            // Certificates come in profile order: the first is rejected and the second is
            // accepted, which is the one Exact points at with Certificate: 1.
            Assert.Equal(new[] { false, true }, context.Certificates.Select(c => c.Accepted));
            Assert.Contains("does not match", Reason("OtherApp"));
            Assert.Contains("does not list the device", Reason("OtherDevice"));
            Assert.Contains("expired", Reason("Expired"));
            Assert.Contains("get-task-allow", Reason("NoDebug"));
            Assert.Contains("identity", Reason("NoIdentity"));
            // Passes without throwing because a profile and a certificate were selected for this
            // udid.
            context.EnsureCertificateAndProfileSelected("Tests", DeviceFolder.Udid);

            // No profile lists "0000", so every profile is rejected, nothing is selected, and the
            // check throws an InvalidOperationException whose message names the device.
            context = Select("0000");
            Assert.Null(context.SelectedProvisioningProfile);
            Assert.True(context.ProvisioningProfiles.All(p => !p.Accepted));
            var exception = Assert.Throws<InvalidOperationException>(() => context.EnsureCertificateAndProfileSelected("Tests", "0000"));
            Assert.Contains("does not list the device 0000", exception.Message);
        }

        [Fact]
        public async Task IpaIsReadAndSignedWithItsTestPackageBuild()
        {
            using var folder = new DeviceFolder();
            string path = Path.Combine(folder.Path, "profile.zip");
            var certificates = TestPackages.WriteDeveloperProfile(path, TestPackages.Password, new TestProvisioning("All"));
            string thin = Path.Combine(folder.Path, "thin.ipa");
            string fat = Path.Combine(folder.Path, "fat.ipa");
            // The thin package carries an entitlements plist and a single slice; the fat package
            // has two slices and no entitlements.
            TestPackages.WriteIpa(thin, BundleId, new[] { "iPhoneOS" }, new[] { (0x0100000cu, 2u) }, "<plist><dict><key>application-identifier</key><string>X.app</string></dict></plist>");
            TestPackages.WriteIpa(fat, BundleId, new[] { "iPhoneSimulator", "iPhoneOS" }, new[] { (12u, 9u), (0x0100000cu, 0u) });

            using (IIpaPackage package = new IpaPackageFactory().Open(fat, true))
            {
                // Per the asserts, the fat package's two slices combine into ARMv7 | ARM64 as
                // flags, supported platforms keep the order they were written in, and a package
                // written without entitlements yields an empty array.
                Assert.Equal(CpuType.ARMv7 | CpuType.ARM64, package.CpuType);
                Assert.Equal(new[] { "iPhoneSimulator", "iPhoneOS" }, package.CoreFoundationProperties.BundleSupportedPlatforms);
                Assert.Empty(package.GetEntitlements(null));
            }

            using var developerProfile = new DeveloperProfilePackageFactory().Open(path, TestPackages.Password, true);
            // Signs with the first certificate, looked up by thumbprint, and with the profile's
            // only provisioning profile.
            var settings = new CodeSignSettings { Certificate = developerProfile.GetIdentityByThumbprint(certificates[0].Thumbprint), ProvisioningProfile = developerProfile.AllProvisioningProfiles.Single() };
            Guid build = Guid.NewGuid();
            // This block only reads, and opens the package with true; the signing block below
            // opens it with false.
            using (Stream stream = File.Open(thin, FileMode.Open, FileAccess.ReadWrite))
            {
                using IIpaPackage package = IpaFactory.Open(stream, true);
                Assert.Equal(BundleId, package.AppId);
                Assert.Equal(CpuType.ARM64e, package.CpuType);
                Assert.Equal("TestsRunner", package.GetPluginBundles().Single().CoreFoundationProperties.BundleExecutable);
                // The Xcode version is read from the XCTest framework inside the bundle.
                Assert.Equal("13A233", new XcuiTestBundle(package).GetXCTestFramework().XcodeVersion.ToString());
                Assert.Equal("X.app", new Entitlements(new MemoryStream(package.GetEntitlements(null))).ApplicationIdentifier);
                // An unstamped package reports Guid.Empty for its build, and an unsigned one has
                // no signer thumbprint.
                Assert.Equal(Guid.Empty, package.GetTestPackageBuild());
                Assert.Null(package.SignerThumbprint);
            }

            using (Stream stream = File.Open(thin, FileMode.Open, FileAccess.ReadWrite))
            using (IIpaPackage package = IpaFactory.Open(stream, false))
            {
                package.SetTestPackageBuild(build);
                // Runs on the same open package right after SetTestPackageBuild, so the signed
                // package carries the stamped build, as the assert after reopening checks.
                await new IpaSigner(settings, null).SignAsync(package, CancellationToken.None);
            }

            using (IIpaPackage package = new IpaPackageFactory().Open(thin, true))
            {
                // Reopened from disk: the build and signer are kept, the profile is embedded, the
                // application identifier changes from "X.app" to the team id plus bundle id, and
                // get-task-allow is true.
                var entitlements = new Entitlements(new MemoryStream(package.GetEntitlements(null)));
                Assert.Equal(build, package.GetTestPackageBuild());
                Assert.Equal(certificates[0].Thumbprint, package.SignerThumbprint);
                Assert.Equal(settings.ProvisioningProfile.Uuid, package.EmbeddedProvisioningProfile.Uuid);
                Assert.Equal($"{TestPackages.TeamId}.{BundleId}", entitlements.ApplicationIdentifier);
                Assert.True(entitlements.GetTaskAllow);
            }
        }
    }
}
