/*
 * Serves a device screen over VNC through the native LibVncServer. The constructor builds keyboard
 * and pointer handlers that send input through the WebDriverAgent client, and passes them to
 * LibVncServer together with the framebuffer source and the logger. It then subscribes to the
 * server's password event. Start listens on the loopback address at the configured port, and each
 * password request is answered from the Password property.
 */
using Dalrilor.Vnc.iOS;
using System;
using System.Net;
using Microsoft.Extensions.Logging;

namespace XcuitRunner
{
    using RemoteViewing.LibVnc;
    using RemoteViewing.Vnc;
    using RemoteViewing.Vnc.Server;

    internal class NativeVncServer : IVncServer, IDisposable
    {
        private readonly LibVncServer server;
        private readonly ILogger logger;
        private readonly ILoggerFactory loggerFactory;
        private readonly IWebDriverAgentClient webDriverAgentClient;
        private readonly IVncFramebufferSource framebufferSource;
        private readonly IVncRemoteKeyboard remoteKeyboard;
        private readonly IVncRemoteController remoteController;
        private readonly int vncServerPort;

        public NativeVncServer(
            XcuitrunnerConfiguration configuration,
            IWebDriverAgentClient webDriverAgentClient,
            IVncFramebufferSource framebufferSource,
            ILogger<NativeVncServer> logger,
            ILoggerFactory loggerFactory)
        {
            // A missing configuration, a missing options block and a missing VNC port are all
            // reported as ArgumentNullException on configuration, because the port has no default
            // here.
            if (configuration == null || configuration.Options == null || !configuration.Options.VncServerPort.HasValue)
            {
                throw new ArgumentNullException(nameof(configuration));
            }

            if (logger == null)
            {
                throw new ArgumentNullException(nameof(logger));
            }

            this.vncServerPort = configuration.Options.VncServerPort.Value;
            this.Password = configuration.VncPassword;
            this.loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
            this.webDriverAgentClient = webDriverAgentClient ?? throw new ArgumentNullException(nameof(webDriverAgentClient));
            // The keyboard and the pointer controller are given the same WebDriverAgent client
            // instance, so all remote input goes through that one client.
            this.remoteKeyboard = new RemoteKeyboard(this.webDriverAgentClient, loggerFactory.CreateLogger<RemoteKeyboard>());
            this.remoteController = new RemoteController(this.webDriverAgentClient, loggerFactory.CreateLogger<RemoteController>());
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.framebufferSource = framebufferSource ?? throw new ArgumentNullException(nameof(framebufferSource));

            this.server = new LibVncServer(
                this.framebufferSource,
                this.remoteKeyboard,
                this.remoteController,
                this.logger);
            this.server.PasswordProvided += this.OnPasswordProvided;
        }

        public IPEndPoint EndPoint => new IPEndPoint(IPAddress.Loopback, this.vncServerPort);

        /// <summary>
        /// Read anew on every password request, so a change made after Start applies to later
        /// connections.
        /// </summary>
        internal string Password { get; set; }

        public void Start()
        {
            // Can be called only once the constructor has wired the password handler, so every
            // connection is checked against the password.
            this.server.Start(this.EndPoint);
        }

        public void Dispose()
        {
            this.server.Dispose();
        }

        private void OnPasswordProvided(object sender, PasswordProvidedEventArgs e)
        {
            // The handler does no check of its own; it passes the configured password, as
            // characters, to e.Accept.
            e.Accept(this.Password.ToCharArray());
        }
    }
}
