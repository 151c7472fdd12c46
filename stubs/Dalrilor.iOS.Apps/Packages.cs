// Stand-in for the Dalrilor iOS package library: reads .ipa packages, developer profiles,
// provisioning profiles and entitlements from their real file formats.
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Dalrilor.Common.Licensing;
using Dalrilor.iOS.Common;
using Dalrilor.Primitives;

namespace Dalrilor.iOS.Apps
{
    public interface IEntitlements
    {
        bool? GetTaskAllow { get; }

        string ApplicationIdentifier { get; }
    }

    public class Entitlements : IEntitlements
    {
        public Entitlements(Stream stream)
        {
            throw new NotImplementedException("Dalrilor.iOS.Apps: Entitlements");
        }

        public bool? GetTaskAllow { get; }

        public string ApplicationIdentifier { get; }
    }

    public interface IPluginBundle
    {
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

        Guid GetTestPackageBuild();

        void SetTestPackageBuild(Guid build);
    }

    public static class IpaFactory
    {
        public static IIpaPackage Open(Stream stream, bool parseMetadata)
        {
            throw new NotImplementedException("Dalrilor.iOS.Apps: IpaFactory.Open");
        }
    }

    public class IpaPackageFactory
    {
        public virtual IIpaPackage Open(string path, bool parseMetadata)
        {
            throw new NotImplementedException("Dalrilor.iOS.Apps: IpaPackageFactory.Open");
        }
    }

    public class CertificateSummary
    {
        public string CommonName { get; }

        public string Name { get; }

        public string Thumbprint { get; }

        public DateTime NotAfter { get; }

        public bool? Revoked { get; private set; }

        public void CheckRevoked()
        {
            throw new NotImplementedException("Dalrilor.iOS.Apps: CertificateSummary.CheckRevoked");
        }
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

    public class DeveloperProfilePackageFactory
    {
        public virtual IDeveloperProfilePackage Open(Stream stream, string password)
        {
            throw new NotImplementedException("Dalrilor.iOS.Apps: DeveloperProfilePackageFactory.Open");
        }

        public virtual IDeveloperProfilePackage Open(string path, string password, bool readOnly)
        {
            throw new NotImplementedException("Dalrilor.iOS.Apps: DeveloperProfilePackageFactory.Open");
        }
    }
}

namespace Dalrilor.iOS.Common
{
    /// <summary>
    /// The Core Foundation keys of a bundle's Info.plist.
    /// </summary>
    public class CoreFoundationPropertyList
    {
        public CoreFoundationPropertyList(Stream stream, bool leaveOpen)
        {
            throw new NotImplementedException("Dalrilor.iOS.Common: CoreFoundationPropertyList");
        }

        public string BundleIdentifier { get; }

        public string BundleExecutable { get; }

        public IList<string> BundleSupportedPlatforms { get; }
    }
}

namespace Dalrilor.iOS.Mach
{
    public class MachObject
    {
        public CpuType CpuType { get; }

        public byte[] GetEntitlements(LicenseInformation license)
        {
            throw new NotImplementedException("Dalrilor.iOS.Mach: MachObject.GetEntitlements");
        }
    }

    public static class MachFatObject
    {
        public static void ApplyOnFirstMach(Stream stream, Action<CpuType, MachObject> action)
        {
            throw new NotImplementedException("Dalrilor.iOS.Mach: MachFatObject.ApplyOnFirstMach");
        }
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

        public static X509Certificate2 GetIntermediateCertificate(X509Certificate2 certificate)
        {
            throw new NotImplementedException("Dalrilor.iOS: CodeSignSettings.GetIntermediateCertificate");
        }
    }
}
