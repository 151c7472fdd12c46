// Stand-in for the Dalrilor iOS VNC library: the WebDriverAgent client, the device's screen as a
// framebuffer (MJPEG and H.264 sources) and the input sent to the device, all against the stand-in
// device (see Dalrilor.Devices.iOS.Managed/StandInDevice.cs).
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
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

    /// <summary>
    /// Talks to the WebDriverAgent runner of the stand-in device: the device named by
    /// <see cref="WebDriverAgentConfiguration.DeviceName"/>, else the one device running a runner.
    /// Taps and keys are appended to the device's input list.
    /// </summary>
    public class MuxerWebDriverAgentClient : IWebDriverAgentClient
    {
        private static readonly TimeSpan ReadyTimeout = TimeSpan.FromSeconds(60);

        private readonly IManagedContext context;
        private readonly WebDriverAgentConfiguration configuration;
        private readonly ILogger logger;

        public MuxerWebDriverAgentClient(IManagedContext context, WebDriverAgentConfiguration configuration, ILogger<MuxerWebDriverAgentClient> logger)
        {
            this.context = context ?? throw new ArgumentNullException(nameof(context));
            this.configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public async Task WaitForReady(CancellationToken cancellationToken)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            while (await WebDriverAgentDevices.Find(this.context, this.configuration, cancellationToken).ConfigureAwait(false) == null)
            {
                if (watch.Elapsed > ReadyTimeout)
                {
                    throw new TimeoutException($"No WebDriverAgent runner was running within {ReadyTimeout.TotalSeconds} seconds.");
                }

                await Task.Delay(100, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task<string> GetSessionId(CancellationToken cancellationToken)
        {
            DeviceState device = await this.GetDevice(cancellationToken).ConfigureAwait(false);
            return device.WebDriverAgentRunner.SessionId;
        }

        public Task Tap(int x, int y, CancellationToken cancellationToken) => this.Send(new DeviceInput { Type = "tap", X = x, Y = y }, cancellationToken);

        public Task SendKeys(string text, CancellationToken cancellationToken) => this.Send(new DeviceInput { Type = "key", Text = text }, cancellationToken);

        private async Task Send(DeviceInput input, CancellationToken cancellationToken)
        {
            DeviceState device = await this.GetDevice(cancellationToken).ConfigureAwait(false);
            this.logger.LogDebug("Sending a {type} to {udid}", input.Type, device.Udid);
            StandInDevices.Update(device.Udid, state =>
            {
                _ = state.WebDriverAgentRunner ?? throw new IOException($"The WebDriverAgent on {device.Udid} stopped listening on port 8100.");
                input.Time = DateTimeOffset.Now;
                state.Inputs.Add(input);
            });
        }

        private async Task<DeviceState> GetDevice(CancellationToken cancellationToken)
        {
            return await WebDriverAgentDevices.Find(this.context, this.configuration, cancellationToken).ConfigureAwait(false)
                ?? throw new IOException("Could not connect to the WebDriverAgent on port 8100: no device runs a WebDriverAgent runner.");
        }
    }

    /// <summary>
    /// Finds the stand-in device whose WebDriverAgent runner the clients talk to.
    /// </summary>
    internal static class WebDriverAgentDevices
    {
        /// <summary>
        /// Returns the named device (or, with no name, the one device) that runs a runner, or null.
        /// </summary>
        public static async Task<DeviceState> Find(IManagedContext context, WebDriverAgentConfiguration configuration, CancellationToken cancellationToken)
        {
            using (IMuxerDeviceClient muxer = context.CreateMuxerDeviceClient())
            {
                var devices = (await muxer.ListDevices(cancellationToken).ConfigureAwait(false))
                    .Select(d => StandInDevices.TryLoad(d.Udid))
                    .Where(d => d != null && d.WebDriverAgentRunner != null)
                    .Where(d => string.IsNullOrEmpty(configuration.DeviceName) || d.DeviceName == configuration.DeviceName)
                    .ToList();
                if (devices.Count > 1 && string.IsNullOrEmpty(configuration.DeviceName))
                {
                    throw new InvalidOperationException("Several devices run a WebDriverAgent runner; set the device name.");
                }

                return devices.FirstOrDefault();
            }
        }

        /// <summary>
        /// The device's blank placeholder screen: white, of the given size.
        /// </summary>
        public static VncFramebuffer Screen(string name, int width, int height)
        {
            var framebuffer = new VncFramebuffer(name, width, height);
            Array.Fill(framebuffer.GetBuffer(), (byte)0xFF);
            return framebuffer;
        }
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
        /// <summary>
        /// Gets the last frame received, or null before the first.
        /// </summary>
        VncFramebuffer Framebuffer { get; }

        Task Connect(CancellationToken cancellationToken);

        void Start(bool restart);
    }

    /// <summary>
    /// Receives the screen from the MJPEG port 9100 of the device's WebDriverAgent runner. The
    /// stand-in device's frames are its blank placeholder screen, checked twice a second.
    /// </summary>
    public class MuxerMjpegClient : IMjpegClient, IDisposable
    {
        private readonly IManagedContext context;
        private readonly WebDriverAgentConfiguration configuration;
        private readonly ILogger logger;
        private readonly CancellationTokenSource stopping = new CancellationTokenSource();
        private string udid;

        public MuxerMjpegClient(IManagedContext context, WebDriverAgentConfiguration configuration, ILogger<MuxerMjpegClient> logger)
        {
            this.context = context ?? throw new ArgumentNullException(nameof(context));
            this.configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public VncFramebuffer Framebuffer { get; private set; }

        public async Task Connect(CancellationToken cancellationToken)
        {
            DeviceState device = await WebDriverAgentDevices.Find(this.context, this.configuration, cancellationToken).ConfigureAwait(false)
                ?? throw new IOException("Could not connect to the MJPEG server on port 9100: no device runs a WebDriverAgent runner.");
            this.udid = device.Udid;
        }

        /// <summary>
        /// Receives the first frame, then keeps receiving in the background; when the runner stops,
        /// waits for it to come back if <paramref name="restart"/> is set, else stops.
        /// </summary>
        public void Start(bool restart)
        {
            _ = this.udid ?? throw new InvalidOperationException("Connect must be called before Start.");
            if (!this.Receive())
            {
                throw new IOException("The MJPEG server on port 9100 closed the connection.");
            }

            _ = Task.Run(async () =>
            {
                while (!this.stopping.IsCancellationRequested && (this.Receive() || restart))
                {
                    await Task.Delay(500, this.stopping.Token).ConfigureAwait(false);
                }

                this.logger.LogInformation("The MJPEG stream of {udid} ended.", this.udid);
            });
        }

        public void Dispose() => this.stopping.Cancel();

        private bool Receive()
        {
            DeviceState state = StandInDevices.IsRunning ? StandInDevices.TryLoad(this.udid) : null;
            if (state == null || state.WebDriverAgentRunner == null)
            {
                return false;
            }

            if (this.Framebuffer?.Width != state.ScreenWidth || this.Framebuffer?.Height != state.ScreenHeight)
            {
                this.Framebuffer = WebDriverAgentDevices.Screen(state.DeviceName, state.ScreenWidth, state.ScreenHeight);
            }

            return true;
        }
    }

    public class MjpegFramebufferSource : IVncFramebufferSource
    {
        private readonly IMjpegClient client;

        public MjpegFramebufferSource(IMjpegClient client)
        {
            this.client = client ?? throw new ArgumentNullException(nameof(client));
        }

        public bool SupportsResizing => false;

        public VncFramebuffer GetFramebuffer() => this.client.Framebuffer;

        public ExtendedDesktopSizeStatus SetDesktopSize(int width, int height) => ExtendedDesktopSizeStatus.ResizeProhibited;
    }

    /// <summary>
    /// The screen from the mirror's video stream. The stand-in stream carries only its parameter
    /// set, the frame size (two big-endian 32-bit numbers); each one gives a blank frame of that size.
    /// </summary>
    public class H264FramebufferSource : IVncFramebufferSource
    {
        private readonly ValeriaContext context;
        private VncFramebuffer framebuffer;

        public H264FramebufferSource(ValeriaContext context)
        {
            this.context = context ?? throw new ArgumentNullException(nameof(context));
            _ = context.VideoStream ?? throw new InvalidOperationException("The mirror context has no video stream; ScreenMirrorClient.ConfigureContext sets it up.");
            Task.Factory.StartNew(this.Decode, TaskCreationOptions.LongRunning);
        }

        public bool SupportsResizing => false;

        public VncFramebuffer GetFramebuffer() => this.framebuffer;

        public ExtendedDesktopSizeStatus SetDesktopSize(int width, int height) => ExtendedDesktopSizeStatus.ResizeProhibited;

        private void Decode()
        {
            byte[] size = new byte[8];
            try
            {
                while (true)
                {
                    this.context.VideoStream.ReadExactly(size);
                    string name = StandInDevices.TryLoad(this.context.Udid)?.DeviceName ?? this.context.Udid;
                    this.framebuffer = WebDriverAgentDevices.Screen(name, BinaryPrimitives.ReadInt32BigEndian(size), BinaryPrimitives.ReadInt32BigEndian(size.AsSpan(4)));
                }
            }
            catch (Exception ex) when (ex is EndOfStreamException || ex is ObjectDisposedException)
            {
            }
        }
    }

    /// <summary>
    /// Types the text of each pressed key on the device; keys without text are left out.
    /// </summary>
    public class RemoteKeyboard : IVncRemoteKeyboard
    {
        private readonly IWebDriverAgentClient client;
        private readonly ILogger logger;

        public RemoteKeyboard(IWebDriverAgentClient client, ILogger logger)
        {
            this.client = client ?? throw new ArgumentNullException(nameof(client));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public void HandleKeyEvent(object sender, KeyChangedEventArgs e)
        {
            string text = e.Keysym switch
            {
                0xFF08 => "\b",
                0xFF09 => "\t",
                0xFF0D or 0xFF8D => "\n",
                0xFF1B => "\u001b",
                0xFFFF => "\u007f",
                (>= 0x20 and <= 0x7E) or (>= 0xA0 and <= 0xFF) => ((char)e.Keysym).ToString(),
                >= 0x01000100 and <= 0x0110FFFF => char.ConvertFromUtf32(e.Keysym - 0x01000000),
                _ => null,
            };
            if (!e.Pressed || text == null)
            {
                return;
            }

            try
            {
                this.client.SendKeys(text, CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidOperationException)
            {
                this.logger.LogWarning("Could not send the key {keysym:X}: {message}", e.Keysym, ex.Message);
            }
        }
    }

    /// <summary>
    /// Taps the device where button 1 is pressed.
    /// </summary>
    public class RemoteController : IVncRemoteController
    {
        private readonly IWebDriverAgentClient client;
        private readonly ILogger logger;
        private int pressedButtons;

        public RemoteController(IWebDriverAgentClient client, ILogger logger)
        {
            this.client = client ?? throw new ArgumentNullException(nameof(client));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public void HandleTouchEvent(object sender, PointerChangedEventArgs e)
        {
            bool pressed = (e.PressedButtons & 1) != 0 && (this.pressedButtons & 1) == 0;
            this.pressedButtons = e.PressedButtons;
            if (!pressed)
            {
                return;
            }

            try
            {
                this.client.Tap(e.X, e.Y, CancellationToken.None).GetAwaiter().GetResult();
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidOperationException)
            {
                this.logger.LogWarning("Could not tap at {x}, {y}: {message}", e.X, e.Y, ex.Message);
            }
        }
    }
}
