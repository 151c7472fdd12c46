// Stand-in for the Dalrilor iOS package library: developer profiles (a zip of PKCS#12 identities and
// provisioning profiles), provisioning profiles (CMS signed property lists) and certificate summaries.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using Claunia.PropertyList;
using Dalrilor.iOS.Common;

namespace Dalrilor.iOS.Apps
{
    public class CertificateSummary
    {
        private static readonly ConcurrentDictionary<string, bool?> RevocationStates = new ConcurrentDictionary<string, bool?>();

        private readonly X509Certificate2 certificate;

        public CertificateSummary(X509Certificate2 certificate)
        {
            this.certificate = certificate ?? throw new ArgumentNullException(nameof(certificate));
        }

        public string CommonName => this.certificate.GetNameInfo(X509NameType.SimpleName, false);

        public string Name => this.certificate.Subject;

        public string Thumbprint => this.certificate.Thumbprint;

        public DateTime NotAfter => this.certificate.NotAfter;

        /// <summary>
        /// Gets whether the certificate is revoked, once <see cref="CheckRevoked"/> ran: null when
        /// its chain could not tell.
        /// </summary>
        public bool? Revoked { get; private set; }

        /// <summary>
        /// Asks the certificate's chain (online, with a short timeout) for its revocation state; the
        /// answer is kept per thumbprint for the life of the process.
        /// </summary>
        public void CheckRevoked()
        {
            this.Revoked = RevocationStates.GetOrAdd(this.Thumbprint, _ =>
            {
                using (var chain = new X509Chain())
                {
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
                    chain.ChainPolicy.RevocationFlag = X509RevocationFlag.EndCertificateOnly;
                    chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(1);
                    chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
                    chain.Build(this.certificate);
                    X509ChainStatusFlags flags = chain.ChainStatus.Aggregate(X509ChainStatusFlags.NoError, (all, s) => all | s.Status);
                    if (flags.HasFlag(X509ChainStatusFlags.Revoked))
                    {
                        return true;
                    }

                    // Without the issuer, or without an answer from its revocation service, the
                    // chain cannot tell.
                    return (flags & (X509ChainStatusFlags.RevocationStatusUnknown | X509ChainStatusFlags.OfflineRevocation | X509ChainStatusFlags.PartialChain)) != 0 ? null : false;
                }
            });
        }
    }

    /// <summary>
    /// A provisioning profile: CMS signed data whose content is an XML property list.
    /// </summary>
    public class ProvisioningProfile : IProvisioningProfile
    {
        private readonly NSDictionary plist;

        public ProvisioningProfile(byte[] data)
        {
            this.Data = data ?? throw new ArgumentNullException(nameof(data));
            var cms = new SignedCms();
            cms.Decode(data);
            cms.CheckSignature(true);
            this.plist = PropertyListParser.Parse(cms.ContentInfo.Content) as NSDictionary ?? throw new InvalidDataException("The provisioning profile is not a dictionary.");
        }

        /// <summary>
        /// Gets the signed profile as read, e.g. to embed it into a package.
        /// </summary>
        public byte[] Data { get; }

        public string Name => this.GetString("Name");

        public Guid Uuid => Guid.Parse(this.GetString("UUID"));

        public string AppIdName => this.GetString("AppIDName");

        /// <summary>
        /// Gets the expiry in local time, like a certificate's NotAfter.
        /// </summary>
        public DateTime ExpiriationDate => ((NSDate)this.plist["ExpirationDate"]).Date.ToLocalTime();

        public IEntitlements Entitlements => new Entitlements(this.plist.ObjectForKey("Entitlements") as NSDictionary);

        public IEnumerable<string> ApplicationIdentifierPrefix => this.GetArray<NSString>("ApplicationIdentifierPrefix").Select(s => s.Content);

        public bool ProvisionsAllDevices => (this.plist.ObjectForKey("ProvisionsAllDevices") as NSNumber)?.ToBool() == true;

        public IEnumerable<string> ProvisionedDevices => this.GetArray<NSString>("ProvisionedDevices").Select(s => s.Content);

        public IEnumerable<CertificateSummary> DeveloperCertificates => this.GetArray<NSData>("DeveloperCertificates").Select(d => new CertificateSummary(X509CertificateLoader.LoadCertificate(d.Bytes)));

        private string GetString(string key) => (this.plist.ObjectForKey(key) as NSString)?.Content;

        private IEnumerable<T> GetArray<T>(string key) => (this.plist.ObjectForKey(key) as NSArray)?.OfType<T>() ?? Enumerable.Empty<T>();
    }

    /// <summary>
    /// A developer profile: a zip whose *.p12 entries are identities protected by the profile's
    /// password and whose *.mobileprovision entries are provisioning profiles.
    /// </summary>
    internal class DeveloperProfilePackage : IDeveloperProfilePackage
    {
        private readonly ZipArchive archive;
        private readonly string password;
        private List<X509Certificate2> identities;
        private List<IProvisioningProfile> profiles;

        public DeveloperProfilePackage(Stream stream, string password, bool leaveOpen)
        {
            this.archive = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen);
            this.password = password;
        }

        /// <summary>
        /// Gets the identities; the first enumeration reads them, and a wrong password throws
        /// CryptographicException there.
        /// </summary>
        public IEnumerable<CertificateSummary> IdentitySummaries
        {
            get
            {
                foreach (X509Certificate2 identity in this.GetIdentities())
                {
                    yield return new CertificateSummary(identity);
                }
            }
        }

        public IEnumerable<IProvisioningProfile> AllProvisioningProfiles => this.profiles ??= this.ReadEntries(".mobileprovision").Select(d => (IProvisioningProfile)new ProvisioningProfile(d)).ToList();

        public IProvisioningProfile GetProvisioningProfile(Guid uuid) => this.AllProvisioningProfiles.FirstOrDefault(p => p.Uuid == uuid);

        public X509Certificate2 GetIdentityByThumbprint(string thumbprint) => this.GetIdentities().FirstOrDefault(c => string.Equals(c.Thumbprint, thumbprint, StringComparison.OrdinalIgnoreCase));

        public void Dispose() => this.archive.Dispose();

        private List<X509Certificate2> GetIdentities() => this.identities ??= this.ReadEntries(".p12").Select(d => X509CertificateLoader.LoadPkcs12(d, this.password)).ToList();

        private IEnumerable<byte[]> ReadEntries(string extension)
        {
            foreach (ZipArchiveEntry entry in this.archive.Entries.Where(e => e.FullName.EndsWith(extension, StringComparison.OrdinalIgnoreCase)))
            {
                using (Stream stream = entry.Open())
                {
                    var buffer = new MemoryStream();
                    stream.CopyTo(buffer);
                    yield return buffer.ToArray();
                }
            }
        }
    }

    public class DeveloperProfilePackageFactory
    {
        /// <summary>
        /// Opens a developer profile from a stream that stays open until the package is disposed.
        /// </summary>
        public virtual IDeveloperProfilePackage Open(Stream stream, string password) => new DeveloperProfilePackage(stream, password, true);

        /// <summary>
        /// Opens a developer profile file. It is read into memory, so no file handle stays open;
        /// it is never written, whatever <paramref name="readOnly"/> says.
        /// </summary>
        public virtual IDeveloperProfilePackage Open(string path, string password, bool readOnly) => new DeveloperProfilePackage(new MemoryStream(File.ReadAllBytes(path), false), password, false);
    }
}
