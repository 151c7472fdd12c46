// Stand-in for the Dalrilor VNC session library: one session per client over a RemoteViewing
// server session.
using System;
using System.IO;
using Microsoft.Extensions.Logging;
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

        public void Start(Stream stream)
        {
            throw new NotImplementedException("Dalrilor.Vnc: VncSessionBase.Start");
        }

        protected abstract VncConnection CreateVncConnection(PasswordProvidedEventArgs e);
    }

    public class BouncyPasswordChallenge : IVncPasswordChallenge
    {
        public byte[] GenerateChallenge() => throw new NotImplementedException("Dalrilor.Vnc: BouncyPasswordChallenge");

        public byte[] GetChallengeResponse(byte[] challenge, char[] password) => throw new NotImplementedException("Dalrilor.Vnc: BouncyPasswordChallenge");
    }
}
