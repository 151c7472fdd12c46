// Stand-in for the RemoteViewing VNC library (RemoteViewing.Vnc, RemoteViewing.Vnc.Server,
// RemoteViewing.LibVnc), which the package registry does not serve. A small RFB 3.8 server session:
// VNC authentication, ServerInit, Tight JPEG updates (libturbojpeg by P/Invoke), pointer, key and
// SetDesktopSize messages.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace RemoteViewing.Vnc
{
    public enum ExtendedDesktopSizeStatus
    {
        Success = 0,
        ResizeProhibited = 1,
        OutOfResources = 2,
        InvalidScreenConfiguration = 3,
    }

    /// <summary>
    /// A 32-bit framebuffer: four bytes per pixel, blue, green, red, unused.
    /// </summary>
    public class VncFramebuffer
    {
        private readonly byte[] buffer;

        public VncFramebuffer(string name, int width, int height)
        {
            this.Name = name;
            this.Width = width;
            this.Height = height;
            this.buffer = new byte[width * height * 4];
        }

        public string Name { get; }

        public int Width { get; }

        public int Height { get; }

        public int Stride => this.Width * 4;

        public object SyncRoot { get; } = new object();

        public byte[] GetBuffer() => this.buffer;
    }

    public interface IVncFramebufferSource
    {
        bool SupportsResizing { get; }

        VncFramebuffer GetFramebuffer();

        ExtendedDesktopSizeStatus SetDesktopSize(int width, int height);
    }

    public class PointerChangedEventArgs : EventArgs
    {
        public PointerChangedEventArgs(int x, int y, int pressedButtons)
        {
            this.X = x;
            this.Y = y;
            this.PressedButtons = pressedButtons;
        }

        public int X { get; }

        public int Y { get; }

        public int PressedButtons { get; }
    }

    public class KeyChangedEventArgs : EventArgs
    {
        public KeyChangedEventArgs(int keysym, bool pressed)
        {
            this.Keysym = keysym;
            this.Pressed = pressed;
        }

        public int Keysym { get; }

        public bool Pressed { get; }
    }

    public interface IVncRemoteController
    {
        void HandleTouchEvent(object sender, PointerChangedEventArgs e);
    }

    public interface IVncRemoteKeyboard
    {
        void HandleKeyEvent(object sender, KeyChangedEventArgs e);
    }
}

namespace RemoteViewing.Vnc.Server
{
    using RemoteViewing.Vnc;

    public class PasswordProvidedEventArgs : EventArgs
    {
        private readonly byte[] challenge;
        private readonly byte[] response;
        private readonly IVncPasswordChallenge passwordChallenge;

        public PasswordProvidedEventArgs(IVncPasswordChallenge passwordChallenge, byte[] challenge, byte[] response)
        {
            this.passwordChallenge = passwordChallenge;
            this.challenge = challenge;
            this.response = response;
        }

        public bool IsAuthenticated { get; private set; }

        /// <summary>
        /// Accepts the connection when the client's response matches the password.
        /// </summary>
        public bool Accept(char[] password)
        {
            byte[] expected = this.passwordChallenge.GetChallengeResponse(this.challenge, password);
            this.IsAuthenticated = CryptographicOperations.FixedTimeEquals(expected, this.response);
            return this.IsAuthenticated;
        }

        /// <summary>
        /// Refuses the connection, whatever an earlier <see cref="Accept"/> found.
        /// </summary>
        public void Reject() => this.IsAuthenticated = false;
    }

    public interface IVncPasswordChallenge
    {
        byte[] GenerateChallenge();

        byte[] GetChallengeResponse(byte[] challenge, char[] password);
    }

    public abstract class VncEncoder
    {
    }

    public enum TightCompression
    {
        JpegOnly,
    }

    /// <summary>
    /// Sends a framebuffer as one Tight rectangle with JPEG compression, made by libturbojpeg.
    /// </summary>
    public class TightEncoder : VncEncoder
    {
        public const int Encoding = 7;

        private const string TurboJpeg = "libturbojpeg.so.0";
        private const int PixelFormatBgrx = 3;
        private const int Subsampling420 = 2;

        public TightEncoder(VncServerSession session)
        {
            this.Session = session;
        }

        public VncServerSession Session { get; }

        public TightCompression Compression { get; set; }

        /// <summary>
        /// Gets or sets the JPEG quality (1 to 100); the client's JPEG quality level sets it.
        /// </summary>
        public int Quality { get; set; } = 75;

