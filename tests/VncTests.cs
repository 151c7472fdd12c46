/*
 * Checks the VNC server end to end and ResizableFramebufferSource on its own. The theory builds
 * the services the "run" command would, starts the server on a free port, then acts as an RFB 3.8
 * client by hand: it authenticates with DES, reads the server init, requests one Tight-encoded
 * update, decodes its JPEG with libturbojpeg and sends a click and a key press, expecting both
 * recorded in the device's JSON file. The fact drives ResizableFramebufferSource with a fixed 4×2
 * framebuffer and a recording controller to check scaling and pointer mapping.
 */
using System;
using System.Buffers.Binary;
using System.CommandLine;
using System.CommandLine.IO;
using System.CommandLine.Parsing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Dalrilor.Common.FFmpeg;
using Dalrilor.Devices.iOS.Managed;
using Dalrilor.iOS.QuickTime;
using Dalrilor.iOS.ScreenMirror;
using Dalrilor.Vnc.iOS;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using RemoteViewing.Vnc;
using Xunit;

namespace XcuitRunner.Tests
{
    public class VncTests
    {
        /// <summary>
        /// Loaded through P/Invoke by DecodeJpeg, so the theory needs this library on the machine.
        /// </summary>
        private const string TurboJpeg = "libturbojpeg.so.0";

        /// <summary>
        /// Builds the VNC server from the services of Program.ConfigureServices for "run --vnc ...",
        /// the way XcuitRunner.Run starts it once WebDriverAgent runs, and talks to it as a client.
        /// The managed server and the MJPEG or H.264 source serve half the screen; --libvnc serves
        /// the source as it is.
        /// </summary>
        [Theory]
        [InlineData(2, "--vnc")]
        [InlineData(2, "--vnc", "--h264")]
        [InlineData(1, "--vnc", "--libvnc")]
        public async Task VncServerServesTheDeviceScreenAndSendsInputToIt(int scale, params string[] args)
        {
            using var folder = new DeviceFolder();
            folder.AddDevice();
            // Records a process with the WebDriverAgent runner bundle identifier on the device
            // before the services start.
            StandInDevices.Update(DeviceFolder.Udid, state => state.Processes.Add(new DeviceProcess { Pid = 1, BundleIdentifier = "com.facebook.WebDriverAgentRunner.xctrunner", SessionId = Guid.NewGuid().ToString("D").ToUpperInvariant() }));

            // Binding port 0 lets the system pick a free port; the listener is stopped so the VNC
            // server can bind that same port through --vncPort.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();

            using ServiceProvider provider = await StartVncServer(DeviceFolder.Udid, args.Concat(new[] { "--vncPort", port.ToString() }).ToArray());
            Assert.Equal(port, provider.GetRequiredService<IVncServer>().EndPoint.Port);

            // The device UDID as password must fail; RFB 3.8 then sends result 1 followed by a
            // length-prefixed reason string.
            var (refused, refusal) = Connect(port, DeviceFolder.Udid);
            Assert.Equal(1u, refusal);
            Assert.Equal("Authentication failed", Encoding.ASCII.GetString(Read(refused, (int)BinaryPrimitives.ReadUInt32BigEndian(Read(refused, 4)))));

            var (stream, result) = Connect(port, provider.GetRequiredService<XcuitrunnerConfiguration>().VncPassword);
            Assert.Equal(0u, result);
            // ClientInit with the shared flag set; the server answers with a 24-byte ServerInit:
            // width, height, a 16-byte pixel format and the name length at offset 20.
            stream.WriteByte(1);
            byte[] serverInit = Read(stream, 24);
            int width = BinaryPrimitives.ReadUInt16BigEndian(serverInit);
            int height = BinaryPrimitives.ReadUInt16BigEndian(serverInit.AsSpan(2));
            // The device reports 750×1334, so with scale 2 the client sees 375×667, while --libvnc
            // keeps the full size.
            Assert.Equal((750 / scale, 1334 / scale), (width, height));
            // Pixel format: 32 bits per pixel, depth 24, big-endian flag 0, true colour 1.
            Assert.Equal(new byte[] { 32, 24, 0, 1 }, serverInit.AsSpan(4, 4).ToArray());
            Assert.Equal("Test iPhone", Encoding.UTF8.GetString(Read(stream, (int)BinaryPrimitives.ReadUInt32BigEndian(serverInit.AsSpan(20)))));

            // SetEncodings with one encoding, Tight (7), then a non-incremental
            // FramebufferUpdateRequest for the whole screen.
            stream.Write(new byte[] { 2, 0, 0, 1, 0, 0, 0, 7 });
            stream.Write(new byte[] { 3, 0, 0, 0, 0, 0, (byte)(width >> 8), (byte)width, (byte)(height >> 8), (byte)height });
            // The reply is the 4-byte update header with one rectangle, the rectangle's x, y,
            // width, height and encoding, then the Tight compression-control byte, where 0x90
            // selects JPEG.
            byte[] update = Read(stream, 17);
            Assert.Equal(1, update[3]);
            Assert.Equal((width, height, 7), (BinaryPrimitives.ReadUInt16BigEndian(update.AsSpan(8)), BinaryPrimitives.ReadUInt16BigEndian(update.AsSpan(10)), BinaryPrimitives.ReadInt32BigEndian(update.AsSpan(12))));
            Assert.Equal(0x90, update[16]);
            // Tight sends the JPEG length seven bits per byte, low bits first, with the high bit
            // set when another byte follows; e.g. 0x90 0x4E gives 0x10 + (0x4E << 7) = 10000.
            int length = 0;
            for (int shift = 0, b = 0x80; (b & 0x80) != 0; shift += 7)
            {
                b = stream.ReadByte();
                length |= (b & 0x7F) << shift;
            }

            byte[] pixels = DecodeJpeg(Read(stream, length), width, height);
            // Only the first pixel's red, green and blue are checked, against near-white to allow
            // for JPEG loss.
            Assert.True(pixels.Take(3).All(c => c >= 250), "The placeholder screen is white.");

            // PointerEvent with button 1 down then up at (100, 200), then KeyEvent down and up for
            // 'a'.
            stream.Write(new byte[] { 5, 1, 0, 100, 0, 200 });
            stream.Write(new byte[] { 5, 0, 0, 100, 0, 200 });
            stream.Write(new byte[] { 4, 1, 0, 0, 0, 0, 0, (byte)'a' });
            stream.Write(new byte[] { 4, 0, 0, 0, 0, 0, 0, (byte)'a' });
            JArray inputs = null;
            // Input reaches the device file asynchronously, so it is polled every 50 ms, up to 100
            // times (about five seconds), until two inputs appear.
            for (int i = 0; i < 100 && (inputs == null || inputs.Count < 2); i++)
            {
                await Task.Delay(50);
                inputs = (JArray)folder.ReadDevice()["Inputs"];
            }

            Assert.Equal(2, inputs.Count);
            // Coordinates are scaled back to the device screen: with scale 2 the click at (100,
            // 200) lands at (200, 400); each press-release pair is recorded as one input.
            Assert.Equal(("tap", 100 * scale, 200 * scale), ((string)inputs[0]["Type"], (int)inputs[0]["X"], (int)inputs[0]["Y"]));
            Assert.Equal(("key", "a"), ((string)inputs[1]["Type"], (string)inputs[1]["Text"]));
        }

