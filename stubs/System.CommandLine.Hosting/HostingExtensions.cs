// Stand-in for System.CommandLine.Hosting, which the package registry does not serve.
// UseHost builds a plain generic host around each invocation and makes it bindable in handlers.
using System.CommandLine.Builder;
using System.CommandLine.Invocation;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace System.CommandLine.Hosting
{
    public static class HostingExtensions
    {
        public static CommandLineBuilder UseHost(this CommandLineBuilder builder, Action<IHostBuilder> configureHost)
        {
            return builder.UseMiddleware(async (context, next) =>
            {
                var hostBuilder = new HostBuilder();
                hostBuilder.Properties[typeof(InvocationContext)] = context;
                hostBuilder.ConfigureServices(services => services.AddSingleton(context.Console).AddSingleton<IHostLifetime, InvocationLifetime>());
                configureHost?.Invoke(hostBuilder);

                using (IHost host = hostBuilder.Build())
                {
                    context.BindingContext.AddService(typeof(IHost), _ => host);
                    await host.StartAsync().ConfigureAwait(false);
                    try
                    {
                        await next(context).ConfigureAwait(false);
                    }
                    finally
                    {
                        await host.StopAsync().ConfigureAwait(false);
                    }
                }
            });
        }

        /// <summary>
        /// The invocation owns the process: unlike the console lifetime, this one leaves CTRL-C and
        /// SIGTERM to the program.
        /// </summary>
        private sealed class InvocationLifetime : IHostLifetime
        {
            public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

            public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        }
    }
}