        /// <summary>
        /// Returns the rectangle header, the Tight JPEG control byte, the compact length and the
        /// JPEG data of the whole framebuffer, whose pixels are given.
        /// </summary>
        public byte[] EncodeRectangle(VncFramebuffer framebuffer, byte[] pixels)
        {
            byte[] jpeg = Compress(pixels, framebuffer.Width, framebuffer.Stride, framebuffer.Height, this.Quality);
            var message = new MemoryStream();
            message.Write(VncServerSession.Rectangle(0, 0, framebuffer.Width, framebuffer.Height, Encoding));
            message.WriteByte(0x90);
            for (int length = jpeg.Length; ; length >>= 7)
            {
                message.WriteByte((byte)((length & 0x7F) | (length > 0x7F ? 0x80 : 0)));
                if (length <= 0x7F)
                {
                    break;
                }
            }

            message.Write(jpeg);
            return message.ToArray();
        }

        private static byte[] Compress(byte[] pixels, int width, int stride, int height, int quality)
        {
            IntPtr handle = tjInitCompress();
            if (handle == IntPtr.Zero)
            {
                throw new InvalidOperationException("libturbojpeg could not create a compressor.");
            }

            IntPtr buffer = IntPtr.Zero;
            try
            {
                CULong size = default;
                if (tjCompress2(handle, pixels, width, stride, height, PixelFormatBgrx, ref buffer, ref size, Subsampling420, quality, 0) != 0)
                {
                    throw new InvalidOperationException("libturbojpeg could not compress the framebuffer.");
                }

                byte[] jpeg = new byte[(int)size.Value];
                Marshal.Copy(buffer, jpeg, 0, jpeg.Length);
                return jpeg;
            }
            finally
            {
                if (buffer != IntPtr.Zero)
                {
                    tjFree(buffer);
                }

                tjDestroy(handle);
            }
        }

        [DllImport(TurboJpeg)]
        private static extern IntPtr tjInitCompress();

        [DllImport(TurboJpeg)]
        private static extern int tjCompress2(IntPtr handle, byte[] srcBuf, int width, int pitch, int height, int pixelFormat, ref IntPtr jpegBuf, ref CULong jpegSize, int jpegSubsamp, int jpegQual, int flags);

        [DllImport(TurboJpeg)]
        private static extern void tjFree(IntPtr buffer);

        [DllImport(TurboJpeg)]
        private static extern int tjDestroy(IntPtr handle);
    }

    public interface IVncServerSession
    {
        event EventHandler<PasswordProvidedEventArgs> PasswordProvided;

        event EventHandler<KeyChangedEventArgs> KeyChanged;

        event EventHandler<PointerChangedEventArgs> PointerChanged;

        IVncFramebufferSource FramebufferSource { get; set; }

        Task Connect(Stream stream);
    }

    /// <summary>
    /// The server side of one RFB 3.8 connection.
    /// </summary>
    public class VncServerSession : IVncServerSession
    {
        private const int DesktopSizeEncoding = -223;
        private const int ExtendedDesktopSizeEncoding = -308;

        private static readonly byte[] PixelFormat = { 32, 24, 0, 1, 0, 255, 0, 255, 0, 255, 16, 8, 0, 0, 0, 0 };

        private readonly IVncPasswordChallenge passwordChallenge;
        private readonly ILogger logger;
        private readonly SemaphoreSlim updateRequested = new SemaphoreSlim(0);
        private volatile int[] clientEncodings = Array.Empty<int>();
        private volatile bool fullUpdateRequested;
        private int desktopSizeStatus = -1;
        private int width;
        private int height;