        [Fact]
        public void ResizableFramebufferSourceScalesAndMapsPointerPositionsBack()
        {
            // A 4×2 frame of 4-byte pixels; i / 4 * 10 makes every byte of pixel k equal k × 10,
            // so row 0 holds 0 to 30 and row 1 holds 40 to 70.
            var parent = new FixedFramebufferSource(new VncFramebuffer("screen", 4, 2));
            byte[] pixels = parent.Framebuffer.GetBuffer();
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = (byte)(i / 4 * 10);
            }

            // Half scale both ways gives a 2×1 frame; asking for that same 2×1 size is answered
            // with ResizeProhibited.
            var source = new ResizableFramebufferSource(parent, 0.5f, 0.5f);
            Assert.Equal(ExtendedDesktopSizeStatus.ResizeProhibited, source.SetDesktopSize(2, 1));

            VncFramebuffer nearest = source.GetFramebuffer();
            Assert.Equal((2, 1), (nearest.Width, nearest.Height));
            // Nearest neighbour takes source pixels 0 and 2, giving 0 and 20.
            Assert.Equal(new byte[] { 0, 20 }, new[] { nearest.GetBuffer()[0], nearest.GetBuffer()[4] });
            source.InterpolationMode = InterpolationMode.HighQualityBilinear;
            // Bilinear averages each 2×2 block: (0 + 10 + 40 + 50) / 4 = 25 and (20 + 30 + 60 +
            // 70) / 4 = 45.
            Assert.Equal(new byte[] { 25, 45 }, new[] { source.GetFramebuffer().GetBuffer()[0], source.GetFramebuffer().GetBuffer()[4] });

