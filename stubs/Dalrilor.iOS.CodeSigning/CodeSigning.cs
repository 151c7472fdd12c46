// Stand-in for the Dalrilor code-signing library: chooses a certificate and provisioning profile of
// a developer profile for a package and a device, and signs packages (a plain stand-in for Apple code
// signing, see IpaSigner).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Dalrilor.Common.Licensing;
using Dalrilor.iOS.Apps;
using Claunia.PropertyList;
using Microsoft.Extensions.Logging;

namespace Dalrilor.iOS.CodeSigning
{
    public static class CodeSignEventSources
    {
        public static ILoggerFactory LoggerFactory { get; private set; }

        public static void Initialize(ILoggerFactory loggerFactory) => LoggerFactory = loggerFactory;
    }

    /// <summary>
    /// A candidate certificate or provisioning profile, with whether it was chosen and why.
    /// </summary>
    public class EvaluatedItem<T>
    {
        public EvaluatedItem(T item, string name, bool accepted, string reason)
        {
            this.Item = item;
            this.Name = name;
            this.Accepted = accepted;
            this.Reason = reason;
        }

        public T Item { get; }

        public string Name { get; }

        public bool Accepted { get; }

        public string Reason { get; }

        public override string ToString() => $"- {this.Name}: {(this.Accepted ? "accepted" : "rejected")}, {this.Reason}";
    }

    public class SigningContext
    {
        public bool GetTaskAllowRequired { get; set; }

        public IProvisioningProfile SelectedProvisioningProfile { get; set; }

        public CertificateSummary SelectedCertificate { get; set; }

        public List<EvaluatedItem<CertificateSummary>> Certificates { get; } = new List<EvaluatedItem<CertificateSummary>>();

        public List<EvaluatedItem<IProvisioningProfile>> ProvisioningProfiles { get; } = new List<EvaluatedItem<IProvisioningProfile>>();

        /// <summary>
        /// Throws <see cref="InvalidOperationException"/>, with the reasons of every candidate, when
        /// no provisioning profile or certificate was selected.
        /// </summary>
        public void EnsureCertificateAndProfileSelected(string applicationName, string udid)
        {
            if (this.SelectedProvisioningProfile == null || this.SelectedCertificate == null)
            {
                string reasons = string.Join("; ", this.ProvisioningProfiles.Select(p => $"{p.Name}: {p.Reason}").Concat(this.Certificates.Select(c => $"{c.Name}: {c.Reason}")));
                throw new InvalidOperationException($"The developer profile holds no provisioning profile and certificate to sign {applicationName} for the device {udid} ({(reasons.Length == 0 ? "it holds none" : reasons)}).");
            }
        }
    }

    /// <summary>
    /// Chooses, for a package and a device, a provisioning profile of the developer profile and a
    /// certificate of that profile for which the developer profile holds the identity.
    /// </summary>
    public class SigningSettingsGenerator
    {
        private readonly IIpaPackage package;
        private readonly IDeveloperProfilePackage developerProfile;
        private readonly string udid;
        private List<CertificateSummary> identities;

        /// <summary>
        /// For development signing, get-task-allow is required unless the context says otherwise.
        /// </summary>
        public SigningSettingsGenerator(IIpaPackage package, IDeveloperProfilePackage developerProfile, string udid, bool development)
        {
            this.package = package ?? throw new ArgumentNullException(nameof(package));
            this.developerProfile = developerProfile ?? throw new ArgumentNullException(nameof(developerProfile));
            this.udid = udid;
            this.Context.GetTaskAllowRequired = development;
        }

        public SigningContext Context { get; } = new SigningContext();

        /// <summary>
        /// Reads the identities of the developer profile (a wrong password throws here).
        /// </summary>
        public void DeterminePreferences()
        {
            this.identities = this.developerProfile.IdentitySummaries.Where(i => i.NotAfter > DateTime.Now).ToList();
        }