        public VncServerSession(IVncPasswordChallenge passwordChallenge, ILogger logger)
        {
            this.passwordChallenge = passwordChallenge ?? throw new ArgumentNullException(nameof(passwordChallenge));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public event EventHandler<PasswordProvidedEventArgs> PasswordProvided;

        public event EventHandler<KeyChangedEventArgs> KeyChanged;

        public event EventHandler<PointerChangedEventArgs> PointerChanged;

        public IList<VncEncoder> Encoders { get; } = new List<VncEncoder>();

        public IVncFramebufferSource FramebufferSource { get; set; }

        /// <summary>
        /// Runs the session on the stream in the background; the task ends, and the stream is
        /// closed, when the client leaves or fails to authenticate.
        /// </summary>
        public Task Connect(Stream stream) => Task.Run(() => this.RunAsync(stream ?? throw new ArgumentNullException(nameof(stream))));

        internal static byte[] Rectangle(int x, int y, int width, int height, int encoding)
        {
            byte[] rectangle = new byte[12];
            BinaryPrimitives.WriteUInt16BigEndian(rectangle.AsSpan(0), (ushort)x);
            BinaryPrimitives.WriteUInt16BigEndian(rectangle.AsSpan(2), (ushort)y);
            BinaryPrimitives.WriteUInt16BigEndian(rectangle.AsSpan(4), (ushort)width);
            BinaryPrimitives.WriteUInt16BigEndian(rectangle.AsSpan(6), (ushort)height);
            BinaryPrimitives.WriteInt32BigEndian(rectangle.AsSpan(8), encoding);
            return rectangle;
        }

        private static async Task<byte[]> ReadAsync(Stream stream, int count, CancellationToken cancellationToken)
        {
            byte[] buffer = new byte[count];
            await stream.ReadExactlyAsync(buffer, cancellationToken).ConfigureAwait(false);
            return buffer;
        }

        private static byte[] UInt32(uint value)
        {
            byte[] bytes = new byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(bytes, value);
            return bytes;
        }

        private async Task RunAsync(Stream stream)
        {
            using var cancellation = new CancellationTokenSource();
            try
            {
                if (await this.HandshakeAsync(stream, cancellation.Token).ConfigureAwait(false))
                {
                    Task first = await Task.WhenAny(this.ReadMessagesAsync(stream, cancellation.Token), this.SendUpdatesAsync(stream, cancellation.Token)).ConfigureAwait(false);
                    cancellation.Cancel();
                    await first.ConfigureAwait(false);
                }
            }
            catch (Exception ex) when (ex is IOException || ex is InvalidDataException || ex is OperationCanceledException || ex is ObjectDisposedException)
            {
                this.logger.LogInformation("The VNC session ended: {message}", ex.Message);
            }
            catch (Exception ex)
            {
                this.logger.LogError(ex, "The VNC session failed.");
            }
            finally
            {
                cancellation.Cancel();
                stream.Dispose();
            }
        }

        private async Task<bool> HandshakeAsync(Stream stream, CancellationToken cancellationToken)
        {
            await stream.WriteAsync(System.Text.Encoding.ASCII.GetBytes("RFB 003.008\n"), cancellationToken).ConfigureAwait(false);
            string version = System.Text.Encoding.ASCII.GetString(await ReadAsync(stream, 12, cancellationToken).ConfigureAwait(false));
            if (!version.StartsWith("RFB 003.", StringComparison.Ordinal) || !int.TryParse(version.AsSpan(8, 3), out int minor) || minor < 3)
            {
                throw new InvalidDataException($"The client's protocol version '{version.TrimEnd()}' is not supported.");
            }

            // Version 3.3 clients are told the security type; later ones choose it from a list.
            await stream.WriteAsync(minor < 7 ? UInt32(2) : new byte[] { 1, 2 }, cancellationToken).ConfigureAwait(false);
            if (minor >= 7 && (await ReadAsync(stream, 1, cancellationToken).ConfigureAwait(false))[0] != 2)
            {
                throw new InvalidDataException("The client did not choose VNC authentication.");
            }

            byte[] challenge = this.passwordChallenge.GenerateChallenge();
            await stream.WriteAsync(challenge, cancellationToken).ConfigureAwait(false);
            var e = new PasswordProvidedEventArgs(this.passwordChallenge, challenge, await ReadAsync(stream, 16, cancellationToken).ConfigureAwait(false));
            this.PasswordProvided?.Invoke(this, e);
            if (!e.IsAuthenticated)
            {
                this.logger.LogWarning("A VNC client failed to authenticate.");
                byte[] reason = System.Text.Encoding.ASCII.GetBytes("Authentication failed");
                byte[] failure = minor >= 8 ? UInt32(1).Concat(UInt32((uint)reason.Length)).Concat(reason).ToArray() : UInt32(1);
                await stream.WriteAsync(failure, cancellationToken).ConfigureAwait(false);
                return false;
            }

            await stream.WriteAsync(UInt32(0), cancellationToken).ConfigureAwait(false);
            await ReadAsync(stream, 1, cancellationToken).ConfigureAwait(false);

            VncFramebuffer framebuffer;
            while ((framebuffer = this.FramebufferSource?.GetFramebuffer()) == null)
            {
                await Task.Delay(100, cancellationToken).ConfigureAwait(false);
            }

            this.width = framebuffer.Width;
            this.height = framebuffer.Height;
            byte[] name = System.Text.Encoding.UTF8.GetBytes(framebuffer.Name ?? string.Empty);
            var serverInit = new MemoryStream();
            serverInit.Write(Rectangle(0, 0, this.width, this.height, 0), 4, 4);
            serverInit.Write(PixelFormat);
            serverInit.Write(UInt32((uint)name.Length));
            serverInit.Write(name);
            await stream.WriteAsync(serverInit.ToArray(), cancellationToken).ConfigureAwait(false);
            return true;
        }

        private async Task ReadMessagesAsync(Stream stream, CancellationToken cancellationToken)
        {
            while (true)
            {
                byte type = (await ReadAsync(stream, 1, cancellationToken).ConfigureAwait(false))[0];
                switch (type)
                {
                    case 0:
                        // SetPixelFormat: JPEG rectangles do not depend on the client's format.
                        await ReadAsync(stream, 19, cancellationToken).ConfigureAwait(false);
                        break;
                    case 2:
                        byte[] header = await ReadAsync(stream, 3, cancellationToken).ConfigureAwait(false);
                        byte[] list = await ReadAsync(stream, 4 * BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(1)), cancellationToken).ConfigureAwait(false);
                        int[] encodings = Enumerable.Range(0, list.Length / 4).Select(i => BinaryPrimitives.ReadInt32BigEndian(list.AsSpan(4 * i))).ToArray();
                        foreach (var encoder in this.Encoders.OfType<TightEncoder>())
                        {
                            // JPEG quality levels 0 to 9 are the pseudo-encodings -32 to -23.
                            int level = encodings.FirstOrDefault(encoding => encoding >= -32 && encoding <= -23, -33) + 32;
                            encoder.Quality = level >= 0 ? 10 + (level * 10) : encoder.Quality;
                        }

                        this.clientEncodings = encodings;
                        break;
                    case 3:
                        byte[] request = await ReadAsync(stream, 9, cancellationToken).ConfigureAwait(false);
                        this.fullUpdateRequested |= request[0] == 0;
                        this.updateRequested.Release();
                        break;
                    case 4:
                        byte[] key = await ReadAsync(stream, 7, cancellationToken).ConfigureAwait(false);
                        this.KeyChanged?.Invoke(this, new KeyChangedEventArgs((int)BinaryPrimitives.ReadUInt32BigEndian(key.AsSpan(3)), key[0] != 0));
                        break;
                    case 5:
                        byte[] pointer = await ReadAsync(stream, 5, cancellationToken).ConfigureAwait(false);
                        this.PointerChanged?.Invoke(this, new PointerChangedEventArgs(BinaryPrimitives.ReadUInt16BigEndian(pointer.AsSpan(1)), BinaryPrimitives.ReadUInt16BigEndian(pointer.AsSpan(3)), pointer[0]));
                        break;
                    case 6:
                        uint textLength = BinaryPrimitives.ReadUInt32BigEndian((await ReadAsync(stream, 7, cancellationToken).ConfigureAwait(false)).AsSpan(3));
                        await ReadAsync(stream, textLength <= 1 << 20 ? (int)textLength : throw new InvalidDataException("The client's cut text is too long."), cancellationToken).ConfigureAwait(false);
                        break;
                    case 251:
                        byte[] size = await ReadAsync(stream, 7, cancellationToken).ConfigureAwait(false);
                        await ReadAsync(stream, 16 * size[5], cancellationToken).ConfigureAwait(false);
                        var status = this.FramebufferSource.SetDesktopSize(BinaryPrimitives.ReadUInt16BigEndian(size.AsSpan(1)), BinaryPrimitives.ReadUInt16BigEndian(size.AsSpan(3)));
                        Interlocked.Exchange(ref this.desktopSizeStatus, (int)status);
                        this.updateRequested.Release();
                        break;
                    default:
                        throw new InvalidDataException($"The client sent an unknown message type {type}.");
                }
            }
        }

