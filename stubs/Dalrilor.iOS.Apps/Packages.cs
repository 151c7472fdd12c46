// Stand-in for the Dalrilor iOS package library: reads .ipa packages, developer profiles,
// provisioning profiles and entitlements from their real file formats.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Dalrilor.Common.Licensing;
using Dalrilor.iOS.Common;
using Dalrilor.Primitives;
using Claunia.PropertyList;

namespace Dalrilor.iOS.Apps
{
    public interface IEntitlements
    {
        bool? GetTaskAllow { get; }

        string ApplicationIdentifier { get; }
    }

    /// <summary>
    /// An entitlements property list; an empty stream means no entitlements.
    /// </summary>
    public class Entitlements : IEntitlements
    {
        public Entitlements(Stream stream)
            : this(CoreFoundationPropertyList.ReadDictionary(stream))
        {
        }

        internal Entitlements(NSDictionary dictionary)
        {
            this.Dictionary = dictionary ?? new NSDictionary();
        }

        /// <summary>
        /// Gets every entitlement, as read.
        /// </summary>
        public NSDictionary Dictionary { get; }

        public bool? GetTaskAllow => (this.Dictionary.ObjectForKey("get-task-allow") as NSNumber)?.ToBool();

        public string ApplicationIdentifier => (this.Dictionary.ObjectForKey("application-identifier") as NSString)?.Content;
    }

    public interface IPluginBundle
    {
        /// <summary>
        /// Gets the name of the bundle's folder in PlugIns, e.g. Runner.xctest.
        /// </summary>
        string Name { get; }

        CoreFoundationPropertyList CoreFoundationProperties { get; }
    }

    public interface IIpaPackage : IDisposable
    {
        string AppId { get; }

        CoreFoundationPropertyList CoreFoundationProperties { get; }

        CpuType CpuType { get; }

        IProvisioningProfile EmbeddedProvisioningProfile { get; }

        IEnumerable<IPluginBundle> GetPluginBundles();

        byte[] GetEntitlements(LicenseInformation license);

        /// <summary>
        /// Gets the thumbprint of the certificate that signed the app (see IpaSigner), or null when
        /// it carries no such signature.
        /// </summary>
        string SignerThumbprint { get; }

        Guid GetTestPackageBuild();

        void SetTestPackageBuild(Guid build);

        /// <summary>
        /// Opens a file of the app by its path inside the .app folder, or returns null when absent.
        /// </summary>
        Stream OpenFile(string path);
    }

    public static class IpaFactory
    {
        /// <summary>
        /// Opens an .ipa from a stream that stays open; without parseMetadata, a writable stream is
        /// opened for changes, which are written when the package is disposed.
        /// </summary>
        public static IIpaPackage Open(Stream stream, bool parseMetadata) => new IpaPackage(stream, !parseMetadata && stream.CanWrite, true);
    }

    public class IpaPackageFactory
    {
        public virtual IIpaPackage Open(string path, bool parseMetadata) => new IpaPackage(File.OpenRead(path), false, false);
    }

    public interface IProvisioningProfile
    {
        string Name { get; }

        Guid Uuid { get; }

        string AppIdName { get; }

        DateTime ExpiriationDate { get; }

        IEntitlements Entitlements { get; }

        IEnumerable<string> ApplicationIdentifierPrefix { get; }

        bool ProvisionsAllDevices { get; }

        IEnumerable<string> ProvisionedDevices { get; }

        IEnumerable<CertificateSummary> DeveloperCertificates { get; }
    }

    public interface IDeveloperProfilePackage : IDisposable
    {
        IEnumerable<CertificateSummary> IdentitySummaries { get; }

        IEnumerable<IProvisioningProfile> AllProvisioningProfiles { get; }

        IProvisioningProfile GetProvisioningProfile(Guid uuid);

        X509Certificate2 GetIdentityByThumbprint(string thumbprint);
    }
}

namespace Dalrilor.iOS
{
    public class CodeSignSettings
    {
        /// <summary>
        /// This stand-in ships no Apple root certificate.
        /// </summary>
        public static X509Certificate2 DefaultRootCertificate => null;

        public X509Certificate2 Certificate { get; set; }

        public Dalrilor.iOS.Apps.IProvisioningProfile ProvisioningProfile { get; set; }

        public X509Certificate2 RootCertificate { get; set; }

        public X509Certificate2 IntermediateCertificate { get; set; }

        /// <summary>
        /// Returns the issuer of the certificate when its chain finds one, else null.
        /// </summary>
        public static X509Certificate2 GetIntermediateCertificate(X509Certificate2 certificate)
        {
            using (var chain = new X509Chain())
            {
                chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                chain.ChainPolicy.DisableCertificateDownloads = true;
                chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
                chain.Build(certificate);
                return chain.ChainElements.Count > 1 ? chain.ChainElements[1].Certificate : null;
            }
        }
    }
}
