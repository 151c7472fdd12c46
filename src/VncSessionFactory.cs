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
    /// Provides a factory to create instances of <see cref="VncSession"/>.
    /// </summary>
    public class VncSessionFactory
    {
        /// <summary>
        /// Creates a new instance of the <see cref="IVncSession"/> class.
        /// </summary>
        /// <param name="device">The device to control.</param>
        /// <param name="password">The password a client must give.</param>
        /// <param name="webDriverAgentClient">Provides access to a running WebDriverAgent instance.</param>
        /// <param name="framebufferSource">Provides access to the framebuffer of the device.</param>
        /// <param name="loggerFactory">Provides the logger to use to log VNC events.</param>
        /// <returns>
        /// The newly created <see cref="IVncSession"/>.
        /// </returns>
        public virtual IVncSession Create(MuxerDevice device, string password, IWebDriverAgentClient webDriverAgentClient, IVncFramebufferSource framebufferSource, ILoggerFactory loggerFactory)
        {
            // password is not checked; it is passed through to VncSession as given.
            _ = device ?? throw new ArgumentNullException(nameof(device));
            _ = webDriverAgentClient ?? throw new ArgumentNullException(nameof(webDriverAgentClient));
            _ = framebufferSource ?? throw new ArgumentNullException(nameof(framebufferSource));
            _ = loggerFactory ?? throw new ArgumentNullException(nameof(loggerFactory));

            // Each call creates a fresh low-level session with its own password challenge.
            // Sessions share only the objects passed in.
            VncServerSession vncSession = new VncServerSession(new BouncyPasswordChallenge(), loggerFactory.CreateLogger<VncServerSession>());

            // We need to enforce Tight jpeg as the client only supports this (Tight zlib is not supported).
            // Without it, we get Protocol error exceptions.
            vncSession.Encoders.Clear();
            // Clearing the default encoders first leaves Tight with JPEG as the only encoding the
            // server offers.
            vncSession.Encoders.Add(new TightEncoder(vncSession) { Compression = TightCompression.JpegOnly });

            return new VncSession(vncSession, device, password, webDriverAgentClient, framebufferSource, loggerFactory.CreateLogger<VncSession>(), loggerFactory);
        }
    }
}
