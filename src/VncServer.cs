using Microsoft.Extensions.Logging;
using Dalrilor.Common.IO;
using Dalrilor.Vnc;
using Dalrilor.Vnc.iOS;
using RemoteViewing.Vnc;
using RemoteViewing.Vnc.Server;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace XcuitRunner
{
    /// <summary>
    /// Represents a remote VNC server which can be used to remotely control an iOS device.
    /// </summary>
    internal class VncServer : IVncServer, IDisposable
    {
        private readonly int vncServerPort;
        private readonly ILogger logger;
        private readonly ILoggerFactory loggerFactory;
        private readonly IWebDriverAgentClient webDriverAgentClient;
        private readonly IVncFramebufferSource framebufferSource;
        private readonly Dalrilor.Devices.iOS.Managed.MuxerDevice device;
        private readonly string password;
        private readonly ITcpServerFactory tcpServerFactory;
        private readonly VncSessionFactory vncSessionFactory;

        private CancellationTokenSource vncCancellationToken;
        private Task vncTask;
        private ITcpServer vncListener;

        /// <summary>
        /// Initializes a new instance of the <see cref="VncServer"/> class.
        /// </summary>
        /// <param name="configuration">The configuration which defines how to start the VNC server.</param>
        /// <param name="webDriverAgentClient">Provides access to a running WebDriverAgent instance.</param>
        /// <param name="framebufferSource">Provides access to the framebuffer of the device.</param>
        /// <param name="logger">The logger to use to log messages.</param>
        /// <param name="loggerFactory">The logger factory to use to create loggers.</param>
        /// <param name="tcpServerFactory">The TCP server factory to use to create TCP listeners.</param>
        /// <param name="vncSessionFactory">The VNC session to use to create VNC sessions.</param>
        public VncServer(XcuitrunnerConfiguration configuration, IWebDriverAgentClient webDriverAgentClient, IVncFramebufferSource framebufferSource, ILogger<VncServer> logger, ILoggerFactory loggerFactory, ITcpServerFactory tcpServerFactory, VncSessionFactory vncSessionFactory)
        {
            this.device = configuration?.Device ?? throw new ArgumentNullException(nameof(configuration));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));

            // configuration is already known to be non-null here. These checks require Options and
            // VncServerPort to be set, and a missing value is reported against configuration.
            if (configuration == null || configuration.Options == null || configuration.Options.VncServerPort == null)
            {
                throw new ArgumentNullException(nameof(configuration));
            }

            this.vncServerPort = configuration.Options.VncServerPort.Value;
            // The password is passed on unchecked; each VncSession compares client passwords
            // against it.
            this.password = configuration.VncPassword;
            this.loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
            this.webDriverAgentClient = webDriverAgentClient ?? throw new ArgumentNullException(nameof(webDriverAgentClient));
            this.framebufferSource = framebufferSource ?? throw new ArgumentNullException(nameof(framebufferSource));
            this.tcpServerFactory = tcpServerFactory ?? throw new ArgumentNullException(nameof(tcpServerFactory));
            this.vncSessionFactory = vncSessionFactory ?? throw new ArgumentNullException(nameof(vncSessionFactory));
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="VncServer"/> class.
        /// </summary>
        protected VncServer()
        {
        }

        private readonly Collection<IVncSession> vncSessions = new Collection<IVncSession>();

        /// <summary>
        /// Gets an event that is set whenever a client instance connects to this <see cref="VncServer"/>.
        /// </summary>
        public AsyncManualResetEvent ClientConnected { get; } = new AsyncManualResetEvent();

        /// <summary>
        /// Gets the TCP endpoint of the VNC server.
        /// </summary>
        public virtual IPEndPoint EndPoint => this.vncListener?.EndPoint;

        /// <summary>
        /// Gets a value indicating whether the VNC server is running.
        /// </summary>
        public bool Running => this.vncTask != null && !this.vncTask.IsCompleted;

        /// <summary>
        /// Starts the VNC server.
        /// </summary>
        public virtual void Start()
        {
            // The listener must exist and be started before VncTask runs, because the accept loop
            // reads this.vncListener.
            this.vncListener = this.tcpServerFactory.Create(vncServerPort);
            this.vncListener.Start();
            this.vncCancellationToken = new CancellationTokenSource();
            // VncTask returns to this caller at its first await, so Start does not block on the
            // accept loop.
            this.vncTask = VncTask(this.vncCancellationToken.Token);
        }

        /// <summary>
        /// Stops the VNC server.
        /// </summary>
        public virtual void Dispose()
        {
            // vncTask doubles as the started flag, so a Dispose before Start, or a second Dispose,
            // does nothing.
            if (this.vncTask != null)
            {
                // Cancelling only stops the loop at its next check between connections. The
                // listener is stopped right after.
                this.vncCancellationToken.Cancel();
                this.vncListener.Stop();
                // Clearing the fields makes Running false and EndPoint null.
                this.vncCancellationToken = null;
                this.vncTask = null;
                this.vncListener = null;
            }
        }

        private async Task VncTask(CancellationToken cancellationToken)
        {
            // Forces everything after this point to run asynchronously, so Start returns
            // immediately.
            await Task.Yield();

            // The token is checked only between connections; the accept call itself is not given
            // the token.
            while (!cancellationToken.IsCancellationRequested)
            {
                Stream stream = await this.vncListener.AcceptTcpClientAsync().ConfigureAwait(false);
                IVncSession vncSession = this.vncSessionFactory.Create(this.device, this.password, this.webDriverAgentClient, this.framebufferSource, this.loggerFactory);
                vncSession.Start(stream);
                this.vncSessions.Add(vncSession);

                // Set on every connection and never reset in this class.
                this.ClientConnected.Set();
            }
        }
    }
}
