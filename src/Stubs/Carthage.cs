/*
 * Defines a single `bootstrap` command whose `--platform` option takes exactly one value when
 * given, then parses and runs the arguments against it. `Run` routes all output to the caller's
 * console and builds a host whose services hold the file system given to the constructor.
 * `Execute` resolves that file system from the host and prints the working directory and process
 * arguments. It then creates a `Carthage` folder and copies `Cartfile.resolved` into it. It
 * returns 0 on success and -1 when access is denied; any other copy failure propagates.
 */
using System;
using System.CommandLine;
using System.CommandLine.Binding;
using System.CommandLine.Builder;
using System.CommandLine.Hosting;
using System.CommandLine.Invocation;
using System.CommandLine.IO;
using System.CommandLine.Parsing;
using System.IO;
using System.IO.Abstractions;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace XcuitRunner.Stubs
{
    public class Carthage
    {
        private readonly IFileSystem fileSystem;

        /// <summary>
        /// The parameterless form works on the real disk; the other constructor lets a different
        /// `IFileSystem` be supplied.
        /// </summary>
        public Carthage()
            : this(new FileSystem())
        {
        }

        public Carthage(IFileSystem fileSystem)
        {
            this.fileSystem = fileSystem ?? throw new ArgumentNullException(nameof(fileSystem));
        }

        public Task<int> Run(string[] args, IConsole console)
        {
            var bootstrapCommand = new Command("bootstrap");
            bootstrapCommand.Handler = CommandHandler.Create<IConsole, IHost>(this.Execute);

            bootstrapCommand.AddOption(new Option<string>(
                    new string[] { "--platform" },
                    "The platforms to build for.")
            { ArgumentHelpName = "platform", Arity = ArgumentArity.ExactlyOne });

            var commandLineBuilder = new CommandLineBuilder();
            commandLineBuilder.AddCommand(bootstrapCommand);
            commandLineBuilder.UseMachineIdOption();
            commandLineBuilder.WriteHeader("Carthage stub");
            commandLineBuilder.UseDefaults();
            // Parser output such as help and errors, as well as the handler's own writes, all go
            // to the console passed to `Run`.
            commandLineBuilder.ConfigureConsole((BindingContext ctx) =>
            {
                return console;
            });
            commandLineBuilder.UseHost(hostBuilder =>
            {
                hostBuilder.ConfigureServices(services =>
                {
                    // The same instance is registered, so `Execute` resolves exactly the file
                    // system this object was built with.
                    services.AddSingleton<IFileSystem>(this.fileSystem);
                });
            });

            // The returned task yields the handler's exit code, or the parser's code when the
            // arguments fail to parse.
            return commandLineBuilder.Build().InvokeAsync(args);
        }

        public virtual int Execute(IConsole console, IHost host)
        {
            if (console == null)
            {
                throw new ArgumentNullException(nameof(console));
            }

            if (host == null)
            {
                throw new ArgumentNullException(nameof(host));
            }

            var fileSystem = host.Services.GetRequiredService<IFileSystem>();

            // The relative paths used below resolve against this directory of the injected file
            // system.
            string currentDirectory = fileSystem.Directory.GetCurrentDirectory();

            console.Out.WriteLine($"This is a stub for Carthage. It was invoked in '{currentDirectory}' with arguments '{string.Join(' ', System.Environment.GetCommandLineArgs())}'");
            console.Out.WriteLine($"Copying cartfile '{Path.Combine(currentDirectory, "Cartfile.resolved")}' to '{Path.Combine(currentDirectory, "Carthage/Cartfile.resolved")}'");

            try
            {
                // `CreateDirectory` does not fail when the folder already exists, so repeated runs
                // only hit the overwrite below.
                fileSystem.Directory.CreateDirectory("Carthage");
                // Copy overwrites, so a second bootstrap in the same directory replaces the copy.
                fileSystem.File.Copy("Cartfile.resolved", Path.Combine("Carthage", "Cartfile.resolved"), true);
            }
            catch (UnauthorizedAccessException ex)
            {
                console.Error.WriteLine($"Failed to copy the Cartfile: {ex.Message}");
                return -1;
            }

            return 0;
        }
    }
}
