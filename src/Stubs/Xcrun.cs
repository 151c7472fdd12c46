/*
 * Answers xcrun with fixed output. The root command prints an SDK version whatever options are
 * given, and simctl list devices prints a JSON object with no devices. Both handlers write only to
 * the console passed to Run.
 */
using System;
using System.CommandLine;
using System.CommandLine.Builder;
using System.CommandLine.IO;
using System.CommandLine.Invocation;
using System.CommandLine.Parsing;
using System.Threading.Tasks;

namespace XcuitRunner.Stubs
{
    /// <summary>
    /// Provides a stub for Xcode's xcrun command.
    /// </summary>
    public class Xcrun
    {
        public Task<int> Run(string[] args, IConsole console)
        {
            // https://discourse.bell-sw.com/t/unable-to-determine-appropriate-sdk-root-when-building-ios-apps-with-qt/447
            Command rootCommand = new RootCommand(string.Empty);
            // Handler parameters are bound by name, so sdk and showSdkVersion receive the --sdk
            // and --show-sdk-version values.
            rootCommand.Handler = CommandHandler.Create<IConsole, string, bool>(this.Sdk);

            var builder = new CommandLineBuilder(rootCommand);

            rootCommand.AddOption(new Option<string>("--sdk", "Specifies which SDK to use.")
            {
                ArgumentHelpName = "platform",
                Arity = ArgumentArity.ZeroOrOne,
            });
            rootCommand.AddOption(new Option("--show-sdk-version"));

            // xcrun simctl list devices -j
            var simCtl = new Command("simctl");
            // Adding through the builder places simctl under the root command the builder wraps,
            // which yields the path xcrun simctl list devices.
            builder.AddCommand(simCtl);

            var simCtlList = new Command("list");
            simCtl.AddCommand(simCtlList);

            var simCtlListDevices = new Command("devices");
            simCtlListDevices.AddOption(new Option("-j", "Format the output as JSON."));
            simCtlList.AddCommand(simCtlListDevices);

            simCtlListDevices.Handler = CommandHandler.Create<IConsole>(this.ListSimDevices);

            builder.UseDefaults()
                .ConfigureConsole(ctx =>
                {
                    return console;
                });

            return builder.Build().InvokeAsync(args);
        }

        public virtual void Sdk(IConsole console, string? sdk, bool showSdkVersion)
        {
            if (console == null)
            {
                throw new ArgumentNullException(nameof(console));
            }

            // The same version string is printed for any --sdk value, and whether or not
            // --show-sdk-version is set.
            console.Out.WriteLine("12.0");
        }

        public virtual void ListSimDevices(IConsole console)
        {
            if (console == null)
            {
                throw new ArgumentNullException(nameof(console));
            }

            // -j is accepted, but the output is always this empty devices object.
            console.Out.WriteLine("{ \"devices\": { } }");
        }
    }
}