        /// <summary>
        /// Answers update requests: a full request at once, an incremental one when the frame
        /// changes (checked every 100 ms), and a size change with a desktop size rectangle first.
        /// </summary>
        private async Task SendUpdatesAsync(Stream stream, CancellationToken cancellationToken)
        {
            byte[] lastSent = Array.Empty<byte>();
            bool announced = false;
            while (true)
            {
                await this.updateRequested.WaitAsync(cancellationToken).ConfigureAwait(false);
                while (true)
                {
                    VncFramebuffer framebuffer = this.FramebufferSource.GetFramebuffer();
                    byte[] pixels;
                    lock (framebuffer.SyncRoot)
                    {
                        pixels = (byte[])framebuffer.GetBuffer().Clone();
                    }

                    int status = Interlocked.Exchange(ref this.desktopSizeStatus, -1);
                    bool resized = framebuffer.Width != this.width || framebuffer.Height != this.height;
                    if (!this.fullUpdateRequested && !resized && status < 0 && pixels.AsSpan().SequenceEqual(lastSent))
                    {
                        await Task.Delay(100, cancellationToken).ConfigureAwait(false);
                        continue;
                    }

                    this.fullUpdateRequested = false;
                    int[] encodings = this.clientEncodings;
                    // Only Tight JPEG rectangles are sent, and a client that did not list the
                    // Tight encoding ends the session. The library's session can also send Raw
                    // rectangles, which RFB requires every client to accept.
                    TightEncoder encoder = this.Encoders.OfType<TightEncoder>().FirstOrDefault(e => encodings.Contains(TightEncoder.Encoding))
                        ?? throw new InvalidDataException("The client does not accept Tight rectangles.");
                    var rectangles = new List<byte[]>();
                    if (encodings.Contains(ExtendedDesktopSizeEncoding) && (!announced || resized || status >= 0))
                    {
                        // One screen of the framebuffer's size; x tells who asked (1 = this client),
                        // y the result of its request.
                        byte[] screen = new byte[20];
                        screen[0] = 1;
                        Rectangle(0, 0, framebuffer.Width, framebuffer.Height, 0).AsSpan(0, 8).CopyTo(screen.AsSpan(8));
                        rectangles.Add(Rectangle(status >= 0 ? 1 : 0, Math.Max(status, 0), framebuffer.Width, framebuffer.Height, ExtendedDesktopSizeEncoding).Concat(screen).ToArray());
                        announced = true;
                    }
                    else if (resized && encodings.Contains(DesktopSizeEncoding))
                    {
                        rectangles.Add(Rectangle(0, 0, framebuffer.Width, framebuffer.Height, DesktopSizeEncoding));
                    }

                    rectangles.Add(encoder.EncodeRectangle(framebuffer, pixels));
                    this.width = framebuffer.Width;
                    this.height = framebuffer.Height;
                    byte[] update = new byte[] { 0, 0, 0, (byte)rectangles.Count }.Concat(rectangles.SelectMany(r => r)).ToArray();
                    await stream.WriteAsync(update, cancellationToken).ConfigureAwait(false);
                    lastSent = pixels;
                    break;
                }
            }
        }
    }
}

