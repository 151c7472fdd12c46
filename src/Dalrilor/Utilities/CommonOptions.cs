/*
 * Builds the shared command-line options and resolves each setting from a fixed chain of sources.
 * The option factories return a new Option on every call, so each command gets its own instance.
 * The Resolve methods try the value passed in first, then an environment variable named by the
 * constants here, then, depending on the method, the current directory, GetConfigurationDirectory
 * or fixed locations. A missing setting is reported through false or null rather than an
 * exception.
 */
using Dalrilor.Devices.iOS.Managed;
using System;
using System.Collections;
using System.Collections.Generic;
using System.CommandLine;
using System.CommandLine.IO;
using System.CommandLine.Parsing;
using System.Diagnostics;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace Dalrilor.Utilities
{
    internal static class CommonOptions
    {
        /// <summary>
        /// These are the environment variables the Resolve methods read when no value came from the
        /// command line; the password-path variable names a file whose text is the password.
        /// </summary>
        public const string LicensePathEnvironmentVariable = "LICENSE_PATH";
        public const string DeveloperDiskPathEnvironmentVariable = "DEVELOPER_DISK_PATH";
        public const string DeveloperProfilePathEnvironmentVariable = "DEVELOPER_PROFILE_PATH";
        public const string DeveloperProfilePasswordEnvironmentVariable = "DEVELOPER_PROFILE_PASSWORD";
        public const string DeveloperProfilePasswordPathEnvironmentVariable = "DEVELOPER_PROFILE_PASSWORD_PATH";

        /// <summary>
        /// File and directory names looked up inside GetConfigurationDirectory when neither an
        /// option nor an environment variable supplies the value.
        /// </summary>
        public const string DefaultDeveloperProfileName = "dalrilor.developerprofile";
        public const string DefaultDeveloperDiskName = "devimg";

        public static Option Udid()
        {
            var option = new Option<string>(new string[] { "--udid", "-u" }, "The UDID of the device. You can omit this parameter if exactly one iOS device is connected to your computer.");
            option.ArgumentHelpName = "udid";
            // ExactlyOne makes --udid without a value a parse error; leaving the option out is
            // still allowed and yields null, which ResolveUdid treats as no UDID given.
            option.Arity = ArgumentArity.ExactlyOne;
            option.AddValidator(ValidateUdid);
            return option;
        }

        public static Option License()
        {
            // ExistingOnly fails parsing for a path that does not exist, so a license path taken
            // from this option always names an existing file.
            return new Option<FileInfo>(new string[] { "--license", "-l" }, 
                "The path to the Dalrilor license file. If you don't specify this option, " + Process.GetCurrentProcess().ProcessName + " will search for a *.license file in the current directory.")
                {
                    ArgumentHelpName = "path"
                }
                .ExistingOnly();
        }

        public static Option DeveloperDiskDirectory()
        {
            return new Option<DirectoryInfo>(new string[] { "-k", "--developerDiskDirectory" },
                "The path to the directory which contains the Developer Disk images.")
                {
                    ArgumentHelpName = "path"
                }
                .ExistingOnly();
        }

        public static Option DeveloperProfile()
        {
            return new Option<FileInfo>(new string[] { "-d", "--developerProfile" }, 
                "The path to your iOS Developer Profile.")
                {
                    ArgumentHelpName = "path",
                    Arity = ArgumentArity.ExactlyOne
                }
                .ExistingOnly();
        }

        public static Option DeveloperProfilePassword()
        {
            // There is no file or existence check: the value is the password text itself, and
            // ResolveDeveloperProfilePassword supplies the environment and file fallbacks.
            return new Option<string>(new string[] { "-p", "--developerProfilePassword" }, "The password for your iOS Developer Profile.")
            {
                ArgumentHelpName = "password",
                Arity = ArgumentArity.ExactlyOne
            };
        }

        public static Option Verbose()
        {
            return new Option(new string[] { "-v", "--verbose" }, "Enables diagnostic logging to a log file.");
        }

        /// <summary>
        /// Tries, in order, the explicit path, the LICENSE_PATH variable, a lone *.license file in
        /// the current directory, then a lone one in the configuration directory. The first match
        /// wins, and the environment value is used without checking that the file exists.
        /// </summary>
        public static bool ResolveLicense(IConsole console, IFileSystem fileSystem, IDictionary environment, FileInfo licensePath, out FileInfo license)
        {
            if (console == null)
            {
                throw new ArgumentNullException(nameof(console));
            }

            if (fileSystem == null)
            {
                throw new ArgumentNullException(nameof(fileSystem));
            }

            if (environment == null)
            {
                throw new ArgumentNullException(nameof(environment));
            }

            if (licensePath != null)
            {
                license = licensePath;
                return true;
            }

            if (environment.Contains(LicensePathEnvironmentVariable))
            {
                license = new FileInfo((string)environment[LicensePathEnvironmentVariable]);
                return true;
            }

            string[] files = fileSystem.Directory.GetFiles(".", "*.license");
            // Exactly one match is needed: with two files such as a.license and b.license, neither
            // is picked and the search moves on to the configuration directory.
            if (files.Length == 1)
            {
                license = new FileInfo(files[0]);
                return true;
            }

            // Search the default configuration directory for license files.
            if (fileSystem.Directory.Exists(GetConfigurationDirectory()))
            {
                files = fileSystem.Directory.GetFiles(GetConfigurationDirectory(), "*.license");
                if (files.Length == 1)
                {
                    license = new FileInfo(files[0]);
                    return true;
                }
            }

            // Reached when no source gave exactly one file; license is set to null so the out
            // parameter is assigned on every path.
            console.Error.WriteLine("Could not find a valid license. Please specify a license file using the -l|--license option.");

            license = null;
            return false;
        }

        /// <summary>
        /// Returns null for an accepted or absent value and an error message otherwise, which is
        /// how System.CommandLine validators report errors.
        /// </summary>
        public static string ValidateUdid(SymbolResult symbolResult)
        {
            string? value = symbolResult.Tokens.SingleOrDefault(t => t.Type == TokenType.Argument)?.Value;
            if (value == null)
            {
                return null;
            }

            // Case matters: a 40-character value must be all lowercase hex and a 25-character
            // value all uppercase hex, so a mixed-case value fails both checks.
            const string HEX_CHARACTERS_LOWERCASE = "0123456789abcdef";
            const string HEX_CHARACTERS_UPPERCASE = "0123456789ABCDEF";

            // Serial version
            if (value.Length == 40 && value.All(HEX_CHARACTERS_LOWERCASE.Contains))
            {
                // Valid udid
                return null;
            }

            // Paired version
            if (value.Length == 25 && value[8] == '-' && value.Take(8).All(HEX_CHARACTERS_UPPERCASE.Contains) && value.Skip(9).All(HEX_CHARACTERS_UPPERCASE.Contains))
            {
                // Valid udid
                return null;
            }

            // For example, ABCDEF01-0123456789ABCDEF passes the 25-character check (dash at index
            // 8, then eight and sixteen uppercase digits), while its lowercase form fails both
            // checks and ends here.
            return $"The UDID '{value}' is invalid. Valid UDIDs formats are 40-digit lowercase hex strings (0000000000000000000000000000000000000000), or 25-digit uppercase hex strings (00000000-0000000000000000). Run idevice_id -l to retrieve the UDID for your device. Alternatively, omit the -u|--udid argument to use the device currently connected to your PC.";
        }

        /// <summary>
        /// Returns the chosen device, or null after writing the reason to the console's error
        /// stream; an empty udid counts as not given.
        /// </summary>
        public static async Task<MuxerDevice?> ResolveUdid(IConsole console, IMuxerDeviceClient muxer, string udid, CancellationToken cancellationToken)
        {
            if (console == null)
            {
                throw new ArgumentNullException(nameof(console));
            }

            if (muxer == null)
            {
                throw new ArgumentNullException(nameof(muxer));
            }

            List<MuxerDevice> devices = (await muxer.ListDevices(cancellationToken).ConfigureAwait(false)).ToList();

            // Sort the list - if there are two devices with identical UDIDs, prefer the one accessible over USB.
            devices = devices.OrderBy(d => d.ConnectionType).ToList();

            if (string.IsNullOrEmpty(udid))
            {
                // If the user did not specify an explicit UDID, we expect exactly one device
                // to be connected to the PC. 
                if (devices.Count == 0)
                {
                    console.Error.WriteLine("No iOS device is connected to this PC. Is it plugged it?");
                    return null;
                }

                // Two entries with the same UDID are treated as one device, and after the sort
                // devices[0] is the one with the lower ConnectionType. Three entries, or two with
                // different UDIDs, fall through to the error below.
                if (devices.Count == 1 || (devices.Count == 2 && devices[0].Udid == devices[1].Udid))
                {
                    return devices[0];
                }

                console.Error.WriteLine("More that one iOS device is connected to this PC. Please specify the --udid argument");
                return null;
            }
            else
            {
                // Matching ignores case; among entries sharing a UDID, FirstOrDefault takes the
                // one the sort placed first.
                MuxerDevice? device = devices.FirstOrDefault(d => string.Equals(d.Udid, udid, StringComparison.OrdinalIgnoreCase));
                if (device == null)
                {
                    console.Error.WriteLine("Could not find a device with UDID " + udid + ". Is it plugged in?");
                    return null;
                }

                return device;
            }
        }

        /// <summary>
        /// Tries, in order, an explicit directory that exists, the DEVELOPER_DISK_PATH variable,
        /// the devimg folder under the configuration directory, then on macOS the first existing of
        /// two fixed paths. Returns false with a null directory when none apply.
        /// </summary>
        public static bool ResolveDeveloperDiskDirectory(IConsole console, IFileSystem fileSystem, IDictionary environment, DirectoryInfo directory, out DirectoryInfo developerDiskDirectory)
        {
            // An explicit directory that does not exist is ignored rather than reported, and the
            // search goes on to the other sources.
            if (directory != null && fileSystem.Directory.Exists(directory.FullName))
            {
                developerDiskDirectory = directory;
                return true;
            }

            if (environment == null)
            {
                throw new ArgumentNullException(nameof(environment));
            }

            if (fileSystem == null)
            {
                throw new ArgumentNullException(nameof(fileSystem));
            }

            if (environment.Contains(DeveloperDiskPathEnvironmentVariable))
            {
                // The environment value is taken as given; whether the directory exists is not
                // checked.
                developerDiskDirectory = new DirectoryInfo((string)environment[DeveloperDiskPathEnvironmentVariable]);
                return true;
            }

            // Was the Developer Disk Image installed by Dalrilor?
            if (fileSystem.Directory.Exists(Path.Combine(GetConfigurationDirectory(), DefaultDeveloperDiskName)))
            {
                developerDiskDirectory = new DirectoryInfo(Path.Combine(GetConfigurationDirectory(), DefaultDeveloperDiskName));
                return true;
            }

            if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
            {
                // Give priority to Xcode-beta for now
                string[] locations = new string[]
                {
                    "/Applications/Xcode-beta.app/Contents/Developer/Platforms/iPhoneOS.platform/DeviceSupport/",
                    "/Applications/Xcode.app/Contents/Developer/Platforms/iPhoneOS.platform/DeviceSupport/"
                };

                foreach (string? location in locations)
                {
                    if (fileSystem.Directory.Exists(location))
                    {
                        developerDiskDirectory = new DirectoryInfo(location);
                        return true;
                    }
                }
            }
            
            developerDiskDirectory = null;
            return false;
        }

        /// <summary>
        /// Tries, in order, an existing explicit file, then DEVELOPER_PROFILE_PATH without an
        /// existence check, then the default profile file in the configuration directory; returns
        /// null when none apply.
        /// </summary>
        public static FileInfo? ResolveDeveloperProfile(IFileSystem fileSystem, IDictionary environment, FileInfo? developerProfile)
        {
            if (developerProfile != null && fileSystem.File.Exists(developerProfile.FullName))
            {
                return developerProfile;
            }

            if (environment.Contains(DeveloperProfilePathEnvironmentVariable))
            {
                return new FileInfo((string)environment[DeveloperProfilePathEnvironmentVariable]);
            }

            // Search the default licensing directory for files matching the developer profile.
            if (fileSystem.File.Exists(Path.Combine(GetConfigurationDirectory(), DefaultDeveloperProfileName)))
            {
                return new FileInfo(Path.Combine(GetConfigurationDirectory(), DefaultDeveloperProfileName));
            }

            return null;
        }

        /// <summary>
        /// A password file is looked for next to the profile, e.g.
        /// "/etc/dalrilor/dalrilor.developerprofile.password". A password file's trailing newline
        /// is not part of the password.
        /// </summary>
        public static string? ResolveDeveloperProfilePassword(IFileSystem fileSystem, IDictionary environment, string? developerProfilePassword, FileInfo? developerProfilePath)
        {
            // Any non-null value wins, including an empty string, so an explicitly empty password
            // stops the search.
            if (developerProfilePassword != null)
            {
                return developerProfilePassword;
            }

            if (environment.Contains(DeveloperProfilePasswordEnvironmentVariable))
            {
                return (string)environment[DeveloperProfilePasswordEnvironmentVariable];
            }

            // The password file is used only if it exists; otherwise the search falls through to
            // the file beside the profile.
            if (environment.Contains(DeveloperProfilePasswordPathEnvironmentVariable) && fileSystem.File.Exists((string)environment[DeveloperProfilePasswordPathEnvironmentVariable]))
            {
                // TrimEnd removes every trailing carriage return and line feed, so "secret\r\n\n"
                // becomes "secret", while trailing spaces stay part of the password.
                return fileSystem.File.ReadAllText((string)environment[DeveloperProfilePasswordPathEnvironmentVariable]).TrimEnd('\r', '\n');
            }

            if (developerProfilePath != null)
            {
                // The candidate name is the profile path's text with .password appended.
                if (fileSystem.File.Exists($"{developerProfilePath}.password"))
                {
                    return fileSystem.File.ReadAllText($"{developerProfilePath}.password").TrimEnd('\r', '\n');
                }
            }

            return null;
        }

        /// <summary>
        /// On Windows this is the local application data folder itself, with no subfolder. On other
        /// platforms it is a fixed directory ending in a slash, which Path.Combine joins without
        /// doubling the separator.
        /// </summary>
        public static string GetConfigurationDirectory()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            }
            else
            {
                return "/etc/dalrilor/";
            }
        }
    }
}
