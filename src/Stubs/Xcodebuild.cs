/*
 * Accepts an xcodebuild command line and, for a test run, starts the built-in WebDriverAgent on an
 * iOS device. Run builds a System.CommandLine parser on a generic host whose services come from
 * ConfigureServices, and binds the parsed arguments into XcodebuildArguments for Execute. Execute
 * treats clean as a no-op, and a run starts only when build-for-testing and test-without-building
 * are both given. It then parses the UDID, writes the embedded IPA, collects the signing and disk
 * image settings, and hands a ProgramOptions to the XcuitRunner singleton, whose ExitCode becomes
 * the result.
 */
using System;
using System.Collections.Generic;
using System.CommandLine;
using System.CommandLine.Builder;
using System.CommandLine.Hosting;
using System.CommandLine.IO;
using System.CommandLine.Invocation;
using System.CommandLine.Parsing;
using System.Diagnostics;
using System.IO;
using System.IO.Abstractions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Dalrilor.Common;
using Dalrilor.Common.Licensing;
using Dalrilor.iOS.Apps;
using Dalrilor.iOS.CodeSigning;
using Dalrilor.iOS.ScreenMirror;
using Dalrilor.Utilities;
using Dalrilor.Vnc.iOS;

namespace XcuitRunner.Stubs
{
    /// <summary>
    /// Provides a stub for Xcode's xcodebuild command.
    /// </summary>
    public class Xcodebuild
    {
        /// <summary>
        /// Parses args and invokes the handler, returning its exit code. With UseDefaults, parse
        /// errors and help requests are answered without reaching Execute. The file system and
        /// environment are handed to the host's services rather than read globally here.
        /// </summary>
        public Task<int> Run(string[] args, IConsole console, IFileSystem fileSystem, IEnvironment environment)
        {
            Command rootCommand = new RootCommand(string.Empty);
            rootCommand.AddOption(new Option<string>("-project"));
            rootCommand.AddOption(new Option<string>("-scheme"));
            rootCommand.AddOption(new Option<string>("-destination"));
            // The three verbs are flag options without values, so each maps to a bool on
            // XcodebuildArguments and any mix parses; Execute decides which combinations are
            // valid.
            rootCommand.AddOption(new Option("clean"));
            rootCommand.AddOption(new Option("build-for-testing"));
            rootCommand.AddOption(new Option("test-without-building"));

            // Build an argument which turns XXXX=YYYY arguments into a dictionary.
            var arg = new Argument<Dictionary<string, string>>(result =>
                {
                    // Each KEY=VALUE token is split at its first '=', so "A=b=c" yields key "A"
                    // and value "b=c". Tokens without '=', or starting with '=' such as "=x"
                    // (index 0), are skipped without an error.
                    var dictionary = new Dictionary<string, string>();
                    foreach (var t in result.Tokens)
                    {
                        var index = t.Value.IndexOf('=');
                        if (index > 0)
                        {
                            // Passing the same setting twice fails the parse.
                            if (!dictionary.TryAdd(t.Value[..index], t.Value[(index + 1)..]))
                            {
                                // The loop keeps going after this, so when several keys repeat,
                                // the message names the last one found.
                                result.ErrorMessage = $"The setting {t.Value[..index]} is given more than once.";
                            }
                        }
                    }

                    return dictionary;
                })
            {
                // This name must match XcodebuildArguments.Settings for the binder to fill that
                // property.
                Name = "Settings"
            };

            rootCommand.AddArgument(arg);

            // https://github.com/dotnet/command-line-api/issues/796
            rootCommand.TreatUnmatchedTokensAsErrors = false;

            // XcodebuildArguments is filled by matching option and argument names to its
            // properties (build-for-testing to BuildForTesting, for example), and IHost is
            // supplied by UseHost.
            rootCommand.Handler = CommandHandler.Create<IConsole, IHost, XcodebuildArguments, CancellationToken>(this.Execute);

            var builder = new CommandLineBuilder(rootCommand)
                .UseHost(hostBuilder =>
                    {
                        hostBuilder.ConfigureServices(s =>
                        {
                            this.ConfigureServices(s, fileSystem, environment);
                        });
                    })
                .UseDefaults()
                .ConfigureConsole(ctx =>
                {
                    // Returning the caller's console sends the invocation's output, including help
                    // and errors, there instead of to the process streams.
                    return console;
                });

            return builder.Build().InvokeAsync(args);
        }

