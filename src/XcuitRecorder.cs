/*
 * Records XCUITest interactions from one attached iOS device and prints each recorded value as a
 * line of JSON. Record first checks the license file and returns LicenseInvalid after printing its
 * errors. It then finds the device through the muxer. Next it mounts the developer disk and reads
 * the build version over lockdown, disposing both clients before it opens the testmanagerd
 * lockdown service. Ctrl+C cancels only the recording step.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Dalrilor.Common.Licensing;
using Dalrilor.Devices.iOS;
using Dalrilor.Devices.iOS.Managed;
using Dalrilor.Devices.iOS.XcuiTest;
using Dalrilor.iOS.Instruments.Managed;
using MobileImageMounter = Dalrilor.iOS.Instruments.Managed.MobileImageMounter;
using Dalrilor.Primitives;
using Dalrilor.Utilities;
using System;
using System.CommandLine;
using System.CommandLine.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace XcuitRunner
{
    class XcuitRecorder
    {
        public virtual async Task<ExitCode> Record(RecordOptions options, ILoggerFactory loggerFactory, IConsole console, CancellationToken cancellationToken)
        {
            var licenseInformation = new LicenseInformation(new string[] { options.LicensePath.FullName });
            licenseInformation.EnsureLicensed(ApplicationType.QUnknown, DeviceType.QiOS);

            if (!licenseInformation.IsValid)
            {
                foreach (var error in licenseInformation.LicenseErrors)
                {
                    console.Error.WriteLine(error);
                }

                return ExitCode.LicenseInvalid;
            }

            var logger = loggerFactory.CreateLogger<XcuitRecorder>();

            // Only Ctrl+C triggers this source, and its token is the one the recording waits on;
            // the caller's cancellationToken covers just the device setup calls.
            var cts = new CancellationTokenSource();

            Console.CancelKeyPress += (o, e) =>
            {
                cts.Cancel();
            };

            using (var muxer = new MuxerDeviceClient(loggerFactory.CreateLogger<MuxerDeviceClient>()))
            {
                var devices = await muxer.ListDevices(cancellationToken).ConfigureAwait(false);
                // Single throws when no device or more than one device is attached, so exactly one
                // must be connected.
                var device = devices.Single();

                string buildVersion;

                using (var lockdown = await LockdownClient.Connect(muxer, device, cancellationToken).ConfigureAwait(false))
                using (var imageMounter = await MobileImageMounter.ImageMounterClient.Create(muxer, device, cancellationToken).ConfigureAwait(false))
                {
                    // When DeveloperDiskDirectory is null, null is passed on as the path.
                    await imageMounter.EnsureDeveloperDiskMounted(lockdown, options.DeveloperDiskDirectory?.FullName, cancellationToken).ConfigureAwait(false);
                    buildVersion = await lockdown.GetBuildVersion(cancellationToken).ConfigureAwait(false);
                }

                // The build version read above is parsed into an AppleVersion for the recording
                // client.
                using (var stream = await muxer.Connect(device, "com.apple.testmanagerd.lockdown", cancellationToken).ConfigureAwait(false))
                using (var recordingClient = new XcuiTestRecordingClient(stream, AppleVersion.Parse(buildVersion), false))
                {
                    // The first callback prints a start notice. The second serializes each
                    // received value to one JSON line and returns true.
                    await recordingClient.Record(
                        Guid.NewGuid(),
                        "F264C601-C71C-40C3-81CA-F2EA38B32FAE-621-000000BA9430C244",
                        "/Applications/Xcode.app",
                        30,
                        0,
                        () => console.Out.WriteLine("Recording..."),
                        (value) =>
                        {
                            var message = JsonConvert.SerializeObject(value);
                            console.Out.WriteLine(message);
                            return true;
                        },
                        cts.Token)
                        .ConfigureAwait(false);
                }
            }

            // Success is returned only when Record completes without throwing; exceptions from any
            // device call propagate to the caller.
            return ExitCode.Success;
        }
    }
}
