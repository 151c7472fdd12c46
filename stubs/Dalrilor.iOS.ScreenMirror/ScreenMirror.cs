// Stand-in for the Dalrilor screen-mirroring library (Valeria H.264 mirroring). The screen-mirroring
// driver is a flag in the stand-in device's state; the video is the device's blank placeholder screen.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Dalrilor.Devices.iOS.Managed;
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
        /// <summary>
        /// Registers the activator and the mirror context, both one per host.
        /// </summary>
        public static IServiceCollection UseValeria(IServiceCollection services)
        {
            _ = services ?? throw new ArgumentNullException(nameof(services));
            services.AddSingleton<IValeriaActivator, ValeriaActivator>();
            services.AddSingleton<ValeriaContext>();
            return services;
        }
    }

    /// <summary>
    /// Switches the stand-in device into mirroring. The driver is the device's DriverInstalled flag.
    /// </summary>
    internal class ValeriaActivator : IValeriaActivator
    {
        private string udid;

        public async Task WaitForDevice(string udid, CancellationToken cancellationToken)
        {
            while (!StandInDevices.IsRunning || StandInDevices.TryLoad(udid) == null)
            {
                await Task.Delay(200, cancellationToken).ConfigureAwait(false);
            }

            this.udid = udid;
        }

        public Task<Stream> GetValeriaStream(CancellationToken cancellationToken)
        {
            _ = this.udid ?? throw new InvalidOperationException("WaitForDevice must find the device first.");
            StandInDevices.Load(this.udid);
            return Task.FromResult<Stream>(new DeviceServiceStream(this.udid, "valeria"));
        }

        public Task<bool> IsDriverConfigured(string udid, CancellationToken cancellationToken) => Task.FromResult(StandInDevices.Load(udid).DriverInstalled);

        public Task InstallDriver(string udid, CancellationToken cancellationToken) => Task.FromResult(StandInDevices.Update(udid, state => state.DriverInstalled = true));

        public Task RemoveDriver(string udid, CancellationToken cancellationToken) => Task.FromResult(StandInDevices.Update(udid, state => state.DriverInstalled = false));
    }

    public static class ScreenMirrorClient
    {
        /// <summary>
        /// Starts the mirror of the context's device: its video stream gets the parameter set of
        /// the device's screen, the frame size as two big-endian 32-bit numbers.
        /// </summary>
        public static async Task ConfigureContext(IServiceProvider services, ValeriaContext context, CancellationToken cancellationToken)
        {
            _ = context ?? throw new ArgumentNullException(nameof(context));
            _ = context.ValeriaStream ?? throw new InvalidOperationException("The mirror stream of the device is not open.");
            DeviceState device = StandInDevices.Load(context.Udid);
            byte[] size = new byte[8];
            BinaryPrimitives.WriteInt32BigEndian(size, device.ScreenWidth);
            BinaryPrimitives.WriteInt32BigEndian(size.AsSpan(4), device.ScreenHeight);
            await context.VideoStream.WriteAsync(size, cancellationToken).ConfigureAwait(false);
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
    public class ByteBufferStream : Stream
    {
        private readonly Queue<byte> bytes = new Queue<byte>();
        private bool closed;

        public override bool CanRead => true;

        public override bool CanSeek => false;

        public override bool CanWrite => true;

        public override long Length => throw new NotSupportedException();

        public override long Position
        {
            get => throw new NotSupportedException();
            set => throw new NotSupportedException();
        }

        /// <summary>
        /// Waits until bytes are written or the stream is closed (then returns 0).
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            lock (this.bytes)
            {
                while (this.bytes.Count == 0 && !this.closed)
                {
                    Monitor.Wait(this.bytes);
                }

                int read = Math.Min(count, this.bytes.Count);
                for (int i = 0; i < read; i++)
                {
                    buffer[offset + i] = this.bytes.Dequeue();
                }

                return read;
            }
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            lock (this.bytes)
            {
                for (int i = 0; i < count; i++)
                {
                    this.bytes.Enqueue(buffer[offset + i]);
                }

                Monitor.PulseAll(this.bytes);
            }
        }

        public override void Flush()
        {
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void SetLength(long value) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            lock (this.bytes)
            {
                this.closed = true;
                Monitor.PulseAll(this.bytes);
            }

            base.Dispose(disposing);
        }
    }
}
