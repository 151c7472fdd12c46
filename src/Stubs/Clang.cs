/*
 * Registers a subcommand literally named `--version` whose handler writes one fixed version line
 * to the supplied console and returns 0. Any other input falls to the default parser handling,
 * with its output sent to the same console.
 */
using System;
using System.CommandLine;
using System.CommandLine.Binding;
using System.CommandLine.Builder;
using System.CommandLine.Invocation;
using System.CommandLine.IO;
using System.CommandLine.Parsing;
using System.Threading.Tasks;

namespace XcuitRunner.Stubs
{
    public class Clang
    {
        public Clang()
        {
        }

        public Task<int> Run(string[] args, IConsole console)
        {
            var versionCommand = new Command("--version");
            versionCommand.Handler = CommandHandler.Create<IConsole>(this.Execute);

            var commandLineBuilder = new CommandLineBuilder();
            commandLineBuilder.AddCommand(versionCommand);
            commandLineBuilder.UseDefaults();
            commandLineBuilder.ConfigureConsole((BindingContext ctx) =>
            {
                return console;
            });

            // The task yields 0 from `Execute`, or the parser's own exit code for unrecognised
            // input.
            return commandLineBuilder.Build().InvokeAsync(args);
        }

        public virtual int Execute(IConsole console)
        {
            if (console == null)
            {
                throw new ArgumentNullException(nameof(console));
            }

            console.Out.WriteLine("Apple clang version 13.0.0 (clang-1300.0.0.0)");
            return 0;
        }
    }
}
