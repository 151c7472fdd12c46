using Dalrilor.iOS.ScreenMirror;
using Dalrilor.Utilities;
using System;
using System.CommandLine;
using System.CommandLine.IO;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace XcuitRunner
{
    /// <summary>
    /// Manages the process of installing the valeria driver.
    /// </summary>
    internal class ValeriaDriverInstaller
    {
        private readonly IValeriaActivator activator;

        private readonly IConsole console;

        /// <summary>
        /// Initializes a new instance of the <see cref="ValeriaDriverInstaller"/> class.
        /// </summary>
        /// <param name="console">Provides access to the standard console.</param>
        /// <param name="activator">Provides methods to manage the valeria driver.</param>
        public ValeriaDriverInstaller(IConsole console, IValeriaActivator activator)
        {
            this.activator = activator ?? throw new ArgumentNullException(nameof(activator));
            this.console = console ?? throw new ArgumentNullException(nameof(console));
        }

        /// <summary>
        /// Gets the installation status of the driver for a device.
        /// </summary>
        /// <param name="udid">The device on which to operate.</param>
        /// <param name="cancellationToken">A cancellation token which can be used to cancel the asynchronous operation.</param>
        /// <returns>
        /// An <see cref="ExitCode"/> which describes whether the device driver is installed.
        /// </returns>
        public virtual async Task<ExitCode> Status(string udid, CancellationToken cancellationToken)
        {
            // Only reads the driver state. No administrator check is made here, so the status can
            // be queried without elevated rights.
            if (await this.activator.IsDriverConfigured(udid, cancellationToken).ConfigureAwait(false))
            {
                // A configured driver maps to Success and any other result to InvalidOperation, so
                // callers can test the exit code alone.
                this.console.Out.WriteLine($"The driver for device {udid} is configured correctly");
                return ExitCode.Success;
            }
            else
            {
                this.console.Error.WriteLine($"The driver for device {udid} is not configured correctly.");
                this.console.Out.WriteLine($"Run xcuitrunner driver install to install the driver.");
                return ExitCode.InvalidOperation;
            }
        }

        /// <summary>
        /// Installs the driver for a device.
        /// </summary>
        /// <param name="udid">The device on which to operate.</param>
        /// <param name="cancellationToken">A cancellation token which can be used to cancel the asynchronous operation.</param>
        /// <returns>
        /// An <see cref="ExitCode"/> which describes the result of the operation.
        /// </returns>
        public virtual async Task<ExitCode> Install(string udid, CancellationToken cancellationToken)
        {
            // The configuration check comes before the administrator check. An already configured
            // device therefore reports InvalidOperation even when the program runs without
            // elevated rights.
            bool isConfigured = await this.activator.IsDriverConfigured(udid, cancellationToken).ConfigureAwait(false);

            if (isConfigured)
            {
                this.console.Out.WriteLine($"The driver for device {udid} is already configured correctly");
                // Installing over a configured driver is not a success: nothing is installed and
                // InvalidOperation is returned.
                return ExitCode.InvalidOperation;
            }

            // Role membership comes from the current Windows identity, so this path depends on
            // Windows security APIs.
            WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());

            if (!principal.IsInRole(WindowsBuiltInRole.Administrator))
            {
                this.console.Error.WriteLine("You must run this program as an Administrator to install a device driver.");
                return ExitCode.InsufficientPermissions;
            }

            // Exceptions from InstallDriver propagate to the caller; no ExitCode is produced for
            // them.
            await this.activator.InstallDriver(udid, cancellationToken).ConfigureAwait(false);
            this.console.Out.WriteLine($"The driver for device {udid} has been installed correctly");
            return ExitCode.Success;
        }

        /// <summary>
        /// Removes the driver from a device.
        /// </summary>
        /// <param name="udid">The device on which to operate.</param>
        /// <param name="cancellationToken">A cancellation token which can be used to cancel the asynchronous operation.</param>
        /// <returns>
        /// An <see cref="ExitCode"/> which describes the result of the operation.
        /// </returns>
        public virtual async Task<ExitCode> Remove(string udid, CancellationToken cancellationToken)
        {
            // Mirrors Install. A device without a configured driver fails with InvalidOperation
            // before any permission check is made.
            bool isConfigured = await this.activator.IsDriverConfigured(udid, cancellationToken).ConfigureAwait(false);

            if (!isConfigured)
            {
                this.console.Out.WriteLine($"The driver for device {udid} is not installed and cannot be removed.");
                return ExitCode.InvalidOperation;
            }

            WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());

            if (!principal.IsInRole(WindowsBuiltInRole.Administrator))
            {
                this.console.Error.WriteLine("You must run this program as an Administrator to install a device driver.");
                return ExitCode.InsufficientPermissions;
            }

            // Reached only when the driver is configured and the process holds the Administrator
            // role.
            await this.activator.RemoveDriver(udid, cancellationToken).ConfigureAwait(false);
            this.console.Out.WriteLine($"The driver for device {udid} has been removed correctly.");
            return ExitCode.Success;
        }
    }
}