            // A width beyond the parent's 4 and a zero height are refused; 1×2 fits within the
            // parent and is accepted.
            Assert.Equal(ExtendedDesktopSizeStatus.InvalidScreenConfiguration, source.SetDesktopSize(5, 2));
            Assert.Equal(ExtendedDesktopSizeStatus.InvalidScreenConfiguration, source.SetDesktopSize(4, 0));
            Assert.Equal(ExtendedDesktopSizeStatus.Success, source.SetDesktopSize(1, 2));
            VncFramebuffer resized = source.GetFramebuffer();
            Assert.Equal((1, 2), (resized.Width, resized.Height));

            var device = new RecordingController();
            // In the 1×2 frame x scales by 4 / 1 and y by 2 / 2, so (1, 1) maps to (4, 1) on the
            // parent, with the button mask passed through.
            new ResizableRemoteController(device, source).HandleTouchEvent(this, new PointerChangedEventArgs(1, 1, 1));
            Assert.Equal((4, 1, 1), (device.Last.X, device.Last.Y, device.Last.PressedButtons));
        }

        /// <summary>
        /// Builds the services as Program.ConfigureServices does for "run ARGS" and starts the VNC
        /// server the way XcuitRunner.Run does.
        /// </summary>
        private static async Task<ServiceProvider> StartVncServer(string udid, string[] args)
        {
            // Parses "run" plus the test's options with the program's RunCommand, so
            // ConfigureServices sees the same parse result as a real run.
            ParseResult parseResult = new Parser(new RootCommand { new RunCommand() }).Parse(new[] { "run" }.Concat(args).ToArray());
            var services = new ServiceCollection();
            new TestProgram(new TestConsole()).ConfigureServices(services, parseResult, new FileSystem(), null);
            ServiceProvider provider = services.BuildServiceProvider();

            var configuration = provider.GetRequiredService<XcuitrunnerConfiguration>();
            bool h264 = parseResult.HasOption("--h264");
            // Options set by hand with the UDID, VNC enabled, the H.264 choice and the port from
            // --vncPort.
            configuration.Options = new ProgramOptions { Udid = udid, ShouldStartVnc = true, H264 = h264, VncServerPort = parseResult.ValueForOption<int?>("--vncPort") };
            // The muxer client is disposed once the device record is stored in the configuration.
            using (IMuxerDeviceClient muxer = provider.GetRequiredService<IManagedContext>().CreateMuxerDeviceClient())
            {
                configuration.Device = await muxer.GetDevice(udid, default);
            }

            // With --h264, frames come from screen mirroring: wait for the device, open the stream
            // and configure the ValeriaContext before the server starts.
            if (h264)
            {
                var activator = provider.GetRequiredService<IValeriaActivator>();
                await activator.WaitForDevice(udid, default);
                var context = provider.GetRequiredService<ValeriaContext>();
                context.ValeriaStream = await activator.GetValeriaStream(default);
                context.Udid = udid;
                context.VideoStream = new ByteBufferStream();
                await ScreenMirrorClient.ConfigureContext(provider, context, default);
            }

            // The WebDriverAgent client gets the device name from the device state and must report
            // ready before any frame source starts.
            provider.GetRequiredService<WebDriverAgentConfiguration>().DeviceName = StandInDevices.Load(udid).DeviceName;
            await provider.GetRequiredService<IWebDriverAgentClient>().WaitForReady(default);
            // Without --h264, frames come from the MJPEG client, connected and started before the
            // VNC server.
            if (!h264)
            {
                IMjpegClient mjpegClient = provider.GetRequiredService<IMjpegClient>();
                await mjpegClient.Connect(default);
                mjpegClient.Start(true);
            }

            // The server starts last, once its frame source is set up; the provider is returned
            // undisposed, so the caller's using keeps the services alive.
            provider.GetRequiredService<IVncServer>().Start();
            return provider;
        }