        /// <summary>
        /// Every registration is a singleton for the one host. Instances created here are shared as
        /// they are, and type registrations are built by the container when first resolved, as
        /// XcuitRunner is in Execute.
        /// </summary>
        public void ConfigureServices(IServiceCollection s, IFileSystem fileSystem, IEnvironment environment)
        {
            s.AddSingleton(fileSystem);
            s.AddSingleton(environment);
            s.AddSingleton<XcuitRunner>();
            s.AddSingleton(new DeveloperProfilePackageFactory());
            s.AddSingleton(new IpaPackageFactory());
            s.AddSingleton(new ScreenMirrorProcessorFactory());
            s.AddSingleton(new WebDriverAgentConfiguration());
            s.AddSingleton(new XcuitrunnerConfiguration());

            s.AddSingleton(new LicenseInformation(Array.Empty<string>()));
            s.AddSingleton<IWebDriverAgentBuilder, WebDriverAgentBuilder>();
            s.AddSingleton<WebDriverAgentInstaller>();
            s.AddSingleton<IDeviceProvider, DeviceProvider>();
            s.AddSingleton<IWebDriverAgentClient, MuxerWebDriverAgentClient>();
            s.AddSingleton<IProcessManager, ProcessManager>();
            s.AddSingleton<Dalrilor.Devices.iOS.Managed.IManagedContext, Dalrilor.Devices.iOS.Managed.ManagedContext>();
            s.AddSingleton<Dalrilor.Devices.iOS.IPortForwardManager, Dalrilor.Devices.iOS.PortForwardManager>();
            s.AddSingleton<ITestBundleCache, TestBundleCache>();
        }

