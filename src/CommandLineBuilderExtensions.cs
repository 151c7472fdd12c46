/*
 * Adds helpers to the System.CommandLine builder. One adds a command set up through a configure
 * callback. Another adds a --machineId option whose middleware prints the computer identifier and
 * stops the pipeline. A third adds middleware that prints the tool name, version and machine
 * identifier before passing control to the next step.
 */
using Dalrilor.iOS;
using Dalrilor.iOS.CodeSigning;
using System;
using System.CommandLine;
using System.CommandLine.Builder;
using System.CommandLine.IO;
using System.CommandLine.Invocation;
using System.CommandLine.Parsing;
using System.Threading.Tasks;

namespace XcuitRunner
{
    static class CommandLineBuilderExtensions
    {
        public static Command AddCommand(this CommandLineBuilder builder, string name, Action<Command> configure)
        {
            Command command = new Command(name);
            // Configure runs before registration, so subcommands and options added in the callback
            // are already on the command when the builder receives it.
            configure(command);
            builder.AddCommand(command);

            return command;
        }

        public static CommandLineBuilder UseMachineIdOption(this CommandLineBuilder builder)
        {
            // Checking the alias stops repeated calls from adding a second --machineId option and
            // middleware.
            if (builder.Command.Children.GetByAlias("--machineId") != null)
            {
                // Already added
                return builder;
            }

            Option machineIdOption = new Option("--machineId", "Show the Dalrilor machine identifier");

            builder.AddOption(machineIdOption);
            builder.UseMiddleware(async (context, next) =>
            {
                if (context.ParseResult.HasOption(machineIdOption))
                {
                    // Because next is not called here, the pipeline ends and the command's own
                    // handler does not run.
                    context.Console.Out.WriteLine(Dalrilor.Common.Licensing.ComputerId.CalculateComputerId());
                }
                else
                {
                    await next(context).ConfigureAwait(false);
                }
            }, MiddlewareOrder.Configuration);

            return builder;
        }

        public static CommandLineBuilder WriteHeader(this CommandLineBuilder builder, string toolName)
        {
            builder.UseMiddleware(async (context, next) =>
            {
                context.Console.Out.WriteLine("Dalrilor " + toolName + ", version " + ThisAssembly.AssemblyInformationalVersion);
                context.Console.Out.WriteLine("Machine ID: " + Dalrilor.Common.Licensing.ComputerId.CalculateComputerId());

                await next(context).ConfigureAwait(false);
            });

            return builder;
        }
    }
}
