/*
 * Provides a base command for working with a connected iOS device: it holds the target device's
 * UDID and offers checks that a subcommand can run before doing device work. Each check writes its
 * failure reason to the console's error stream and returns false; it throws only for null
 * arguments. The checks resolve their services from the host's service provider: IManagedContext
 * for usbmuxd clients and DeveloperProfilePackageFactory for profile packages. ResolveUdid is the
 * only method that writes Udid. GetLogger hands the host's logger factory to the IO, Instruments
 * and code-signing event sources.
 */
namespace XcuitRunner
{
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Hosting;
    using Microsoft.Extensions.Logging;
    using Microsoft.Extensions.Logging.Abstractions;
    using Dalrilor.Common.IO;
    using Dalrilor.Common.Zip;
    using Dalrilor.iOS.Apps;
    using Dalrilor.iOS.CodeSigning;
    using Dalrilor.iOS.Instruments;
    using System;
    using System.CommandLine;
    using System.CommandLine.IO;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Threading;
    using System.Threading.Tasks;
    using Dalrilor.Devices.iOS.Managed;

    internal class DeviceCommand : Command
    {
        /// <summary>
        /// Uses the class name itself as the command name, with no description.
        /// </summary>
        public DeviceCommand() : this(nameof(DeviceCommand), null)
        {
        }

        public DeviceCommand(string name, string description = null) : base(name, description)
        {
        }

        /// <summary>
        /// Null or empty means no device has been chosen yet, which makes ResolveUdid look one up.
        /// </summary>
        public string? Udid { get; set; }

        /// <summary>
        /// Connectivity is tested by creating a muxer client and disposing it at once. Only
        /// MuxerException becomes a false result; any other exception propagates to the caller.
        /// </summary>
        public bool VerifyUsbmuxdConnectivity(IConsole console, IHost host)
        {
            if (console == null)
            {
                throw new ArgumentNullException(nameof(console));
            }

            if (host == null)
            {
                throw new ArgumentNullException(nameof(host));
            }

            try
            {
                // The using body is empty on purpose: succeeding in creating the client is the
                // whole test.
                using (var client = host.Services.GetRequiredService<IManagedContext>().CreateMuxerDeviceClient())
                {

                }
            }
            catch (MuxerException)
            {
                console.Error.WriteLine("Could not connect to the Apple Mobile Device Service (usbmuxd on macOS and Linux)");
                console.Error.WriteLine();
                console.Error.WriteLine("Please make sure the Apple Mobile Device Service or usbmuxd is running, and try again.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns true at once if Udid is already set, without contacting usbmuxd. Otherwise it
        /// picks the device only when exactly one is connected.
        /// </summary>
        public async Task<bool> ResolveUdid(IConsole console, IHost host, CancellationToken cancellationToken)
        {
            if (console == null)
            {
                throw new ArgumentNullException(nameof(console));
            }

            if (host == null)
            {
                throw new ArgumentNullException(nameof(host));
            }

            if (string.IsNullOrEmpty(this.Udid))
            {
                IManagedContext context = host.Services.GetRequiredService<IManagedContext>();

                using (var client = context.CreateMuxerDeviceClient())
                {
                    var devices = await client.ListDevices(cancellationToken).ConfigureAwait(false);
                    // Duplicate listings count as one device, so entries "A" and "A" select "A"
                    // automatically instead of being reported as ambiguous.
                    var distinctDevices = devices.Select(d => d.Udid).Distinct().ToArray();

                    if (distinctDevices.Length == 0)
                    {
                        console.Error.WriteLine("No iOS devices are connected to your computer.");
                        console.Error.WriteLine("Connect an iOS device and try again.");
                        // Udid is cleared on every failing path, so callers never see a stale
                        // value after a false result.
                        this.Udid = null;
                        return false;
                    }
                    else if (distinctDevices.Length == 1)
                    {
                        this.Udid = distinctDevices[0];
                    }
                    else
                    {
                        console.Error.WriteLine("You must specify a UDID. Use -u|--udid <udid> to specify the UDID of the iOS device on which you want to run the test.");
                        console.Error.WriteLine("The following devices are currently connected to your computer:");

                        foreach (var udid in distinctDevices)
                        {
                            console.Error.WriteLine("- " + udid);
                        }

                        this.Udid = null;
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Checks three things in turn: the file exists, it is a zip archive, and the password
        /// opens it. The first failure stops the checks.
        /// </summary>
        public bool VerifyDeveloperProfile(IConsole console, IHost host, FileInfo developerProfilePath, string developerProfilePassword)
        {
            if (console == null)
            {
                throw new ArgumentNullException(nameof(console));
            }

            if (host == null)
            {
                throw new ArgumentNullException(nameof(host));
            }

            if (developerProfilePath == null)
            {
                throw new ArgumentNullException(nameof(developerProfilePath));
            }

            if (!developerProfilePath.Exists)
            {
                console.Error.WriteLine($"The developer profile '{developerProfilePath}' does not exist.");
                return false;
            }

            using (Stream stream = developerProfilePath.OpenRead())
            {
                // The zip check runs on the same open stream that is later passed to the package
                // factory.
                if (!ZipArchiveFactory.IsValid(stream))
                {
                    console.Error.WriteLine($"The developer profile '{developerProfilePath}' is not a valid developer profile.");
                    return false;
                }

                using (var developerProfile = host.Services.GetRequiredService<DeveloperProfilePackageFactory>().Open(stream, developerProfilePassword))
                {
                    try
                    {
                        // Reading the first identity summary makes the package use the password. A
                        // CryptographicException raised here is reported as a wrong password.
                        _ = developerProfile.IdentitySummaries.FirstOrDefault();
                    }
                    catch (CryptographicException)
                    {
                        console.Error.WriteLine($"The password for the developer profile '{developerProfilePath}' is invalid.");
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Returns a factory even when the host registers none, by falling back to
        /// NullLoggerFactory, which discards all output. The three event sources are initialized
        /// again on every call.
        /// </summary>
        protected ILoggerFactory GetLogger(IHost host)
        {
            ILoggerFactory loggerFactory = host.Services.GetService<ILoggerFactory>() ?? NullLoggerFactory.Instance;
            IOEventSources.Initialize(loggerFactory);
            InstrumentsEventSources.Initialize(loggerFactory);
            CodeSignEventSources.Initialize(loggerFactory);
            return loggerFactory;
        }
    }
}
