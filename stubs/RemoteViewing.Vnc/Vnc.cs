// Stand-in for the RemoteViewing VNC library (RemoteViewing.Vnc, RemoteViewing.Vnc.Server,
// RemoteViewing.LibVnc), which the package registry does not serve.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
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
            throw new NotImplementedException("RemoteViewing.Vnc.Server: PasswordProvidedEventArgs.Accept");
        }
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

    public class TightEncoder : VncEncoder
    {
        public TightEncoder(VncServerSession session)
        {
            this.Session = session;
        }

        public VncServerSession Session { get; }

        public TightCompression Compression { get; set; }
    }

    public interface IVncServerSession
    {
    }

    public class VncServerSession : IVncServerSession
    {
        public VncServerSession(IVncPasswordChallenge passwordChallenge, ILogger logger)
        {
            throw new NotImplementedException("RemoteViewing.Vnc.Server: VncServerSession");
        }

        public IList<VncEncoder> Encoders { get; } = new List<VncEncoder>();
    }
}

namespace RemoteViewing.LibVnc
{
    using RemoteViewing.Vnc;
    using RemoteViewing.Vnc.Server;

    public class LibVncServer : IDisposable
    {
        public LibVncServer(IVncFramebufferSource framebufferSource, IVncRemoteKeyboard keyboard, IVncRemoteController controller, ILogger logger)
        {
            throw new NotImplementedException("RemoteViewing.LibVnc: LibVncServer");
        }

        public event EventHandler<PasswordProvidedEventArgs> PasswordProvided;

        public void Start(IPEndPoint endPoint)
        {
            throw new NotImplementedException("RemoteViewing.LibVnc: LibVncServer.Start");
        }

        public void Dispose()
        {
        }
    }
}
