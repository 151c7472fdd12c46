/*
 * Builds the files the tests feed to the program: developer profile zips and .ipa packages, with
 * plists from Claunia.PropertyList, certificates and CMS signatures from .NET cryptography, and
 * hand-laid Mach-O bytes. WriteDeveloperProfile creates three certificates, stores the first two
 * as password-protected PKCS#12 identities and signs each TestProvisioning as a .mobileprovision.
 * WriteIpa lays out an app bundle under Payload and calls Mach for one CPU or Fat for several, and
 * Fat calls Mach for each slice. Paths are used as given, so the tests resolve them against the
 * current directory.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Claunia.PropertyList;

namespace XcuitRunner.Tests
{
    /// <summary>
    /// A provisioning profile to write: its application identifier (with * as wildcard), the
    /// devices it lists (null for all devices), its expiry, get-task-allow and the indexes of its
    /// certificates (0 and 1 have identities in the developer profile, 2 has none).
    /// </summary>
    internal record TestProvisioning(string Name, string AppId = TestPackages.TeamId + ".*", string[] Devices = null, int ExpiresInDays = 30, bool GetTaskAllow = true, int Certificate = 0)
    {
        /// <summary>
        /// Generated once per record instance and written in upper case as the profile's UUID.
        /// </summary>
        public Guid Uuid { get; } = Guid.NewGuid();
    }

    /// <summary>
    /// Writes developer profiles and .ipa packages for the tests.
    /// </summary>
    internal static class TestPackages
    {
        /// <summary>
        /// Used in the certificate subject names, the ApplicationIdentifierPrefix and the default
        /// AppId "TEAM123456.*".
        /// </summary>
        public const string TeamId = "TEAM123456";
        public const string Password = "s3cret";

        /// <summary>
        /// Writes a developer profile zip with two identities and the given provisioning profiles;
        /// returns the three certificates (with private keys).
        /// </summary>
        public static X509Certificate2[] WriteDeveloperProfile(string path, string password, params TestProvisioning[] profiles)
        {
            // Three self-signed P-256 certificates valid from a day before now to a year ahead;
            // index 2 is never exported, so a profile naming it lists a certificate without an
            // identity.
            X509Certificate2[] certificates = Enumerable.Range(0, 3).Select(i =>
            {
                var request = new CertificateRequest($"CN=Apple Development: Tester {i} ({TeamId})", ECDsa.Create(ECCurve.NamedCurves.nistP256), HashAlgorithmName.SHA256);
                return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
            }).ToArray();
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                // Only indexes 0 and 1 go into the zip, each as identity{i}.p12 protected by the
                // given password.
                for (int i = 0; i < 2; i++)
                {
                    Add(zip, $"identity{i}.p12", certificates[i].Export(X509ContentType.Pkcs12, password));
                }

                foreach (TestProvisioning profile in profiles)
                {
                    var plist = new NSDictionary
                    {
                        ["Name"] = new NSString(profile.Name),
                        ["UUID"] = new NSString(profile.Uuid.ToString().ToUpperInvariant()),
                        ["AppIDName"] = new NSString(profile.Name + " App"),
                        ["ExpirationDate"] = new NSDate(DateTime.Now.AddDays(profile.ExpiresInDays)),
                        ["ApplicationIdentifierPrefix"] = new NSArray(new NSString(TeamId)),
                        ["Entitlements"] = new NSDictionary { ["application-identifier"] = new NSString(profile.AppId), ["get-task-allow"] = new NSNumber(profile.GetTaskAllow) },
                        ["DeveloperCertificates"] = new NSArray(new NSData(certificates[profile.Certificate].RawData)),
                    };
                    // A null device list writes ProvisionsAllDevices = true; otherwise the UDIDs
                    // go to ProvisionedDevices, so each profile has exactly one of the two keys.
                    plist[profile.Devices == null ? "ProvisionsAllDevices" : "ProvisionedDevices"] = profile.Devices == null ? new NSNumber(true) : new NSArray(profile.Devices.Select(d => (NSObject)new NSString(d)).ToArray());
                    // The plist XML becomes the content of a CMS signed message, signed with
                    // certificate 0 whatever profile.Certificate says.
                    var cms = new SignedCms(new ContentInfo(Encoding.UTF8.GetBytes(plist.ToXmlPropertyList())));
                    cms.ComputeSignature(new CmsSigner(certificates[0]));
                    Add(zip, profile.Name + ".mobileprovision", cms.Encode());
                }
            }

            return certificates;
        }

        /// <summary>
        /// Writes an .ipa whose executable has one Mach-O slice per CPU (type, subtype), fat when
        /// there are several; a thin one can carry entitlements in its code signature.
        /// </summary>
        public static void WriteIpa(string path, string bundleId, string[] platforms, (uint Type, uint Subtype)[] cpus, string entitlements = null)
        {
            string app = "Payload/Tests.app/";
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                var info = new NSDictionary
                {
                    ["CFBundleIdentifier"] = new NSString(bundleId),
                    ["CFBundleExecutable"] = new NSString("Tests"),
                    ["CFBundleSupportedPlatforms"] = new NSArray(platforms.Select(p => (NSObject)new NSString(p)).ToArray()),
                    ["DTSDKBuild"] = new NSString("19A339"),
                };
                Add(zip, app + "Info.plist", Encoding.UTF8.GetBytes(info.ToXmlPropertyList()));
                Add(zip, app + "PlugIns/TestsRunner.xctest/Info.plist", Encoding.UTF8.GetBytes(new NSDictionary { ["CFBundleExecutable"] = new NSString("TestsRunner") }.ToXmlPropertyList()));
                Add(zip, app + "Frameworks/XCTest.framework/Info.plist", Encoding.UTF8.GetBytes(new NSDictionary { ["DTXcodeBuild"] = new NSString("13A233") }.ToXmlPropertyList()));
                // With one CPU the executable is a thin Mach-O that may carry entitlements; with
                // several it is a fat file and the entitlements are not written.
                Add(zip, app + "Tests", cpus.Length == 1 ? Mach(cpus[0], entitlements) : Fat(cpus));
            }
        }

        private static byte[] Mach((uint Type, uint Subtype) cpu, string entitlements)
        {
            byte[] plist = Encoding.UTF8.GetBytes(entitlements ?? string.Empty);
            // Without entitlements the slice is a bare 32-byte header with no load commands; with
            // them it adds a 16-byte load command, a 20-byte super blob header with one index
            // entry, an 8-byte blob header and the plist, e.g. a 100-byte plist gives 48 + 20 + 8
            // + 100 = 176 bytes.
            var data = new byte[entitlements == null ? 32 : 48 + 20 + 8 + plist.Length];
            var span = data.AsSpan();
            // The little-endian 64-bit header begins with its magic, CPU type and subtype; the
            // file type at offset 12 stays zero.
            BinaryPrimitives.WriteUInt32LittleEndian(span, 0xfeedfacf);
            BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(4), cpu.Type);
            BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(8), cpu.Subtype);
            if (entitlements != null)
            {
                // One LC_CODE_SIGNATURE pointing at a super blob that holds one entitlements blob.
                uint[] little = { 1, 16, 0, 0, 0x1d, 16, 48, (uint)(data.Length - 48) };
                // From offset 16 the little-endian words give one load command of 16 bytes, then
                // the command itself with its data at offset 48 running to the end; the big-endian
                // words from 48 are the super blob (magic, length, one index entry of type 5 at
                // offset 20) and the entitlements blob header, whose length counts its 8 header
                // bytes plus the plist.
                uint[] big = { 0xfade0cc0, (uint)(data.Length - 48), 1, 5, 20, 0xfade7171, (uint)(plist.Length + 8), 0 };
                for (int i = 0; i < 8; i++)
                {
                    BinaryPrimitives.WriteUInt32LittleEndian(span.Slice(16 + (4 * i)), little[i]);
                    BinaryPrimitives.WriteUInt32BigEndian(span.Slice(48 + (4 * i)), big[i]);
                }

                // The plist starts at offset 76, right after the blob header at 68.
                plist.CopyTo(span.Slice(76));
            }

            return data;
        }

        private static byte[] Fat((uint Type, uint Subtype)[] cpus)
        {
            // An 8-byte big-endian header, one 20-byte entry per CPU, then each 32-byte slice;
            // with two CPUs the entries end at 48 and the slices sit at 48 and 80.
            var data = new byte[8 + (20 * cpus.Length) + (32 * cpus.Length)];
            BinaryPrimitives.WriteUInt32BigEndian(data, 0xcafebabe);
            BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(4), (uint)cpus.Length);
            for (int i = 0; i < cpus.Length; i++)
            {
                int offset = 8 + (20 * cpus.Length) + (32 * i);
                // Each entry holds CPU type, subtype, slice offset, slice size 32 and alignment 0,
                // all big-endian unlike the little-endian slices.
                uint[] arch = { cpus[i].Type, cpus[i].Subtype, (uint)offset, 32, 0 };
                for (int j = 0; j < 5; j++)
                {
                    BinaryPrimitives.WriteUInt32BigEndian(data.AsSpan(8 + (20 * i) + (4 * j)), arch[j]);
                }

                // Slices carry no entitlements, so each is exactly the 32 bytes its entry
                // declares.
                Mach(cpus[i], null).CopyTo(data, offset);
            }

            return data;
        }

        private static void Add(ZipArchive zip, string name, byte[] data)
        {
            // In create mode ZipArchive allows one open entry at a time, so each stream is
            // disposed before the next entry is created.
            using (Stream stream = zip.CreateEntry(name).Open())
            {
                stream.Write(data, 0, data.Length);
            }
        }
    }
}
