using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Dalrilor.Utilities;
using System;
using System.CommandLine;
using System.CommandLine.Binding;
using System.IO;
using System.IO.Abstractions;
using System.Threading;
using System.Threading.Tasks;

namespace XcuitRunner
{
    internal class RecordCommand : DeviceCommand
    {
        public RecordCommand()
            : base("record", "Records user input on an iOS device, using the Xcode UI Test framework.")
        {
            this.AddOption(CommonOptions.Udid());
            this.AddOption(CommonOptions.License());
            this.AddOption(CommonOptions.DeveloperDiskDirectory());
            this.AddOption(CommonOptions.Verbose());

            // The delegate's parameter order must match the option names and injected services,
            // which are bound by name and type.
            this.Handler = HandlerDescriptor.FromDelegate(new Func<string, FileInfo, DirectoryInfo, bool, IConsole, IHost, CancellationToken, Task<int>>(this.OnExecute)).GetCommandHandler();
        }

        /// <summary>
        /// Entry point for the record command; checks connectivity, the device and the license
        /// before recording.
        /// </summary>
        public async Task<int> OnExecute(string udid, FileInfo license, DirectoryInfo developerDiskDir, bool verbose, IConsole console, IHost host, CancellationToken cancellationToken)
        {
            var loggerFactory = this.GetLogger(host);
            var hasErrors = !this.VerifyUsbmuxdConnectivity(console, host);

            // Set the Udid property. When the 'udid' parameter is set
            // to null, this allows the ResolveUdid method to auto-select
            // a device UDID.
            this.Udid = udid;

            // The device check still runs when usbmuxd connectivity failed, so every problem is
            // reported in one run before returning.
            hasErrors |= !await this.ResolveUdid(console, host, cancellationToken).ConfigureAwait(false);
            // Read the property back, because ResolveUdid may have auto-selected a device when no
            // UDID was passed.
            udid = this.Udid;

            CommonOptions.ResolveDeveloperDiskDirectory(console, host.Services.GetRequiredService<IFileSystem>(), Environment.GetEnvironmentVariables(), developerDiskDir, out developerDiskDir);
            hasErrors |= !CommonOptions.ResolveLicense(console, host.Services.GetRequiredService<IFileSystem>(), Environment.GetEnvironmentVariables(), license, out FileInfo licensePath);
            // Any failed step ends the command here with -1, before the recorder is ever resolved.
            if (hasErrors)
            {
                return -1;
            }

            var options = new RecordOptions
            {
                Udid = udid,
                DeveloperDiskDirectory = developerDiskDir,
                LicensePath = licensePath
            };

            var recorder = host.Services.GetRequiredService<XcuitRecorder>();
            // The recorder's result is cast straight to the process exit code.
            return (int)await recorder.Record(options, loggerFactory, console, cancellationToken).ConfigureAwait(false);
        }
    }

    public class RecordOptions
    {
        /// <summary>
        /// Gets or sets the UDID of the device on which to record input.
        /// </summary>
        public string Udid { get; set; }

        /// <summary>
        /// Gets or sets the device developer disk directory to use while recording.
        /// </summary>
        public DirectoryInfo DeveloperDiskDirectory { get; set; }

        /// <summary>
        /// Gets or sets the location of the Dalrilor license file to use.
        /// </summary>
        public FileInfo LicensePath { get; set; }
    }
}
