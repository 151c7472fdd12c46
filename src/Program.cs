/*
 * Starts the program and chooses what to run from the name of the running process. Tool names such
 * as xcrun or xcodebuild go to the matching stub. Any other name builds the full command line: it
 * registers the run, developer-profile, record, driver and reboot commands, and hosts them in a
 * generic host. For each invocation, ConfigureServices reads the parse result to choose the
 * service registrations: the license, H.264 or MJPEG video, the native or managed VNC server, and
 * the logging. Every command and stub writes to the one console held by Program.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using NetEscapades.Extensions.Logging.RollingFile;
using Dalrilor.Common;
using Dalrilor.Common.IO;
using Dalrilor.Common.Licensing;
using Dalrilor.Devices.iOS;
using Dalrilor.Devices.iOS.Managed;
using Dalrilor.iOS.Apps;
using Dalrilor.iOS.CodeSigning;
using Dalrilor.iOS.ScreenMirror;
using Dalrilor.Utilities;
using Dalrilor.Vnc.iOS;
using System;
using System.CommandLine;
using System.CommandLine.Binding;
using System.CommandLine.Builder;
using System.CommandLine.Hosting;
using System.CommandLine.Invocation;
using System.CommandLine.IO;
using System.CommandLine.Parsing;
using System.Diagnostics;
using System.IO;
using System.IO.Abstractions;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using XcuitRunner.Stubs;

namespace XcuitRunner
{
    /// <summary>
    /// Holds the console that is given to every stub and to the command line, so output can be
    /// redirected by passing a different IConsole.
    /// </summary>
    class Program
    {
        private readonly IConsole console;

        public Program(IConsole console)
        {
            this.console = console ?? throw new ArgumentNullException(nameof(console));
        }

        public static Task<int> Main(string[] args) => new Program(new SystemConsole()).Run(args);

        public Task<int> Run(string[] args)
        {
            // When the current process name is carthage, xcrun, xcode-select, xcodebuild, clang or ios-deploy, we're not
            // being called as XcuitRunner, but we've actually been symlinked to. Instead of running
            // the XcuitRunner command, we run the stub corresponding to the command name instead.
            //
            // This is a hack so that XcuitRunner can intercept calls to these tools.
            switch (this.GetProcessName().ToLowerInvariant())
            {
                case "carthage":
                    return Carthage(args);
                case "xcode-select":
                    return Xcodeselect(args);
                case "xcrun":
                    return Xcrun(args);
                case "xcodebuild":
                    return Xcodebuild(args);
                case "clang":
                    return Clang(args);
                case "ios-deploy":
                    return IosDeploy(args);
                // Any unrecognised process name, including the program's own, runs the full
                // command line.
                default:
                    return Xcuitrunner(args);
            }
        }

        /// <summary>
        /// Uses the same name mapping as Run and ignores args; the string it returns becomes the
        /// header written by the command line at startup.
        /// </summary>
        public string GetProgramName(string[] args)
        {
            switch (this.GetProcessName().ToLowerInvariant())
            {
                case "carthage":
                    return "Carthage stub";
                case "xcode-select":
                    return "xcode-select stub";
                case "xcrun":
                    return "xcrun stub";
                case "xcodebuild":
                    return "xcodebuild stub";
                case "clang":
                    return "clang stub";
                case "ios-deploy":
                    return "ios-deploy stub";
                default:
                    return "Xcode UI Test Runner";
            }
        }

        /// <summary>
        /// Both Run and GetProgramName call this and compare the result lower-cased, so a process
        /// named XCRUN also selects the xcrun stub.
        /// </summary>
        public virtual string GetProcessName()
        {
            return Path.GetFileName(Process.GetCurrentProcess().ProcessName);
        }

        public virtual Task<int> Carthage(string[] args)
        {
            var carthage = new Stubs.Carthage();
            return carthage.Run(args, this.console);
        }

        public virtual Task<int> Xcodeselect(string[] args)
        {
            var xcodeselect = new Stubs.Xcodeselect();
            return xcodeselect.Run(args, this.console);
        }

        public virtual Task<int> Xcrun(string[] args)
        {
            var xcrun = new Stubs.Xcrun();
            return xcrun.Run(args, this.console);
        }

        public virtual Task<int> Xcodebuild(string[] args)
        {
            var xcodebuild = new Stubs.Xcodebuild();
            // Unlike the other stubs, xcodebuild is given the real file system and environment.
            return xcodebuild.Run(args, this.console, new FileSystem(), new Stubs.Environment());
        }

        public virtual Task<int> Clang(string[] args)
        {
            var clang = new Stubs.Clang();
            return clang.Run(args, this.console);
        }

        public virtual Task<int> IosDeploy(string[] args)
        {
            // The ios-deploy stub is static and does not receive the console.
            return Stubs.iOSDeploy.Run(args);
        }

        public Task<int> Xcuitrunner(string[] args, Action<CommandLineBuilder> configureBuilder = null)
        {
            return Xcuitrunner(args, new FileSystem(), new Stubs.Environment(), configureBuilder);
        }

        /// <summary>
        /// The file system and environment are captured by the host configuration below, so the
        /// services of each invocation see these same instances.
        /// </summary>
        public Task<int> Xcuitrunner(string[] args, IFileSystem fileSystem, IEnvironment environment, Action<CommandLineBuilder> configureBuilder = null)
        {
            var builder = new CommandLineBuilder();

            builder.AddCommand(new RunCommand());
            builder.AddCommand(new DeveloperProfileCommand());
            builder.AddCommand(new RecordCommand());
            builder.AddCommand(new DriverCommand());
            builder.AddCommand(new RebootCommand());
            builder.UseMachineIdOption();

            builder.WriteHeader(GetProgramName(args));
            builder.UseDefaults();
            // Command output goes to this.console instead of the process console, matching where
            // the stubs write.
            builder.ConfigureConsole((BindingContext ctx) => this.console);

            builder.UseHost(hostBuilder =>
                {
                    // UseHost places the InvocationContext in the host builder properties, and
                    // reading it here gives ConfigureServices the parse result, so registrations
                    // can depend on the options given.
                    var context = (InvocationContext)hostBuilder.Properties[typeof(InvocationContext)];
                    var parseResult = context.ParseResult;

                    hostBuilder.ConfigureServices(services => ConfigureServices(services, parseResult, fileSystem, environment));
                });

            if (configureBuilder != null)
            {
                // Runs after the defaults and the host are set up, so a caller's changes are
                // applied last.
                configureBuilder(builder);
            }

            // Parses args, runs the selected command's handler and returns its exit code.
            return builder.Build().InvokeAsync(args);
        }

        /// <summary>
        /// Most services are singletons for the host's lifetime. The WebDriverAgent client, the
        /// framebuffer sources, the MJPEG client and the VNC servers are scoped.
        /// </summary>
        public virtual void ConfigureServices(IServiceCollection services, ParseResult parseResult, IFileSystem fileSystem, IEnvironment environment)
        {
            services.AddSingleton(new DeveloperProfilePackageFactory());
            services.AddSingleton(new IpaPackageFactory());
            services.AddSingleton(new ScreenMirrorProcessorFactory());
            services.AddSingleton(new WebDriverAgentConfiguration());
            services.AddSingleton(new XcuitrunnerConfiguration());
            services.AddSingleton<ITcpServerFactory, TcpServerFactory>();
            services.AddSingleton<IManagedContext, ManagedContext>();

            services.AddSingleton<XcuitRecorder>();
            services.AddSingleton<XcuitRunner>();
            services.AddSingleton<DeviceRebooter>();
            services.AddSingleton<IPortForwardManager, PortForwardManager>();
            services.AddSingleton<IDeviceProvider, DeviceProvider>();
            services.AddSingleton<IProcessManager, ProcessManager>();
            services.AddSingleton<ITestBundleCache, TestBundleCache>();
            services.AddSingleton<IWebDriverAgentBuilder, WebDriverAgentBuilder>();
            services.AddSingleton<WebDriverAgentInstaller>();
            services.AddScoped<IWebDriverAgentClient, MuxerWebDriverAgentClient>();
            services.AddSingleton<IFileSystem>(fileSystem);
            // One HttpClient is created for the whole host and shared through the single
            // NuGetClient.
            services.AddSingleton(new NuGetClient(new System.Net.Http.HttpClient()));

            FileInfo license = null;

            if (parseResult.HasOption("--license"))
            {
                // The option is read by its name, so its value must bind to FileInfo.
                license = (FileInfo)parseResult.ValueForOption("--license");
            }

            FileInfo resolvedLicense;
            // A license that cannot be resolved is not an error here; the unlicensed
            // LicenseInformation is registered instead, and gives a time-limited run.
            if (CommonOptions.ResolveLicense(this.console, fileSystem, System.Environment.GetEnvironmentVariables(), license, out resolvedLicense))
            {
                // The resolved file's full path is used, so a relative --license path becomes
                // absolute before it reaches LicenseInformation.
                services.AddSingleton<LicenseInformation>(new LicenseInformation(resolvedLicense.FullName));
            }
            else
            {
                services.AddSingleton(new LicenseInformation(Array.Empty<string>()));
            }

            // H.264 is chosen either with --h264 or whenever the command's parent is the driver
            // command, so every driver subcommand uses H.264 without the flag.
            if (parseResult.HasOption("--h264") || parseResult.CommandResult.Parent?.Symbol.Name == "driver")
            {
                // Use Valeria instead of Airplay if requested.
                ValeriaActivatorFactory.UseValeria(services);
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    // The Valeria driver installer is registered only on Windows, so resolving it
                    // on another platform fails.
                    services.AddSingleton<ValeriaDriverInstaller>();
                }

                services.AddScoped<RemoteViewing.Vnc.IVncFramebufferSource, H264FramebufferSource>();
            }
            else
            {
                services.AddScoped<IMjpegClient, MuxerMjpegClient>();
                // Without H.264, frames come as MJPEG through the muxer client.
                services.AddScoped<RemoteViewing.Vnc.IVncFramebufferSource, Dalrilor.Vnc.iOS.MjpegFramebufferSource>();
            }

            if (parseResult.HasOption("--libvnc"))
            {
                // --libvnc selects the native LibVncServer wrapper, which needs no
                // VncSessionFactory; the managed VncServer below registers one.
                services.AddScoped<IVncServer, NativeVncServer>();
            }
            else
            {
                services.AddScoped<IVncServer, VncServer>();
                services.AddScoped<VncSessionFactory>();
            }

            if (parseResult.HasOption("--verbose"))
            {
                services.AddLogging(builder =>
                {
                    builder.SetMinimumLevel(LogLevel.Trace);
                    builder.AddFile(options =>
                    {
                        options.FileName = "xcuitrunner-";
                        options.LogDirectory = ".";
                        // 100 * 1024 * 1024 = 104,857,600 bytes per file. Files named
                        // xcuitrunner-*.log are written to the working directory at Trace level
                        // and roll over hourly.
                        options.FileSizeLimit = 100 * 1024 * 1024;
                        options.Extension = "log";
                        options.Periodicity = PeriodicityOptions.Hourly;
                    });
                });
            }
            else
            {
                services.AddLogging(builder =>
                {
                    // Removes every logging provider, so without --verbose no log output is
                    // produced at all.
                    builder.ClearProviders();
                });
            }
        }
    }
}
