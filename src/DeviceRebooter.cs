/*
 * Restarts an iOS device through a diagnostics-relay connection that the managed context opens.
 * The connection is disposed once the restart request has been awaited.
 */
using Dalrilor.Devices.iOS.Managed;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace XcuitRunner
{
    /// <summary>
    /// Reboots a device through its diagnostics relay.
    /// </summary>
    internal class DeviceRebooter
    {
        private readonly IManagedContext managedContext;

        public DeviceRebooter(IManagedContext managedContext)
        {
            this.managedContext = managedContext ?? throw new ArgumentNullException(nameof(managedContext));
        }

        /// <summary>
        /// Virtual, so the reboot step can be overridden.
        /// </summary>
        public virtual async Task Reboot(string udid, CancellationToken cancellationToken)
        {
            using (DiagnosticsRelayClient relay = await this.managedContext.ConnectToDiagnosticsRelay(udid, cancellationToken).ConfigureAwait(false))
            {
                await relay.Restart(cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
