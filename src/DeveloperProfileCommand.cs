/*
 * Implements a command that opens a developer profile package with its password and prints its
 * signing identities and provisioning profiles. The handler reads both values straight from the
 * parse result, so the environment and file fallbacks in CommonOptions are not used here.
 * OnExecute reports every missing value before giving up and runs VerifyDeveloperProfile only when
 * both values are present. It returns -1 on any failure and 0 once the listing is written.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Dalrilor.iOS.Apps;
using Dalrilor.Utilities;
using System;
using System.CommandLine;
using System.CommandLine.Binding;
using System.CommandLine.Invocation;
using System.CommandLine.IO;
using System.IO;

namespace XcuitRunner
{
    class DeveloperProfileCommand : DeviceCommand
    {
        public DeveloperProfileCommand()
            : base("developerProfile", "Dumps the content of a developer profile.")
        {
            AddOption(CommonOptions.DeveloperProfile());
            AddOption(CommonOptions.DeveloperProfilePassword());

            // Options are looked up by their long aliases, which must match the names given in
            // CommonOptions; the casts rely on the FileInfo and string types those options
            // declare.
            Handler = CommandHandler.Create<System.CommandLine.Parsing.ParseResult, IConsole, IHost>((result, console, host) => OnExecute((FileInfo)result.ValueForOption("--developerProfile"), (string)result.ValueForOption("--developerProfilePassword"), console, host));
        }

        public int OnExecute(FileInfo developerProfile, string developerProfilePassword, IConsole console, IHost host)
        {
            if (console == null)
            {
                throw new ArgumentNullException(nameof(console));
            }

            if (host == null)
            {
                throw new ArgumentNullException(nameof(host));
            }

            // Errors are collected rather than returned at once, so a user missing both values
            // sees both messages in one run.
            bool error = false;

            if (developerProfile == null)
            {
                console.Error.WriteLine("You must specify the path to the developer profile. Use -d|--developerProfile <path> to specify the path to the developer profile.");
                error = true;
            }

            if (developerProfilePassword == null)
            {
                console.Error.WriteLine("You must specify a password for the developer profile. Use -p|--developerProfilePassword <password> to specify the developer profile password.");
                error = true;
            }

            if (!error)
            {
                if (!VerifyDeveloperProfile(console, host, developerProfile, developerProfilePassword))
                {
                    error = true;
                }
            }

            if (error)
            {
                return -1;
            }

            console.Out.WriteLine();

            // GetRequiredService throws if the host has no DeveloperProfilePackageFactory
            // registered.
            DeveloperProfilePackageFactory factory = host.Services.GetRequiredService<DeveloperProfilePackageFactory>();

            // Nested using blocks dispose in reverse order, so the package is disposed before the
            // stream it was opened from.
            using (Stream fileStream = developerProfile.OpenRead())
            using (IDeveloperProfilePackage package = factory.Open(fileStream, developerProfilePassword))
            {
                console.Out.WriteLine("Identities:");
                foreach (CertificateSummary summary in package.IdentitySummaries)
                {
                    console.Out.WriteLine("    - " + summary.CommonName);
                    console.Out.WriteLine("        " + summary.Thumbprint);
                    console.Out.WriteLine($"        Valid until {summary.NotAfter}");

                    // CheckRevoked runs before Revoked is read; the Revoked line is printed only
                    // when the value equals true.
                    summary.CheckRevoked();

                    if (summary.Revoked == true)
                    {
                        console.Out.WriteLine("        Revoked");
                    }

                    console.Out.WriteLine();
                }

                console.Out.WriteLine("Provisioning Profiles:");

                foreach (IProvisioningProfile profile in package.AllProvisioningProfiles)
                {
                    console.Out.WriteLine($"    - {profile.Name} ({profile.Uuid})");
                    console.Out.WriteLine($"        Valid until {profile.ExpiriationDate}");
                    console.Out.WriteLine($"        get-task-allow: {profile.Entitlements.GetTaskAllow}");
                    console.Out.WriteLine($"        Prefixes:");

                    foreach (string prefix in profile.ApplicationIdentifierPrefix)
                    {
                        console.Out.WriteLine($"          " + prefix);
                    }

                    console.Out.WriteLine($"        Devices:");

                    // A profile that provisions all devices prints a single asterisk in place of
                    // the device list.
                    if (profile.ProvisionsAllDevices)
                    {
                        console.Out.WriteLine($"          *");
                    }
                    else
                    {
                        foreach (string device in profile.ProvisionedDevices)
                        {
                            console.Out.WriteLine($"          " + device);
                        }
                    }

                    console.Out.WriteLine($"        Certificates:");

                    foreach (CertificateSummary certificate in profile.DeveloperCertificates)
                    {
                        // Each developer certificate is checked for revocation before its Revoked
                        // value is printed.
                        certificate.CheckRevoked();
                        console.Out.WriteLine($"          {certificate.Name} (Expires {certificate.NotAfter}, Revoked: {certificate.Revoked}, Thumbprint: {certificate.Thumbprint}");
                    }

                    console.Out.WriteLine();
                }
            }

            return 0;
        }
    }
}
