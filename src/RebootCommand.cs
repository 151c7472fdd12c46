/*
 * Adds a reboot command that takes a UDID, a license and a verbose flag. It checks usbmuxd
 * connectivity, resolves the device UDID and resolves a license, and fails with -1 if any check
 * fails. Otherwise it takes the DeviceRebooter from the host's services, reboots the device and
 * reports success on the console.
 */
using Microsoft.Extensions.DependencyInjection;
using Dalrilor.Utilities;
using System;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.CommandLine.IO;
using System.IO;
using System.IO.Abstractions;
using System.Threading;
using System.Threading.Tasks;

namespace XcuitRunner
{
    using System.CommandLine.Binding;
    using System.CommandLine.Parsing;
    using System.Security.Cryptography.X509Certificates;
    using static Dalrilor.Utilities.CommonOptions;

    class RebootCommand : DeviceCommand
    {
        public RebootCommand()
            : base("reboot", "Reboot an iOS device")
        {
            // Tokens that match no option are ignored instead of failing the parse.
            this.TreatUnmatchedTokensAsErrors = false;

            // Required options
            this.AddOption(CommonOptions.Udid());

            this.AddOption(CommonOptions.License());

            this.AddOption(CommonOptions.Verbose());

            // The delegate's parameters are bound in order: udid, license and verbose come from
            // the options, and the host, console and cancellation token come from the invocation.
            this.Handler = HandlerDescriptor.FromDelegate(
                new Func<string, FileInfo, bool, Microsoft.Extensions.Hosting.IHost, IConsole, CancellationToken, Task<int>>(
                async (string udid, FileInfo license, bool verbose, Microsoft.Extensions.Hosting.IHost host, IConsole console, CancellationToken cancellationToken) =>
                {
                    // The checks below are combined with |= instead of returning early, so all
                    // three run and each can report its own problem before the command fails.
                    bool hasError = false;

                    // Set on the base command first, because ResolveUdid takes no UDID argument.
                    Udid = udid;

                    hasError |= !VerifyUsbmuxdConnectivity(console, host);
                    hasError |= !await ResolveUdid(console, host, cancellationToken).ConfigureAwait(false);

                    // Check license
                    hasError |= !CommonOptions.ResolveLicense(console, host.Services.GetRequiredService<IFileSystem>(), Environment.GetEnvironmentVariables(), license, out FileInfo resolvedLicenseFile);

                    if (hasError)
                    {
                        // The command returns -1 after any failed check, and the device is not
                        // touched.
                        return -1;
                    }

                    var deviceRebooter = host.Services.GetRequiredService<DeviceRebooter>();
                    console.Out.WriteLine($"Rebooting device {Udid}");

                    // Uses Udid as it stands after ResolveUdid, which can differ from the option
                    // value passed in.
                    await deviceRebooter.Reboot(Udid, cancellationToken).ConfigureAwait(false);
                    console.Out.WriteLine($"Successfully rebooted device {Udid}");
                    return 0;
                })).GetCommandHandler();
        }
    }
}
