using Dalrilor.Devices.iOS.Instruments;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace XcuitRunner
{
    internal partial class WebDriverAgentInstaller
    {
        /// <summary>
        /// Sends every running user app to the background, including the test runner: this is called
        /// after the test runner was launched, when it no longer dies in the background.
        /// </summary>
        public virtual async Task SendAppsToBackground(string udid, CancellationToken cancellationToken)
        {
            using (InstrumentsClient instruments = await this.DeviceProvider.ManagedContext.ConnectToInstruments(udid, cancellationToken).ConfigureAwait(false))
            {
                await instruments.Connect(cancellationToken).ConfigureAwait(false);
                var userApps = (await instruments.GetInstalledApplications(cancellationToken).ConfigureAwait(false)).Select(a => a.CFBundleIdentifier).ToHashSet();

                foreach (ProcessInfo process in await instruments.GetRunningProcesses(cancellationToken).ConfigureAwait(false))
                {
                    if (userApps.Contains(process.BundleIdentifier))
                    {
                        this.logger.LogInformation("Sending {bundleIdentifier} to the background on device {udid}", process.BundleIdentifier, udid);
                        await instruments.SendToBackground(process.Pid, cancellationToken).ConfigureAwait(false);
                    }
                }

                await instruments.Disconnect(cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
