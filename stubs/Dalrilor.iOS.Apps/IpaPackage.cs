// Stand-in for the Dalrilor iOS package library: an .ipa package (a zip holding Payload/<Name>.app),
// read and changed in place.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography.Pkcs;
using System.Text;
using Claunia.PropertyList;
using Dalrilor.Common.Licensing;
using Dalrilor.iOS.Common;
using Dalrilor.iOS.Mach;
using Dalrilor.Primitives;

namespace Dalrilor.iOS.Apps
{
    internal class IpaPackage : IIpaPackage
    {
        /// <summary>
        /// The Info.plist key under which the test package build is stored.
        /// </summary>
        internal const string TestPackageBuildKey = "TestPackageBuild";

        internal const string CodeResourcesPath = "_CodeSignature/CodeResources";
        internal const string SignaturePath = "_CodeSignature/CodeSignature.p7s";
        internal const string EntitlementsPath = "_CodeSignature/Entitlements.plist";

        private readonly ZipArchive archive;

        public IpaPackage(Stream stream, bool writable, bool leaveOpen)
        {
            this.archive = new ZipArchive(stream, writable ? ZipArchiveMode.Update : ZipArchiveMode.Read, leaveOpen);
            string infoPlist = this.archive.Entries.Select(e => e.FullName).FirstOrDefault(n => n.StartsWith("Payload/", StringComparison.Ordinal) && n.EndsWith(".app/Info.plist", StringComparison.Ordinal) && n.Count(c => c == '/') == 2)
                ?? throw new InvalidDataException("The package holds no Payload/<Name>.app/Info.plist.");
            this.AppPath = infoPlist.Substring(0, infoPlist.Length - "Info.plist".Length);
        }

        /// <summary>
        /// Gets the path of the .app folder in the zip, ending in a slash.
        /// </summary>
        public string AppPath { get; }

        public string AppId => this.CoreFoundationProperties.BundleIdentifier;

        public CoreFoundationPropertyList CoreFoundationProperties => new CoreFoundationPropertyList(this.OpenFile("Info.plist"), false);

        public CpuType CpuType
        {
            get
            {
                using (Stream stream = this.OpenExecutable())
                {
                    return MachFatObject.GetCpuTypes(stream);
                }
            }
        }

        public IProvisioningProfile EmbeddedProvisioningProfile
        {
            get
            {
                byte[] data = this.ReadFile("embedded.mobileprovision");
                return data == null ? null : new ProvisioningProfile(data);
            }
        }

        public string SignerThumbprint
        {
            get
            {
                byte[] signature = this.ReadFile(SignaturePath);
                if (signature == null)
                {
                    return null;
                }

                var cms = new SignedCms(new ContentInfo(this.ReadFile(CodeResourcesPath) ?? Array.Empty<byte>()), true);
                cms.Decode(signature);
                cms.CheckSignature(true);
                return cms.SignerInfos[0].Certificate.Thumbprint;
            }
        }

        public IEnumerable<IPluginBundle> GetPluginBundles()
        {
            string plugIns = this.AppPath + "PlugIns/";
            return this.archive.Entries
                .Where(e => e.FullName.StartsWith(plugIns, StringComparison.Ordinal) && e.FullName.EndsWith(".xctest/Info.plist", StringComparison.Ordinal) && e.FullName.Count(c => c == '/') == 4)
                .Select(e => new PluginBundle(e.FullName.Split('/')[3], new CoreFoundationPropertyList(e.Open(), false)))
                .ToList();
        }

        /// <summary>
        /// Returns the entitlements given by the last IpaSigner signature, else those of the
        /// executable's code signature, else an empty array.
        /// </summary>
        public byte[] GetEntitlements(LicenseInformation license)
        {
            byte[] signed = this.ReadFile(EntitlementsPath);
            if (signed != null)
            {
                return signed;
            }

            byte[] entitlements = null;
            using (Stream stream = this.OpenExecutable())
            {
                MachFatObject.ApplyOnFirstMach(stream, (cpu, mach) => entitlements = mach.GetEntitlements(license));
            }

            return entitlements;
        }

        public Guid GetTestPackageBuild()
        {
            string value = this.CoreFoundationProperties.GetString(TestPackageBuildKey);
            return value == null ? Guid.Empty : Guid.Parse(value);
        }

        public void SetTestPackageBuild(Guid build)
        {
            NSDictionary info = this.CoreFoundationProperties.Dictionary;
            info[TestPackageBuildKey] = new NSString(build.ToString());
            this.WriteFile("Info.plist", Encoding.UTF8.GetBytes(info.ToXmlPropertyList()));
        }

        public Stream OpenFile(string path) => this.archive.GetEntry(this.AppPath + path)?.Open();

        /// <summary>
        /// Gets the paths of the app's files, relative to the .app folder.
        /// </summary>
        internal IEnumerable<string> Files => this.archive.Entries
            .Where(e => e.FullName.StartsWith(this.AppPath, StringComparison.Ordinal) && !e.FullName.EndsWith("/", StringComparison.Ordinal))
            .Select(e => e.FullName.Substring(this.AppPath.Length))
            .ToList();

        internal byte[] ReadFile(string path)
        {
            using (Stream stream = this.OpenFile(path))
            {
                if (stream == null)
                {
                    return null;
                }

                var buffer = new MemoryStream();
                stream.CopyTo(buffer);
                return buffer.ToArray();
            }
        }

        /// <summary>
        /// Writes (or replaces) a file of the app; the package must be opened for changes.
        /// </summary>
        internal void WriteFile(string path, byte[] data)
        {
            this.archive.GetEntry(this.AppPath + path)?.Delete();
            using (Stream stream = this.archive.CreateEntry(this.AppPath + path).Open())
            {
                stream.Write(data, 0, data.Length);
            }
        }

        public void Dispose() => this.archive.Dispose();

        private Stream OpenExecutable()
        {
            string executable = this.CoreFoundationProperties.BundleExecutable ?? throw new InvalidDataException("The Info.plist names no CFBundleExecutable.");
            return this.OpenFile(executable) ?? throw new InvalidDataException($"The package holds no executable '{executable}'.");
        }

        private class PluginBundle : IPluginBundle
        {
            public PluginBundle(string name, CoreFoundationPropertyList properties)
            {
                this.Name = name;
                this.CoreFoundationProperties = properties;
            }

            public string Name { get; }

            public CoreFoundationPropertyList CoreFoundationProperties { get; }
        }
    }
}