        /// <summary>
        /// Connects, answers the DES challenge with the password (VNC's bit-reversed key bytes) and
        /// returns the security result: 0 accepted, 1 refused.
        /// </summary>
        private static (NetworkStream Stream, uint Result) Connect(int port, string password)
        {
            var client = new TcpClient();
            client.Connect(IPAddress.Loopback, port);
            NetworkStream stream = client.GetStream();
            stream.ReadTimeout = 10000;
            // RFB 3.8 handshake: the server sends its version, the client echoes it, the server
            // offers one security type (2, VNC authentication) and the client selects it.
            Assert.Equal("RFB 003.008\n", Encoding.ASCII.GetString(Read(stream, 12)));
            stream.Write(Encoding.ASCII.GetBytes("RFB 003.008\n"));
            Assert.Equal(new byte[] { 1, 2 }, Read(stream, 2));
            stream.WriteByte(2);

            byte[] challenge = Read(stream, 16);
            // The password is padded with zeros or cut to 8 bytes, then each byte's bit order is
            // reversed for VNC's DES key; e.g. 'a' (0x61) becomes 0x86.
            byte[] key = Encoding.ASCII.GetBytes(password.PadRight(8, '\0').Substring(0, 8))
                .Select(b => (byte)Enumerable.Range(0, 8).Sum(bit => ((b >> bit) & 1) << (7 - bit)))
                .ToArray();
            var des = new DesEngine();
            des.Init(true, new KeyParameter(key));
            byte[] response = new byte[16];
            // Each 8-byte half of the 16-byte challenge is encrypted separately with the same key.
            des.ProcessBlock(challenge, 0, response, 0);
            des.ProcessBlock(challenge, 8, response, 8);
            stream.Write(response);
            return (stream, BinaryPrimitives.ReadUInt32BigEndian(Read(stream, 4)));
        }

        private static byte[] Read(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            // ReadExactly throws if the stream ends first, and the 10-second ReadTimeout set in
            // Connect bounds each wait on the socket.
            stream.ReadExactly(buffer);
            return buffer;
        }

        /// <summary>
        /// Decodes the JPEG with libturbojpeg into RGB pixels, checking its size.
        /// </summary>
        private static byte[] DecodeJpeg(byte[] jpeg, int width, int height)
        {
            IntPtr handle = tjInitDecompress();
            try
            {
                // Reads the header first to check the image size before allocating width × height
                // × 3 bytes for the RGB output.
                Assert.Equal(0, tjDecompressHeader3(handle, jpeg, new CULong((uint)jpeg.Length), out int jpegWidth, out int jpegHeight, out _, out _));
                Assert.Equal((width, height), (jpegWidth, jpegHeight));
                byte[] pixels = new byte[width * height * 3];
                // Pitch 0 makes libturbojpeg use width × 3 bytes per row; pixel format 0 is RGB
                // and flags 0 keep the defaults.
                Assert.Equal(0, tjDecompress2(handle, jpeg, new CULong((uint)jpeg.Length), pixels, width, 0, height, 0, 0));
                return pixels;
            }
            finally
            {
                tjDestroy(handle);
            }
        }

        [DllImport(TurboJpeg)]
        private static extern IntPtr tjInitDecompress();

        /// <summary>
        /// jpegSize is a C unsigned long, so CULong matches its width on each platform.
        /// </summary>
        [DllImport(TurboJpeg)]
        private static extern int tjDecompressHeader3(IntPtr handle, byte[] jpegBuf, CULong jpegSize, out int width, out int height, out int jpegSubsamp, out int jpegColorspace);

        [DllImport(TurboJpeg)]
        private static extern int tjDecompress2(IntPtr handle, byte[] jpegBuf, CULong jpegSize, byte[] dstBuf, int width, int pitch, int height, int pixelFormat, int flags);

        [DllImport(TurboJpeg)]
        private static extern int tjDestroy(IntPtr handle);

        /// <summary>
        /// A framebuffer source that never resizes, used as the parent of
        /// ResizableFramebufferSource.
        /// </summary>
        private sealed class FixedFramebufferSource : IVncFramebufferSource
        {
            public FixedFramebufferSource(VncFramebuffer framebuffer) => this.Framebuffer = framebuffer;

            public VncFramebuffer Framebuffer { get; }

            public bool SupportsResizing => false;

            public VncFramebuffer GetFramebuffer() => this.Framebuffer;

            public ExtendedDesktopSizeStatus SetDesktopSize(int width, int height) => ExtendedDesktopSizeStatus.ResizeProhibited;
        }

        /// <summary>
        /// Keeps only the last touch event so the test can check the mapped position.
        /// </summary>
        private sealed class RecordingController : IVncRemoteController
        {
            public PointerChangedEventArgs Last { get; private set; }

            public void HandleTouchEvent(object sender, PointerChangedEventArgs e) => this.Last = e;
        }
    }
}
