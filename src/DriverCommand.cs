/*
 * Builds the "driver" command with three subcommands, status, install and remove. Each subcommand
 * takes a UDID option and a verbose option, and they differ only in which installer method they
 * call. The shared handler first looks up the driver installer in the host's services and reports
 * "not supported" when none is registered. It then checks the usbmuxd connection and resolves the
 * UDID, and only then runs the chosen installer action. The exit code the action returns becomes
 * the process exit code.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Dalrilor.Utilities;
using System;
using System.CommandLine;
using System.CommandLine.Binding;
using System.CommandLine.IO;
using System.Threading;
using System.Threading.Tasks;

namespace XcuitRunner
{
    /// <summary>
    /// The driver command: status, install and remove of the screen-mirroring driver of a device.
    /// </summary>
    internal class DriverCommand : DeviceCommand
    {
        /// <summary>
        /// Each lambda picks one installer method, and the subcommand supplies the installer, UDID
        /// and token at run time.
        /// </summary>
        public DriverCommand()
            : base("driver", "Manages the screen-mirroring driver of an iOS device.")
        {
            this.AddCommand(new DriverSubcommand("status", "Shows whether the driver is configured for an iOS device.", (installer, udid, cancellationToken) => installer.Status(udid, cancellationToken)));
            this.AddCommand(new DriverSubcommand("install", "Installs the driver for an iOS device.", (installer, udid, cancellationToken) => installer.Install(udid, cancellationToken)));
            this.AddCommand(new DriverSubcommand("remove", "Removes the driver from an iOS device.", (installer, udid, cancellationToken) => installer.Remove(udid, cancellationToken)));
        }

        /// <summary>
        /// Checks that the driver installer exists on this platform, then usbmuxd and the UDID, and
        /// runs the action on the resolved device.
        /// </summary>
        private class DriverSubcommand : DeviceCommand
        {
            public DriverSubcommand(string name, string description, Func<ValeriaDriverInstaller, string, CancellationToken, Task<ExitCode>> action)
                : base(name, description)
            {
                this.AddOption(CommonOptions.Udid());
                this.AddOption(CommonOptions.Verbose());

                // The delegate's udid and verbose parameters bind to the two options added above.
                // The host, console and cancellation token are supplied by the command-line
                // binding.
                this.Handler = HandlerDescriptor.FromDelegate(
                    new Func<string, bool, IHost, IConsole, CancellationToken, Task<int>>(
                    async (string udid, bool verbose, IHost host, IConsole console, CancellationToken cancellationToken) =>
                    {
                        this.GetLogger(host);
                        // GetService returns null when no installer is registered in the host's
                        // container; that case is reported as not supported.
                        var installer = host.Services.GetService<ValeriaDriverInstaller>();
                        if (installer == null)
                        {
                            console.Error.WriteLine($"The driver {name} command is not supported on this platform.");
                            return (int)ExitCode.NotSupported;
                        }

                        // The option value is stored first because the resolution below reads and
                        // may settle this.Udid.
                        this.Udid = udid;
                        bool hasError = !this.VerifyUsbmuxdConnectivity(console, host);
                        // The || short-circuits, so the UDID is not resolved when usbmuxd is
                        // unreachable. Either failure gives DeviceNotFound.
                        hasError = hasError || !await this.ResolveUdid(console, host, cancellationToken).ConfigureAwait(false);
                        if (hasError)
                        {
                            return (int)ExitCode.DeviceNotFound;
                        }

                        // The action gets this.Udid as it stands after resolution, not the raw
                        // option value.
                        return (int)await action(installer, this.Udid, cancellationToken).ConfigureAwait(false);
                    })).GetCommandHandler();
            }
        }
    }
}
