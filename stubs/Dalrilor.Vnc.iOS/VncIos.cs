// Stand-in for the Dalrilor iOS VNC library: the WebDriverAgent client, the device's screen as a
// framebuffer (MJPEG and H.264 sources) and the input sent to the device, all against the stand-in
// device (see Dalrilor.Devices.iOS.Managed/StandInDevice.cs).
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Dalrilor.Devices.iOS.Managed;
using Dalrilor.Devices.iOS.XcuiTest;
using Dalrilor.iOS.QuickTime;
using Microsoft.Extensions.Logging;
using RemoteViewing.Vnc;

namespace Dalrilor.Vnc.iOS
{
    public class WebDriverAgentConfiguration
    {
        public string DeviceName { get; set; }
    }

    public interface IWebDriverAgentClient
    {
        Task WaitForReady(CancellationToken cancellationToken);

        Task<string> GetSessionId(CancellationToken cancellationToken);

        Task Tap(int x, int y, CancellationToken cancellationToken);

        Task SendKeys(string text, CancellationToken cancellationToken);
    }

    public class MuxerWebDriverAgentClient : IWebDriverAgentClient
    {
        public MuxerWebDriverAgentClient(IManagedContext context, WebDriverAgentConfiguration configuration, ILogger<MuxerWebDriverAgentClient> logger)
        {
            throw new NotImplementedException("Dalrilor.Vnc.iOS: MuxerWebDriverAgentClient");
        }

        public Task WaitForReady(CancellationToken cancellationToken) => throw new NotImplementedException("Dalrilor.Vnc.iOS: MuxerWebDriverAgentClient");

        public Task<string> GetSessionId(CancellationToken cancellationToken) => throw new NotImplementedException("Dalrilor.Vnc.iOS: MuxerWebDriverAgentClient");

        public Task Tap(int x, int y, CancellationToken cancellationToken) => throw new NotImplementedException("Dalrilor.Vnc.iOS: MuxerWebDriverAgentClient");

        public Task SendKeys(string text, CancellationToken cancellationToken) => throw new NotImplementedException("Dalrilor.Vnc.iOS: MuxerWebDriverAgentClient");
    }

    /// <summary>
    /// A WebDriverAgent client over a TCP endpoint.
    /// </summary>
    public class WebDriverAgentClient : ITestServerClient
    {
        public WebDriverAgentClient(IPEndPoint endPoint, ILogger logger)
        {
            this.EndPoint = endPoint;
        }

        public IPEndPoint EndPoint { get; }
    }

    public interface IMjpegClient
    {
        Task Connect(CancellationToken cancellationToken);

        void Start(bool restart);
    }

    public class MuxerMjpegClient : IMjpegClient
    {
        public Task Connect(CancellationToken cancellationToken) => throw new NotImplementedException("Dalrilor.Vnc.iOS: MuxerMjpegClient");

        public void Start(bool restart) => throw new NotImplementedException("Dalrilor.Vnc.iOS: MuxerMjpegClient");
    }

    public class MjpegFramebufferSource : IVncFramebufferSource
    {
        public MjpegFramebufferSource(IMjpegClient client)
        {
            throw new NotImplementedException("Dalrilor.Vnc.iOS: MjpegFramebufferSource");
        }

        public bool SupportsResizing => false;

        public VncFramebuffer GetFramebuffer() => throw new NotImplementedException("Dalrilor.Vnc.iOS: MjpegFramebufferSource");

        public ExtendedDesktopSizeStatus SetDesktopSize(int width, int height) => ExtendedDesktopSizeStatus.ResizeProhibited;
    }

    public class H264FramebufferSource : IVncFramebufferSource
    {
        public H264FramebufferSource(ValeriaContext context)
        {
            throw new NotImplementedException("Dalrilor.Vnc.iOS: H264FramebufferSource");
        }

        public bool SupportsResizing => false;

        public VncFramebuffer GetFramebuffer() => throw new NotImplementedException("Dalrilor.Vnc.iOS: H264FramebufferSource");

        public ExtendedDesktopSizeStatus SetDesktopSize(int width, int height) => ExtendedDesktopSizeStatus.ResizeProhibited;
    }

    public class RemoteKeyboard : IVncRemoteKeyboard
    {
        public RemoteKeyboard(IWebDriverAgentClient client, ILogger logger)
        {
            throw new NotImplementedException("Dalrilor.Vnc.iOS: RemoteKeyboard");
        }

        public void HandleKeyEvent(object sender, KeyChangedEventArgs e) => throw new NotImplementedException("Dalrilor.Vnc.iOS: RemoteKeyboard");
    }

    public class RemoteController : IVncRemoteController
    {
        public RemoteController(IWebDriverAgentClient client, ILogger logger)
        {
            throw new NotImplementedException("Dalrilor.Vnc.iOS: RemoteController");
        }

        public void HandleTouchEvent(object sender, PointerChangedEventArgs e) => throw new NotImplementedException("Dalrilor.Vnc.iOS: RemoteController");
    }
}
