// Stand-in for the Dalrilor VNC session library: one session per client over a RemoteViewing
// server session.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using RemoteViewing.Vnc;
using RemoteViewing.Vnc.Server;

namespace Dalrilor.Vnc
{
    public interface IVncSession
    {
        void Start(Stream stream);
    }

    public class VncConnection
    {
        public VncConnection(IVncFramebufferSource framebufferSource, IVncRemoteKeyboard keyboard, IVncRemoteController controller)
        {
            this.FramebufferSource = framebufferSource ?? throw new ArgumentNullException(nameof(framebufferSource));
            this.Keyboard = keyboard ?? throw new ArgumentNullException(nameof(keyboard));
            this.Controller = controller ?? throw new ArgumentNullException(nameof(controller));
        }

        public IVncFramebufferSource FramebufferSource { get; }

        public IVncRemoteKeyboard Keyboard { get; }

        public IVncRemoteController Controller { get; }
    }

    public abstract class VncSessionBase : IVncSession
    {
        protected VncSessionBase(ILogger logger, IVncServerSession session)
        {
            this.Logger = logger ?? throw new ArgumentNullException(nameof(logger));
            this.ServerSession = session ?? throw new ArgumentNullException(nameof(session));
        }

        protected ILogger Logger { get; }

        public IVncServerSession ServerSession { get; }

        /// <summary>
        /// Runs the session on the stream in the background. The password check goes to
        /// <see cref="CreateVncConnection"/>; its connection then serves the screen and the input.
        /// </summary>
        public void Start(Stream stream)
        {
            _ = stream ?? throw new ArgumentNullException(nameof(stream));
            this.ServerSession.PasswordProvided += this.OnPasswordProvided;
            this.ServerSession.Connect(stream);
        }

        protected abstract VncConnection CreateVncConnection(PasswordProvidedEventArgs e);

        private void OnPasswordProvided(object sender, PasswordProvidedEventArgs e)
        {
            VncConnection connection = this.CreateVncConnection(e);
            if (connection == null)
            {
                e.Reject();
                return;
            }

            this.ServerSession.FramebufferSource = connection.FramebufferSource;
            this.ServerSession.KeyChanged += connection.Keyboard.HandleKeyEvent;
            this.ServerSession.PointerChanged += connection.Controller.HandleTouchEvent;
        }
    }

    /// <summary>
    /// The VNC authentication challenge: DES of 16 random bytes, keyed with the first eight
    /// characters of the password, each key byte bit-reversed as VNC does.
    /// </summary>
    public class BouncyPasswordChallenge : IVncPasswordChallenge
    {
        public byte[] GenerateChallenge() => RandomNumberGenerator.GetBytes(16);

        public byte[] GetChallengeResponse(byte[] challenge, char[] password)
        {
            _ = challenge ?? throw new ArgumentNullException(nameof(challenge));
            _ = password ?? throw new ArgumentNullException(nameof(password));
            byte[] key = new byte[8];
            for (int i = 0; i < Math.Min(8, password.Length); i++)
            {
                byte b = (byte)password[i];
                key[i] = (byte)Enumerable.Range(0, 8).Sum(bit => ((b >> bit) & 1) << (7 - bit));
            }

            var des = new DesEngine();
            des.Init(true, new KeyParameter(key));
            byte[] response = new byte[challenge.Length];
            for (int offset = 0; offset + 8 <= challenge.Length; offset += 8)
            {
                des.ProcessBlock(challenge, offset, response, offset);
            }

            return response;
        }
    }
}