        /// <summary>
        /// Evaluates every provisioning profile (latest expiry first) and identity, and selects the
        /// first profile that fits with its first certificate that has an identity.
        /// </summary>
        public void Select()
        {
            if (this.identities == null)
            {
                this.DeterminePreferences();
            }

            string bundleId = this.package.AppId;
            foreach (IProvisioningProfile profile in this.developerProfile.AllProvisioningProfiles.OrderByDescending(p => p.ExpiriationDate))
            {
                string pattern = profile.Entitlements.ApplicationIdentifier ?? string.Empty;
                CertificateSummary certificate = profile.DeveloperCertificates.FirstOrDefault(c => this.identities.Any(i => i.Thumbprint == c.Thumbprint));
                string reason =
                    !profile.ApplicationIdentifierPrefix.Any(prefix => Regex.IsMatch($"{prefix}.{bundleId}", "^" + Regex.Escape(pattern).Replace("\\*", ".*") + "$")) ? $"its application identifier {pattern} does not match {bundleId}"
                    : profile.ExpiriationDate <= DateTime.Now ? $"it expired on {profile.ExpiriationDate}"
                    : !profile.ProvisionsAllDevices && !profile.ProvisionedDevices.Contains(this.udid, StringComparer.OrdinalIgnoreCase) ? $"it does not list the device {this.udid}"
                    : this.Context.GetTaskAllowRequired && profile.Entitlements.GetTaskAllow != true ? "it does not allow get-task-allow"
                    : certificate == null ? "the developer profile holds the identity of none of its certificates"
                    : this.Context.SelectedProvisioningProfile != null ? $"it fits, but {this.Context.SelectedProvisioningProfile.Name} was chosen first"
                    : null;
                if (reason == null)
                {
                    this.Context.SelectedProvisioningProfile = profile;
                    this.Context.SelectedCertificate = this.identities.First(i => i.Thumbprint == certificate.Thumbprint);
                }

                this.Context.ProvisioningProfiles.Add(new EvaluatedItem<IProvisioningProfile>(profile, $"{profile.Name} ({profile.Uuid})", reason == null, reason ?? $"it fits {bundleId} and the device {this.udid}"));
            }

            foreach (CertificateSummary identity in this.developerProfile.IdentitySummaries)
            {
                bool accepted = identity.Thumbprint == this.Context.SelectedCertificate?.Thumbprint;
                string reason = accepted ? $"it is listed by {this.Context.SelectedProvisioningProfile.Name}"
                    : identity.NotAfter <= DateTime.Now ? $"it expired on {identity.NotAfter}"
                    : this.Context.SelectedProvisioningProfile == null ? "no provisioning profile fits"
                    : $"{this.Context.SelectedProvisioningProfile.Name} does not list it";
                this.Context.Certificates.Add(new EvaluatedItem<CertificateSummary>(identity, $"{identity.CommonName} ({identity.Thumbprint})", accepted, reason));
            }
        }
    }

    public interface IIpaSigner
    {
        Task SignAsync(IIpaPackage package, CancellationToken cancellationToken);
    }

    /// <summary>
    /// A plain stand-in for Apple code signing, which would outgrow its callers: it embeds the chosen
    /// provisioning profile as embedded.mobileprovision, writes the entitlements the profile grants
    /// to _CodeSignature/Entitlements.plist, the SHA-256 hashes of the app's other files to
    /// _CodeSignature/CodeResources (an XML property list) and a detached CMS signature of that made
    /// with the chosen identity to _CodeSignature/CodeSignature.p7s. The executable is not changed.
    /// </summary>
    public class IpaSigner : IIpaSigner
    {
        private readonly CodeSignSettings settings;

        public IpaSigner(CodeSignSettings settings, LicenseInformation license)
        {
            this.settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        /// <summary>
        /// Signs a package opened for changes (IpaFactory.Open on a writable stream, without
        /// metadata parsing); the changes are written when the package is disposed.
        /// </summary>
        public Task SignAsync(IIpaPackage package, CancellationToken cancellationToken)
        {
            var ipa = package as IpaPackage ?? throw new ArgumentException("Only packages opened by IpaFactory can be signed.", nameof(package));
            var profile = this.settings.ProvisioningProfile as ProvisioningProfile ?? throw new InvalidOperationException("No provisioning profile was chosen.");
            if (this.settings.Certificate?.HasPrivateKey != true)
            {
                throw new InvalidOperationException("No identity (a certificate with its private key) was chosen.");
            }

            ipa.WriteFile("embedded.mobileprovision", profile.Data);

            var entitlements = new NSDictionary();
            foreach (KeyValuePair<string, NSObject> entitlement in ((Entitlements)profile.Entitlements).Dictionary)
            {
                entitlements[entitlement.Key] = entitlement.Value;
            }

            string prefix = profile.ApplicationIdentifierPrefix.FirstOrDefault();
            if (prefix != null)
            {
                entitlements["application-identifier"] = new NSString($"{prefix}.{package.AppId}");
            }

            ipa.WriteFile(IpaPackage.EntitlementsPath, Encoding.UTF8.GetBytes(entitlements.ToXmlPropertyList()));

            var hashes = new NSDictionary();
            foreach (string file in ipa.Files.Where(f => f != IpaPackage.CodeResourcesPath && f != IpaPackage.SignaturePath).OrderBy(f => f, StringComparer.Ordinal))
            {
                cancellationToken.ThrowIfCancellationRequested();
                hashes[file] = new NSData(SHA256.HashData(ipa.ReadFile(file)));
            }

            byte[] codeResources = Encoding.UTF8.GetBytes(new NSDictionary { ["files2"] = hashes }.ToXmlPropertyList());
            ipa.WriteFile(IpaPackage.CodeResourcesPath, codeResources);

            var cms = new SignedCms(new ContentInfo(codeResources), true);
            var signer = new CmsSigner(this.settings.Certificate) { IncludeOption = X509IncludeOption.EndCertOnly };
            if (this.settings.IntermediateCertificate != null)
            {
                signer.Certificates.Add(this.settings.IntermediateCertificate);
            }

            cms.ComputeSignature(signer);
            ipa.WriteFile(IpaPackage.SignaturePath, cms.Encode());
            return Task.CompletedTask;
        }
    }

    /// <summary>
    /// Builds WebDriverAgent from source; the runner uses the prebuilt package instead, so nothing is
    /// called on it.
    /// </summary>
    public interface IWebDriverAgentBuilder
    {
    }

    public class WebDriverAgentBuilder : IWebDriverAgentBuilder
    {
    }
}