namespace RemoteViewing.LibVnc
{
    using RemoteViewing.Vnc;
    using RemoteViewing.Vnc.Server;

    /// <summary>
    /// A plain stand-in for the wrapper of the native libvncserver: it serves the same managed
    /// session as the managed server (with the same DES challenge), one per client, at its endpoint.
    /// </summary>
    public class LibVncServer : IDisposable
    {
        private readonly IVncFramebufferSource framebufferSource;
        private readonly IVncRemoteKeyboard keyboard;
        private readonly IVncRemoteController controller;
        private readonly ILogger logger;
        private TcpListener listener;

        public LibVncServer(IVncFramebufferSource framebufferSource, IVncRemoteKeyboard keyboard, IVncRemoteController controller, ILogger logger)
        {
            this.framebufferSource = framebufferSource ?? throw new ArgumentNullException(nameof(framebufferSource));
            this.keyboard = keyboard ?? throw new ArgumentNullException(nameof(keyboard));
            this.controller = controller ?? throw new ArgumentNullException(nameof(controller));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public event EventHandler<PasswordProvidedEventArgs> PasswordProvided;

        public void Start(IPEndPoint endPoint)
        {
            this.listener = new TcpListener(endPoint);
            this.listener.Start();
            _ = this.AcceptAsync(this.listener);
        }

        public void Dispose()
        {
            this.listener?.Stop();
        }

        private async Task AcceptAsync(TcpListener listener)
        {
            try
            {
                while (true)
                {
                    TcpClient client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
                    client.NoDelay = true;
                    var session = new VncServerSession(new Dalrilor.Vnc.BouncyPasswordChallenge(), this.logger) { FramebufferSource = this.framebufferSource };
                    session.Encoders.Add(new TightEncoder(session) { Compression = TightCompression.JpegOnly });
                    session.PasswordProvided += (sender, e) => this.PasswordProvided?.Invoke(this, e);
                    session.KeyChanged += this.keyboard.HandleKeyEvent;
                    session.PointerChanged += this.controller.HandleTouchEvent;
                    _ = session.Connect(client.GetStream());
                }
            }
            catch (Exception ex) when (ex is ObjectDisposedException || ex is SocketException)
            {
                this.logger.LogInformation("The VNC server stopped listening: {message}", ex.Message);
            }
        }
    }
}
