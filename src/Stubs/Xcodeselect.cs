/*
 * Answers xcode-select --print-path with a developer directory derived from where this assembly is
 * loaded; no other command is defined.
 */
using System;
using System.CommandLine;
using System.CommandLine.Builder;
using System.CommandLine.IO;
using System.CommandLine.Invocation;
using System.CommandLine.Parsing;
using System.IO;
using System.Threading.Tasks;

namespace XcuitRunner.Stubs
{
    /// <summary>
    /// Provides a stub for Xcode's xcode-select command.
    /// </summary>
    public class Xcodeselect
    {
        public Task<int> Run(string[] args, IConsole console)
        {
            var builder = new CommandLineBuilder()
                .AddCommand(new Command("--print-path")
                {
                    Handler = CommandHandler.Create<IConsole>(this.PrintPath)
                })
                .UseDefaults()
                .ConfigureConsole(ctx =>
                {
                    return console;
                });

            return builder.Build().InvokeAsync(args);
        }

        public virtual void PrintPath(IConsole console)
        {
            if (console == null)
            {
                throw new ArgumentNullException(nameof(console));
            }

            // The output is the assembly's directory plus Contents/Developer, joined with the
            // platform separator. An assembly at /opt/runner/XcuitRunner.dll, for example, prints
            // /opt/runner/Contents/Developer.
            string developerDirectory = Path.GetDirectoryName(typeof(Xcodeselect).Assembly.Location);

            developerDirectory = Path.Combine(developerDirectory, "Contents", "Developer");
            console.Out.WriteLine(developerDirectory);
        }
    }
}
