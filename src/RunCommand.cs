/*
 * Defines the "run" command, which checks the command-line options and then starts a test bundle
 * on an iOS device through the XcuitRunner service. OnExecute first reads options and host
 * services, then runs every check in turn and gathers failures in one error flag, so the user sees
 * all problems before the command returns -1. With --appium, it downloads a matching package from
 * NuGet and unpacks the .ipa embedded in it, which then takes the place of --testBundle. Once all
 * checks pass, it builds a ProgramOptions object and calls XcuitRunner.Run up to --count times,
 * stopping at the first failing run.
 */
using System;
using System.Collections.Generic;
using System.CommandLine;
using System.CommandLine.Binding;
using System.CommandLine.IO;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Dalrilor.Common.IO;
using Dalrilor.Common.Zip;
using Dalrilor.Devices.iOS.Managed;
using Dalrilor.iOS.Apps;
using Dalrilor.Primitives;
using Dalrilor.Utilities;

using EntryOpenOptions = Dalrilor.Common.Zip.EntryOpenOptions;

namespace XcuitRunner
{
    class RunCommand : DeviceCommand
    {
        /// <summary>
        /// Registers every option on the command and binds the handler. The option names must keep
        /// lining up with the parameter names of OnExecuteDelegate, because the handler receives
        /// option values through that delegate.
        /// </summary>
        public RunCommand()
            : base("run", "Runs the WebDriverAgent or a Xcode UI Test")
        {
            this.AddOption(CommonOptions.Udid());
            this.AddOption(CommonOptions.DeveloperProfile());
            this.AddOption(CommonOptions.DeveloperProfilePassword());
            // A flag with no value. When it is set, resign becomes false in OnExecute, so the
            // developer profile and password are neither required nor checked.
            this.AddOption(new Option(
                    aliases: new[] { "-s", "--keepSignature" },
                    description: "Keep the current signature on the Xcode UI Test bundle. Do not resign the test bundle."));
            this.AddOption(CommonOptions.License());
            this.AddOption(CommonOptions.DeveloperDiskDirectory());
            // Cannot be combined with --testBundleId or --appium. When given, OnExecute opens the
            // .ipa to check its platforms and, if a device UDID is known, its CPU types.
            this.AddOption(new Option<string>(
                    aliases: new[] { "-t", "--testBundle" },
                    description: "The path to the test bundle containing your Xcode UI Tests. This must be an .ipa file. Launches Facebook WebDriverAgent if not specified." + Environment.NewLine
                    + "This will install the test bundle on your device. If the test bundle is already installed on your device, us the --testBundleId parameter.")
            {
                ArgumentHelpName = "path",
                Arity = ArgumentArity.ExactlyOne
            });
            // Marks the preinstalled-bundle path. OnExecute then rejects the call unless
            // --testBundlePlugin is also set, and turns off re-signing.
            this.AddOption(new Option<string>(
                    aliases: new[] { "-tbi", "--testBundleId" },
                    description: "The bundle ID of to the test bundle containing your Xcode UI Tests. Use this option if the test bundle has already been installed on your device." + Environment.NewLine
                    + "Use the --testBundle option to specify the path to an .ipa file which contains your test bundle, and have xcuitrunner install the test bundle on your device.")
            {
                ArgumentHelpName = "id",
                Arity = ArgumentArity.ExactlyOne
            });
            this.AddOption(new Option<string>(
                    aliases: new[] { "-tbp", "--testBundlePlugin" },
                    description: "The ID of the test bundle plugin.")
            {
                ArgumentHelpName = "name",
                Arity = ArgumentArity.ExactlyOne
            });
            // Sets shouldForward to false. This also skips the iproxy check on Linux.
            this.AddOption(new Option(
                    aliases: new[] { "-nf", "--noforward", "--no-forward" },
                    description: "Disables port forwarding."));
            // Passed as ProgramOptions.ForwardPort unchanged. It stays null when the option is
            // absent.
            this.AddOption(new Option<int>(
                    aliases: new[] { "-f", "--forward" },
                    description: "Defines the local port.")
            {
                ArgumentHelpName = "port",
                Arity = ArgumentArity.ExactlyOne
            });
            this.AddOption(CommonOptions.Verbose());
            this.AddOption(new Option(
                    aliases: new[] { "--vnc" },
                    description: "Enables a VNC server."));
            // When absent, OnExecute fills in 5900 only after every check has passed.
            this.AddOption(new Option<int>(
                    alias: "--vncPort",
                    description: "The port at which the VNC server should listen. The default is 5900.")
            {
                ArgumentHelpName = "vncPort",
                Arity = ArgumentArity.ExactlyOne
            });
            // Each value goes through TryParseKeyValueArguments. For example, "-e DEBUG=1 LEVEL=2"
            // becomes {DEBUG: "1", LEVEL: "2"} in ProgramOptions.CustomEnvironment.
            this.AddOption(new Option<List<string>>(
                    aliases: new[] { "-e", "--environment" },
                    description: "Passes an environment variable to the Xcode UI Test. Specify variables in the form of ENV=VALUE.")
            {
                ArgumentHelpName = "environmentArguments",
                Arity = ArgumentArity.OneOrMore
            });
            this.AddOption(new Option<List<string>>(
                    alias: "--configuration",
                    description: "Passes an configuration variable to the Xcode UI Test. Specify variables in the form of ENV=VALUE.")
            {
                ArgumentHelpName = "configurationArguments",
                Arity = ArgumentArity.OneOrMore
            });
            // When absent, ProgramOptions.AppData falls back to Environment.CurrentDirectory.
            this.AddOption(new Option<string>(
                    aliases: new[] { "-a", "--appData" },
                    description: "The directory in which to store temporary files. Uses the current directory if not specified.")
            {
                ArgumentHelpName = "path",
                Arity = ArgumentArity.ExactlyOne
            });
            // Inverted into ProgramOptions.WaitForExit, so the default run keeps waiting.
            this.AddOption(new Option(
                    aliases: new[] { "-x", "--exit" },
                    description: "Exit as soon as the test has completed. Doesn't keep the WebDriverAgent running."));
            // When absent it defaults to 1. A value of zero or less makes the run loop do nothing,
            // and ExitCode.Success is returned.
            this.AddOption(new Option<int>(
                    aliases: new[] { "-c", "--count" },
                    description: "The number of times to start the Xcode UI Test (for debugging purposes only).")
            {
                ArgumentHelpName = "iterationCount",
                Arity = ArgumentArity.ExactlyOne,
                IsHidden = true
            });
            // Turns on the download path in OnExecute. It cannot be combined with --testBundle,
            // --testBundleId or --testBundlePlugin.
            this.AddOption(new Option<string>(
                    alias: "--appium",
                    description: "The version of the WebDriverAgent to use.")
            {
                ArgumentHelpName = "Appium Version",
                Arity = ArgumentArity.ExactlyOne,
                IsHidden = true
            });
            // Rejected unless --appium is also set. When absent, the highest Xcode version on
            // offer for the requested --appium version is picked.
            this.AddOption(new Option<string>(
                    alias: "--xcode",
                    description: "The version of Xcode the WebDriverAgent has been compiled with.")
            {
                ArgumentHelpName = "Xcode version",
                Arity = ArgumentArity.ExactlyOne,
                IsHidden = true,
            });
            this.AddOption(new Option(
                    alias: "--h264",
                    description: "Use a high-quality H.264 video stream as a source for the VNC server.")
            {
                IsHidden = true
            });
            this.AddOption(new Option(
                    alias: "--restart-springboard",
                    description: "Restart the springboard when lauching xcuitrunner."));
            // Only checked when --vnc is set on Linux. It adds a requirement that one of three
            // libvncserver file names can be loaded.
            this.AddOption(new Option(
                    alias: "--libvnc",
                    description: "Use libvncserver as a back-end for the VNC server, instead of a managed implementation.")
            {
                IsHidden = true
            });

            // The delegate's parameters are matched by name to the option values, while IHost,
            // IConsole, InvocationContext and CancellationToken are supplied by the invocation
            // itself.
            this.Handler = HandlerDescriptor.FromDelegate((OnExecuteDelegate)this.OnExecute).GetCommandHandler();
        }