        /// <summary>
        /// Returns 0 for clean and -1 for a missing or malformed destination or an invalid verb
        /// combination. It returns NotSupported when a signing or disk setting is missing, and
        /// otherwise the ExitCode from XcuitRunner.Run. A null console, host or arguments throws
        /// ArgumentNullException.
        /// </summary>
        public virtual async Task<int> Execute(IConsole console, IHost host, XcodebuildArguments arguments, CancellationToken cancellationToken)
        {
            if (console == null)
            {
                throw new ArgumentNullException(nameof(console));
            }

            if (arguments == null)
            {
                throw new ArgumentNullException(nameof(arguments));
            }

            if (host == null)
            {
                throw new ArgumentNullException(nameof(host));
            }

            // Clean is checked first, so it wins over any other flag given with it.
            if (arguments.Clean)
            {
                console.Out.WriteLine("This xcodebuild stub does not implement clean (as there is nothing to clean)");
                console.Out.WriteLine("Silently ignoring the clean command...");
                // Clean is ignored and succeeds, so scripts that clean first go on.
                return 0;
            }
            else if (arguments.BuildForTesting && arguments.TestWithoutBuilding)
            {
                IFileSystem fileSystem = host.Services.GetRequiredService<IFileSystem>();
                IEnvironment environment = host.Services.GetRequiredService<IEnvironment>();
                ILoggerFactory loggerFactory = host.Services.GetRequiredService<ILoggerFactory>();

                string? destination = arguments.Destination;

                if (destination == null)
                {
                    console.Error.WriteLine("You did not specify any destination. Destinations must be of the format 'id={udid}'.");
                    return -1;
                }

                // Splitting on every '=' allows exactly one '='. "id = 0000-ABC" becomes ["id ", "
                // 0000-ABC"], passes the check after Trim and yields the UDID "0000-ABC", while
                // "id=a=b" gives three parts and is rejected.
                var keyValuePair = destination.Split('=');

                if (keyValuePair.Length != 2 || keyValuePair[0].Trim() != "id")
                {
                    console.Error.WriteLine("You specified an invalid destination. Destinations must be of the format 'id={udid}'.");
                    console.Error.WriteLine("Run idevice_id -l to list the UDIDs of all iOS devices connected to your PC.");
                    return -1;
                }

                destination = keyValuePair[1].Trim();

                // Both are looked up through the file system and the environment variables, and
                // the out values are copied into the options below.
                CommonOptions.ResolveLicense(console, fileSystem, environment.GetEnvironmentVariables(), null, out var licenseFile);
                CommonOptions.ResolveDeveloperDiskDirectory(console, fileSystem, environment.GetEnvironmentVariables(), null, out var developerDiskImageDirectory);

                // The WebDriverAgent IPA is embedded into the binary. Write the ipa to disk,
                // if necessary.
                var appData = environment.CurrentDirectory;
                // The IPA name carries the file version of the assembly that embeds the resource,
                // so a different build writes a differently named file. A missing file version
                // leaves an empty segment, giving "WebDriverAgent-.ipa".
                var webDriverAgentVersion = FileVersionInfo.GetVersionInfo(typeof(Dalrilor.WebDriverAgent.Resources).Assembly.Location).FileVersion;
                var testBundlePath = Path.Combine(appData, $"WebDriverAgent-{webDriverAgentVersion}.ipa");
                console.Out.WriteLine($"Using built-in WebDriverAgent version {webDriverAgentVersion}");

                // A file already at that path is reused without checking its contents, so the copy
                // happens only once per directory and version.
                if (!fileSystem.File.Exists(testBundlePath))
                {
                    using (var wda = fileSystem.File.Open(testBundlePath, FileMode.Create, FileAccess.ReadWrite))
                    {
                        Dalrilor.WebDriverAgent.Resources.WebDriverAgent.CopyTo(wda);
                    }
                }

                var developerProfilePath = CommonOptions.ResolveDeveloperProfile(fileSystem, environment.GetEnvironmentVariables(), null);

                // The run is fixed to a resigned test bundle that waits for exit, with no port
                // forwarding, no VNC and H264 off. The device comes from the destination, and the
                // app data directory is the current directory.
                var options = new ProgramOptions()
                {
                    DeveloperProfilePath = developerProfilePath,
                    DeveloperProfilePassword = CommonOptions.ResolveDeveloperProfilePassword(fileSystem, environment.GetEnvironmentVariables(), null, developerProfilePath),
                    License = licenseFile,
                    DeveloperDiskDir = developerDiskImageDirectory,
                    TestBundlePath = testBundlePath,
                    TestBundleId = null,
                    TestBundlePlugin = null,
                    ForwardPort = null,
                    ShouldForward = false,
                    CustomEnvironment = null,
                    Resign = true,
                    Udid = destination,
                    AppData = appData,
                    ShouldStartVnc = false,
                    VncServerPort = null,
                    WaitForExit = true,
                    H264 = false
                };

                ExitCode resultCode = ExitCode.Success;
                // A missing profile path stops the run, like the missing password and disk image.
                if (options.DeveloperProfilePath == null)
                {
                    console.Error.WriteLine($"The path to the developer profile is missing. Please set the DEVELOPER_PROFILE_PATH environment variable, or save your developer profile at {Path.Combine(CommonOptions.GetConfigurationDirectory(), CommonOptions.DefaultDeveloperProfileName)}.");
                    resultCode = ExitCode.NotSupported;
                }

                // An empty password counts as missing, while the path checks reject only null.
                if (string.IsNullOrEmpty(options.DeveloperProfilePassword))
                {
                    console.Error.WriteLine($"The password for the developer profile is missing. Please set the DEVELOPER_PROFILE_PASSWORD environment variable.");
                    resultCode = ExitCode.NotSupported;
                }

                if (options.DeveloperDiskDir == null)
                {
                    console.Error.WriteLine($"The path to the developer disk image directory is missing. Please set the DEVELOPER_DISK_PATH environment variable, or save your developer disk images at {Path.Combine(CommonOptions.GetConfigurationDirectory(), CommonOptions.DefaultDeveloperDiskName)}).");
                    resultCode = ExitCode.NotSupported;
                }

                // All three checks run before this return, so every missing setting is reported in
                // one go, with the result NotSupported (-6).
                if (resultCode != ExitCode.Success)
                {
                    return (int)resultCode;
                }

                // XcuitRunner is resolved from the container, so it receives the singletons
                // registered in ConfigureServices.
                resultCode = await host.Services.GetRequiredService<XcuitRunner>().Run(host, options, loggerFactory, console).ConfigureAwait(false);
                return (int)resultCode;
            }
            else
            {
                // Reached when neither clean nor both test flags are given, such as
                // build-for-testing alone.
                console.Error.WriteLine("An invalid command was specified. Run xcodebuild --help to get an overview of available commands.");
                return -1;
            }
        }
    }

    /// <summary>
    /// Binding target for the parsed command line; when an option is not given, its flag is false
    /// and Project, Scheme and Destination are null.
    /// </summary>
    public class XcodebuildArguments
    {
        public bool Clean { get; set; }

        public bool BuildForTesting { get; set; }

        public bool TestWithoutBuilding { get; set; }

        public string? Project { get; set; }

        public string? Scheme { get; set; }

        public string? Destination { get; set; }

        public Dictionary<string, string>? Settings { get; set; }
    }
}
