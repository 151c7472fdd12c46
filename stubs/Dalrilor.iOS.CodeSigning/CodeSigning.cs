// Stand-in for the Dalrilor code-signing library: chooses a certificate and provisioning profile of
// a developer profile for a package and a device, and signs packages (a plain stand-in for Apple code
// signing, see IpaSigner).
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Dalrilor.Common.Licensing;
using Dalrilor.iOS.Apps;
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

        public void EnsureCertificateAndProfileSelected(string applicationName, string udid)
        {
            throw new NotImplementedException("Dalrilor.iOS.CodeSigning: SigningContext.EnsureCertificateAndProfileSelected");
        }
    }

    public class SigningSettingsGenerator
    {
        public SigningSettingsGenerator(IIpaPackage package, IDeveloperProfilePackage developerProfile, string udid, bool development)
        {
            throw new NotImplementedException("Dalrilor.iOS.CodeSigning: SigningSettingsGenerator");
        }

        public SigningContext Context { get; } = new SigningContext();

        public void DeterminePreferences()
        {
            throw new NotImplementedException("Dalrilor.iOS.CodeSigning: SigningSettingsGenerator.DeterminePreferences");
        }

        public void Select()
        {
            throw new NotImplementedException("Dalrilor.iOS.CodeSigning: SigningSettingsGenerator.Select");
        }
    }

    public interface IIpaSigner
    {
        Task SignAsync(IIpaPackage package, CancellationToken cancellationToken);
    }

    public class IpaSigner : IIpaSigner
    {
        public IpaSigner(CodeSignSettings settings, LicenseInformation license)
        {
            throw new NotImplementedException("Dalrilor.iOS.CodeSigning: IpaSigner");
        }

        public Task SignAsync(IIpaPackage package, CancellationToken cancellationToken)
        {
            throw new NotImplementedException("Dalrilor.iOS.CodeSigning: IpaSigner.SignAsync");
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