        /// <summary>
        /// Binding uses these parameter names, not those of OnExecute. For example, this one uses
        /// developerDiskDir where OnExecute calls it developerDiskDirectory.
        /// </summary>
        private delegate Task<int> OnExecuteDelegate(
            string udid,
            FileInfo developerProfile,
            string developerProfilePassword,
            bool keepSignature,
            FileInfo license,
            DirectoryInfo developerDiskDir,
            string testBundle,
            string testBundleId,
            string testBundlePlugin,
            bool noForward,
            int? forward,
            bool verbose,
            bool vnc,
            int? vncPort,
            List<string> configuration,
            List<string> environment,
            string appData,
            bool exit,
            int? count,
            string appium,
            string xcode,
            bool libVnc,
            bool h264,
            bool restartSpringboard,
            IHost host,
            IConsole console,
            System.CommandLine.Invocation.InvocationContext context,
            CancellationToken cancellationToken);

        /// <summary>
        /// Returns -1 when any check fails or no developer disk directory can be found. Otherwise
        /// it returns the ExitCode of the last runner call, cast to int.
        /// </summary>
        public async Task<int> OnExecute(
            string udid,
            FileInfo developerProfile,
            string developerProfilePassword,
            bool keepSignature,
            FileInfo license,
            DirectoryInfo developerDiskDirectory,
            string testBundle,
            string testBundleId,
            string testBundlePlugin,
            bool noForward,
            int? forward,
            bool verbose,
            bool vnc,
            int? vncPort,
            List<string> configuration,
            List<string> environment,
            string appData,
            bool exit,
            int? count,
            string appium,
            string xcode,
            bool libVnc,
            bool h264,
            bool restartSpringboard,
            IHost host,
            IConsole console,
            System.CommandLine.Invocation.InvocationContext context,
            CancellationToken cancellationToken)
        {
            // Re-read by alias: the binder also gives testBundle and developerProfile the values of
            // --testBundleId, --testBundlePlugin and --developerProfilePassword, whose names they
            // begin, and leaves developerProfilePassword not null when -p is absent.
            testBundle = (string)context.ParseResult.ValueForOption("--testBundle");
            developerProfile = (FileInfo)context.ParseResult.ValueForOption("--developerProfile");
            developerProfilePassword = (string)context.ParseResult.ValueForOption("--developerProfilePassword");
            // Both services come from the host's DI container. GetRequiredService throws if either
            // is not registered.
            IFileSystem fileSystem = host.Services.GetRequiredService<IFileSystem>();
            var packageFactory = host.Services.GetRequiredService<IpaPackageFactory>();

            // The profile must be resolved before the password, because the password lookup
            // receives the resolved profile. An empty profile option can still end up with a
            // profile taken from the environment variables.
            developerProfile = CommonOptions.ResolveDeveloperProfile(fileSystem, Environment.GetEnvironmentVariables(), developerProfile);
            developerProfilePassword = CommonOptions.ResolveDeveloperProfilePassword(fileSystem, Environment.GetEnvironmentVariables(), developerProfilePassword, developerProfile);

            var loggerFactory = GetLogger(host);

            bool error = false;
            bool shouldForward = !noForward;

            // If usbmuxd cannot be reached, ResolveUdid is skipped. Even then, the later checks
            // still run, so their messages are printed too.
            error = !this.VerifyUsbmuxdConnectivity(console, host);

            // ResolveUdid works on the Udid property, so the option value is copied in first and
            // the possibly resolved UDID is read back afterwards.
            this.Udid = udid;
            if (!error)
            {
                error = !await this.ResolveUdid(console, host, cancellationToken).ConfigureAwait(false);
            }
            udid = this.Udid;

            bool launchPreinstalledTestBundle = !string.IsNullOrEmpty(testBundleId);
            if (launchPreinstalledTestBundle && string.IsNullOrEmpty(testBundlePlugin))
            {
                console.Error.WriteLine("You must specify the --testBundlePlugin value if you specify --testBundleId.");
                error = true;
            }

            // Re-signing happens only when a bundle is installed by this tool and --keepSignature
            // is absent. The profile checks below depend on this value.
            bool resign = !launchPreinstalledTestBundle && !keepSignature;

            if (!string.IsNullOrEmpty(testBundle))
            {
                // This check only covers a bundle given by --testBundle. A bundle downloaded
                // through --appium is written further down and does not pass through here.
                using (var package = packageFactory.Open(testBundle, true))
                {
                    if (!package.CoreFoundationProperties.BundleSupportedPlatforms.Contains("iPhoneOS"))
                    {
                        console.Error.WriteLine($"The test bundle {package.CoreFoundationProperties.BundleIdentifier} does not support the iPhoneOS platform.");
                        console.Error.WriteLine($"{package.CoreFoundationProperties.BundleIdentifier} supports the following platforms: {string.Join(", ", package.CoreFoundationProperties.BundleSupportedPlatforms)}.");
                        console.Error.WriteLine($"Please recompile your test bundle and add support for the iPhoneOS platform");

                        error = true;
                    }

                    var managedContext = host.Services.GetRequiredService<IManagedContext>();

                    // Without a resolved UDID there is no device to compare against, so the CPU
                    // check is skipped.
                    if (!string.IsNullOrEmpty(udid))
                    {
                        using (var lockdown = await managedContext.ConnectToLockdown(udid, cancellationToken).ConfigureAwait(false))
                        {
                            // A lockdown session is opened only to read the CPU architecture, and
                            // is stopped again before the comparison.
                            await lockdown.StartSession(cancellationToken).ConfigureAwait(false);
                            CpuType deviceCpuType = await lockdown.GetCpuArchitecture(cancellationToken).ConfigureAwait(false);
                            await lockdown.StopSession(cancellationToken).ConfigureAwait(false);

                            CpuType cpuType = package.CpuType;
                            // The device and bundle CPU types are combined with bitwise AND. If
                            // the result is CpuType.Invalid, the device has no type in common with
                            // the bundle, and the bundle is rejected.
                            if ((deviceCpuType & cpuType) == CpuType.Invalid)
                            {
                                console.Error.WriteLine($"The device {udid} uses a {deviceCpuType} CPU, which is not supported by test bundle {package.CoreFoundationProperties.BundleIdentifier}.");
                                console.Error.WriteLine($"{package.CoreFoundationProperties.BundleIdentifier} supports the following CPUs: {cpuType}.");
                                console.Error.WriteLine($"Please recompile your test bundle and add support for the {deviceCpuType} platform");

                                error = true;
                            }
                        }
                    }
                }
            }

            // This tests testBundle for null, not for emptiness, so even an empty --testBundle
            // value together with --testBundleId counts as a conflict.
            if (testBundle != null && !string.IsNullOrEmpty(testBundleId))
            {
                console.Error.WriteLine($"You most specify either the --testBundle or --testBundleId parameter, but not both.");
                error = true;
            }
            if (!launchPreinstalledTestBundle && resign && developerProfile == null)
            {
                console.Error.WriteLine($"You must specify the path to the developer profile. Use -d|--developerProfile <path> to specify the path to the developer profile.");
                error = true;
            }
            if (!launchPreinstalledTestBundle && resign && string.IsNullOrEmpty(developerProfilePassword))
            {
                console.Error.WriteLine($"You must specify a password for the developer profile. Use -p|--developerProfilePassword <password> to specify the developer profile password.");
                error = true;
            }
            // Existence is checked before VerifyDeveloperProfile, so a missing file gives only the
            // "does not exist" message.
            if (!launchPreinstalledTestBundle && resign && developerProfile != null)
            {
                if (!developerProfile.Exists)
                {
                    console.Error.WriteLine($"The developer profile '{developerProfile}' does not exist.");
                    error = true;
                }
                else if (!this.VerifyDeveloperProfile(console, host, developerProfile, developerProfilePassword))
                {
                    error = true;
                }
            }
            // Picks the license path from the option and the environment variables into
            // licensePath, which is later handed to ProgramOptions.
            CommonOptions.ResolveLicense(console, fileSystem, Environment.GetEnvironmentVariables(), license, out var licensePath);

            // Stays null when no -e values were given, so ProgramOptions receives null rather than
            // an empty dictionary.
            Dictionary<string, object> customEnvironment = null;
            if (environment != null && environment.Count > 0 && !TryParseKeyValueArguments(environment, out customEnvironment))
            {
                console.Error.WriteLine($"You must specify environment variables in the form A=B.");
                error = true;
            }

            Dictionary<string, object> customConfiguration = null;
            if (configuration != null && configuration.Count > 0 && !TryParseKeyValueArguments(configuration, out customConfiguration))
            {
                console.Error.WriteLine($"You must specify configuration variables in the form A=B.");
                error = true;
            }

            if (!string.IsNullOrEmpty(xcode) && string.IsNullOrEmpty(appium))
            {
                console.Error.WriteLine("The --xcode flag can be used only together with the --appium flag.");
                error = true;
            }

            if (!string.IsNullOrEmpty(appium))
            {
                if (!string.IsNullOrEmpty(testBundle) || !string.IsNullOrEmpty(testBundleId) || !string.IsNullOrEmpty(testBundlePlugin))
                {
                    console.Error.WriteLine("The --appium flag can not be used with the --testBundle, --testBundleId or --testBundlePlugin parameters.");
                    error = true;
                }
            }

            // Finds the package version for the requested --appium value, downloads it from NuGet,
            // and writes its embedded WebDriverAgent archive into the current directory as the
            // test bundle.
            if (!string.IsNullOrEmpty(appium))
            {
                var nugetClient = host.Services.GetRequiredService<NuGetClient>();

                var availableVersions = await nugetClient.GetAvailableVersions("Dalrilor.WebDriverAgent").ConfigureAwait(false);

                // Get all package versions which match the requested Appium version.
                // The first version will look like 0.94.0-xcode-11.6
                var candidateVersions = availableVersions.Where(v => v.StartsWith(appium + "-")).ToArray();

                // Nothing matched, so the available Appium versions are listed. Each is the text
                // before the first "-", with duplicates removed and versions starting with "1.0.0"
                // left out.
                if (candidateVersions.Length == 0)
                {
                    console.Out.WriteLine();
                    console.Error.WriteLine($"Could not find a WebDriverAgent which matches Appium version {appium}.");
                    console.Error.WriteLine($"Available versions are:");

                    foreach (var version in availableVersions.Where(v => !v.StartsWith("1.0.0")).Select(v => v.Split("-")[0]).Distinct().ToArray())
                    {
                        console.Error.WriteLine($"- {version}");
                    }

                    error = true;
                }
                else
                {
                    // Every candidate must contain "-xcode-" followed by something Version can
                    // parse. For example, "0.94.0-xcode-11.6" yields Version 11.6.
                    var xcodeVersions = candidateVersions.Select(v => new Version(v.Split("-xcode-")[1]));

                    if (string.IsNullOrEmpty(xcode))
                    {
                        xcode = xcodeVersions.OrderByDescending(v => v).First().ToString();
                    }

                    // Requires both the exact prefix and the exact Xcode suffix. Returns null when
                    // an explicit --xcode has no match, which leads to the list of Xcode versions
                    // below.
                    var version = availableVersions
                        .Where(v => v.StartsWith(appium + "-") && v.EndsWith("-xcode-" + xcode))
                        .OrderByDescending(v => v, StringComparer.Ordinal)
                        .FirstOrDefault();

                    if (string.IsNullOrEmpty(version))
                    {
                        console.Out.WriteLine();
                        console.Error.WriteLine($"Could not find a WebDriverAgent which matches Appium version {appium} and Xcode version {xcode}.");
                        console.Error.WriteLine($"Available Xcode versions for Appium version {appium} are:");

                        foreach (var v in xcodeVersions)
                        {
                            console.Error.WriteLine($"- {v}");
                        }

                        error = true;
                    }
                    else
                    {
                        byte[] assemblyData = null;

                        // The download is copied into a temporary stream, which is rewound to
                        // position 0 so the zip reader starts at the beginning.
                        using (var packageStream = await nugetClient.DownloadPackage("Dalrilor.WebDriverAgent", version).ConfigureAwait(false))
                        using (var tempStream = new TempFileStream())
                        {
                            packageStream.CopyTo(tempStream);
                            tempStream.Position = 0;

                            using (var archive = new SlimZipArchive(tempStream, true, true))
                            {
                                // The buffer is sized from the entry's stored size. The loop keeps
                                // calling Read because one call can return fewer bytes than asked
                                // for, and it ends early if the stream returns 0.
                                var size = archive.Archive.GetSize("lib/netstandard1.0/Dalrilor.WebDriverAgent.dll");
                                using (var entry = archive.GetEntryStream("lib/netstandard1.0/Dalrilor.WebDriverAgent.dll", EntryOpenOptions.None))
                                {
                                    assemblyData = new byte[size];

                                    int offset = 0;
                                    int read;
                                    while (offset < assemblyData.Length && (read = entry.Read(assemblyData, offset, assemblyData.Length - offset)) > 0)
                                    {
                                        offset += read;
                                    }
                                }
                            }
                        }

                        // The assembly is loaded from memory only to read its manifest resource.
                        // None of its types are used.
                        var assembly = System.Reflection.Assembly.Load(assemblyData);

                        // A relative path, so the .ipa is written into the current directory, and
                        // an existing file of that name is replaced.
                        testBundle = $"WebDriverAgent-{version}.ipa";

                        using (var resource = assembly.GetManifestResourceStream("Dalrilor.WebDriverAgent.WebDriverAgent.zip"))
                        using (var file = File.Open(testBundle, FileMode.Create, FileAccess.Write))
                        {
                            file.SetLength(0);
                            resource.CopyTo(file);
                        }
                    }
                }
            }

            // Only checked on Linux. JPEG and GDI+ libraries are needed for any VNC server, and
            // libvncserver is also needed when --libvnc is set. Each library is tried under
            // several file names.
            if (vnc && RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                if (!NativeLibrary.TryLoad("libturbojpeg.so.0", out var _))
                {
                    console.Error.WriteLine("Failed to load libturbojpeg.so.0. This library is required to start a VNC server. Please install libturbojpeg.");
                    error = true;
                }

                if (!NativeLibrary.TryLoad("libgdiplus.so", out var _) && !NativeLibrary.TryLoad("libgdiplus.so.0", out var _))
                {
                    console.Error.WriteLine("Failed to load libgdiplus.so. This library is required to start a VNC server. Please install libgdiplus.");
                    error = true;
                }

                if (libVnc)
                {
                    if (!NativeLibrary.TryLoad("libvncserver.so.1", out var _)
                        && !NativeLibrary.TryLoad("libvncserver.so.0", out var _)
                        && !NativeLibrary.TryLoad("libvncserver.so", out var _))
                    {
                        console.Error.WriteLine("Failed to load libvncserver.so. This library is required to start a VNC server. Please install libvncserver.");
                        error = true;
                    }
                }
            }

            // Port forwarding on Linux uses iproxy at this fixed path. Other platforms skip the
            // check.
            if (shouldForward && RuntimeInformation.IsOSPlatform(OSPlatform.Linux) && !fileSystem.File.Exists("/usr/bin/iproxy"))
            {
                console.Error.WriteLine($"Could not find iproxy at /usr/bin/iproxy. iproxy is required to set up port forwarding. Make sure that the libusbmuxd-tools package has been installed.");
                error = true;
            }

            // Every check above only sets the error flag, so all messages are printed before a
            // single return of -1.
            if (error)
            {
                return -1;
            }

            // Defaults are applied only after validation, so they never affect the checks above.
            vncPort = vncPort ?? 5900;
            count = count ?? 1;

            var options = new ProgramOptions
            {
                DeveloperProfilePath = developerProfile,
                DeveloperProfilePassword = developerProfilePassword,
                License = licensePath,
                DeveloperDiskDir = developerDiskDirectory,
                TestBundlePlugin = string.IsNullOrEmpty(testBundlePlugin) ? null : testBundlePlugin,
                ForwardPort = forward,
                ShouldForward = shouldForward,
                CustomConfiguration = customConfiguration,
                CustomEnvironment = customEnvironment,
                Resign = resign,
                Udid = udid,
                AppData = appData ?? Environment.CurrentDirectory,
                ShouldStartVnc = vnc,
                VncServerPort = vncPort,
                WaitForExit = !exit,
                H264 = h264,
                RestartSpringboard = restartSpringboard
            };

            // Resolved after the ProgramOptions object is built. A failure here returns -1
            // straight away, with its own message, and is not part of the gathered errors.
            if (CommonOptions.ResolveDeveloperDiskDirectory(console, fileSystem, Environment.GetEnvironmentVariables(), options.DeveloperDiskDir, out var developerDiskDir))
            {
                options.DeveloperDiskDir = developerDiskDir;
            }
            else
            {
                console.Error.WriteLine($"Could not find a developer disk directory.");
                console.Error.WriteLine($"Use the '-k' flag to specify the directory.");
                return -1;
            }

            ExitCode result = ExitCode.Success;
            var runner = host.Services.GetRequiredService<XcuitRunner>();
            for (int i = 0; i < count; i++)
            {
                // Each run fills in the bundle path and id, so every iteration starts from the
                // bundle the user gave.
                options.TestBundlePath = string.IsNullOrEmpty(testBundle) ? null : testBundle;
                options.TestBundleId = string.IsNullOrEmpty(testBundleId) ? null : testBundleId;
                // The same options and runner object serve every iteration, and result keeps the
                // outcome of the last run that took place.
                result = await runner.Run(host, options, loggerFactory, console).ConfigureAwait(false);

                if (result != ExitCode.Success)
                {
                    break;
                }
            }

            return (int)result;
        }

        /// <summary>
        /// Each entry must contain exactly one "="; "A=B=C", "A=" and a repeated key are all
        /// rejected. On failure the dictionary holds the entries parsed so far.
        /// </summary>
        private bool TryParseKeyValueArguments(IEnumerable<string> values, out Dictionary<string, object> dictionary)
        {
            // Values are stored as strings inside an object dictionary. For example, "A=B" gives
            // key "A" with value "B".
            dictionary = new Dictionary<string, object>();

            foreach (var entry in values)
            {
                // Splits on every "=". So "A=B=C" gives three parts and is rejected, and "=B"
                // gives an empty key and is rejected too.
                var keyvalue = entry.Split('=');

                if (keyvalue.Length != 2 || keyvalue[0].Length == 0 || keyvalue[1].Length == 0)
                {
                    return false;
                }

                // TryAdd returns false for a key that is already present. For example, "A=1 A=2"
                // fails on the second entry.
                if (!dictionary.TryAdd(keyvalue[0], keyvalue[1]))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
