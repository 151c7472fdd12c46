// Stand-in for the Dalrilor screen-mirroring library (Valeria H.264 mirroring). The screen-mirroring
// driver is a flag in the stand-in device's state; the video is the device's blank placeholder screen.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Dalrilor.iOS.QuickTime;
using Microsoft.Extensions.DependencyInjection;

namespace Dalrilor.iOS.ScreenMirror
{
    public class ScreenMirrorProcessorFactory
    {
    }

    public interface IValeriaActivator
    {
        Task WaitForDevice(string udid, CancellationToken cancellationToken);

        Task<Stream> GetValeriaStream(CancellationToken cancellationToken);

        Task<bool> IsDriverConfigured(string udid, CancellationToken cancellationToken);

        Task InstallDriver(string udid, CancellationToken cancellationToken);

        Task RemoveDriver(string udid, CancellationToken cancellationToken);
    }

    public static class ValeriaActivatorFactory
    {
        public static IServiceCollection UseValeria(IServiceCollection services)
        {
            throw new NotImplementedException("Dalrilor.iOS.ScreenMirror: ValeriaActivatorFactory.UseValeria");
        }
    }

    public static class ScreenMirrorClient
    {
        public static Task ConfigureContext(IServiceProvider services, ValeriaContext context, CancellationToken cancellationToken)
        {
            throw new NotImplementedException("Dalrilor.iOS.ScreenMirror: ScreenMirrorClient.ConfigureContext");
        }
    }
}

namespace Dalrilor.iOS.QuickTime
{
    public class ValeriaContext
    {
        public Stream ValeriaStream { get; set; }

        public string Udid { get; set; }

        public Stream AudioStream { get; set; }

        public Stream VideoStream { get; set; }

        public System.Drawing.Size DisplaySize { get; set; }
    }
}

namespace Dalrilor.Common.FFmpeg
{
    /// <summary>
    /// An in-memory buffer that one side writes and the other reads, in order.
    /// </summary>
    public class ByteBufferStream : MemoryStream
    {
    }
}
