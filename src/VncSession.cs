using Microsoft.Extensions.Logging;
using Dalrilor.Devices.iOS.Managed;
using Dalrilor.Vnc;
using Dalrilor.Vnc.iOS;
using RemoteViewing.Vnc;
using RemoteViewing.Vnc.Server;
using System;

namespace XcuitRunner
{
    /// <summary>
    /// Handles a single remote VNC session.
    /// </summary>
    internal class VncSession : VncSessionBase
    {
        private readonly ILoggerFactory loggerFactory;
        private readonly string password;

        /// <summary>
        /// Initializes a new instance of the <see cref="VncSession"/> class.
        /// </summary>
        /// <param name="vncServerSession">The <see cref="IVncServerSession"/> which handles the low-level VNC communication.</param>
        /// <param name="device">The device to control.</param>
        /// <param name="password">The password a client must give.</param>
        /// <param name="webDriverAgentClient">Provides access to a running WebDriverAgent server instance.</param>
        /// <param name="framebufferSource">Provides access to the framebuffer of the device.</param>
        /// <param name="logger">The logger to use when logging messages.</param>
        /// <param name="loggerFactory">The logger factory to use when creating loggers.</param>
        public VncSession(IVncServerSession vncServerSession, MuxerDevice device, string password, IWebDriverAgentClient webDriverAgentClient, IVncFramebufferSource framebufferSource, ILogger<VncSession> logger, ILoggerFactory loggerFactory)
            : base(logger, vncServerSession)
        {
            this.Device = device ?? throw new ArgumentNullException(nameof(device));
            // Stored as given. CreateVncConnection turns it into a char array on every
            // authentication attempt.
            this.password = password;
            this.WebDriverAgentClient = webDriverAgentClient ?? throw new ArgumentNullException(nameof(webDriverAgentClient));
            this.FramebufferSource = framebufferSource ?? throw new ArgumentNullException(nameof(framebufferSource));
            this.loggerFactory = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));
        }

        /// <summary>
        /// Gets the device controlled through this VNC session.
        /// </summary>
        public MuxerDevice Device { get; }

        /// <summary>
        /// Gets the WebDriverAgent client.
        /// </summary>
        public IWebDriverAgentClient WebDriverAgentClient { get; }

        /// <summary>
        /// Gets the framebuffer source.
        /// </summary>
        public IVncFramebufferSource FramebufferSource { get; }

        /// <summary>
        /// Creates a new <see cref="VncConnection"/>.
        /// </summary>
        /// <param name="e">Event arguments which can be used to authenticate against the VNC connection.</param>
        /// <returns>The newly created <see cref="VncConnection"/>.</returns>
        protected override VncConnection CreateVncConnection(PasswordProvidedEventArgs e)
        {
            // Runs once per client password attempt. A null return is this method's result for a
            // rejected password.
            this.Logger.LogInformation($"Attempting to authenticate as device {Device.Udid}");

            // Only a true result from Accept leads to a connection; anything else ends with null.
            if (!e.Accept(this.password.ToCharArray()))
            {
                this.Logger.LogWarning($"Failed to authenticate as device {Device.Udid}");
                return null;
            }

            // The keyboard is not wrapped in the resize layer, since key input carries no screen
            // coordinates.
            RemoteKeyboard remoteKeyboard = new RemoteKeyboard(this.WebDriverAgentClient, this.loggerFactory.CreateLogger<RemoteKeyboard>());

            RemoteController remoteController = new RemoteController(this.WebDriverAgentClient, this.loggerFactory.CreateLogger<RemoteController>());

            //
            // The framebuffer from WebDriverAgent is quite high resolution. Even an iPhone 7 is returning 750x1334 pixels and
            // framebuffer updates are between 200 and 300 KB, which is *way* too high for a typical VNC connection. So, by default
            // we resize the framebuffer by 50%, which gives more acceptable results.
            //

            ResizableFramebufferSource smallerFramebuffer = new ResizableFramebufferSource(this.FramebufferSource, 0.5f, 0.5f);
            // The controller is bound to the resized framebuffer so client pointer positions,
            // given on the half-size image, map back to device pixels. At 0.5 scale a click at
            // (100, 200) corresponds to (200, 400) on the device.
            ResizableRemoteController smallerRemoteController = new ResizableRemoteController(remoteController, smallerFramebuffer);

            // The framebuffer and the controller handed out must share the same scale, or pointer
            // positions drift from what the client sees.
            return new VncConnection(smallerFramebuffer, remoteKeyboard, smallerRemoteController);
        }
    }
}
