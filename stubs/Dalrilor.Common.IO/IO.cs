// Stand-in for the Dalrilor IO helpers: temporary file streams, loopback TCP servers, an async
// reset event and the logging hook of the IO library.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace Dalrilor.Common.IO
{
    public static class IOEventSources
    {
        public static ILoggerFactory LoggerFactory { get; private set; }

        public static void Initialize(ILoggerFactory loggerFactory) => LoggerFactory = loggerFactory;
    }

    /// <summary>
    /// A stream over a new temporary file, deleted when the stream is closed.
    /// </summary>
    public class TempFileStream : FileStream
    {
        public TempFileStream()
            : base(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite, FileShare.Read, 4096, FileOptions.DeleteOnClose)
        {
        }
    }

    public interface ITcpServer
    {
        IPEndPoint EndPoint { get; }

        void Start();

        void Stop();

        Task<Stream> AcceptTcpClientAsync();
    }

    public interface ITcpServerFactory
    {
        ITcpServer Create(int port);
    }

    /// <summary>
    /// Creates TCP servers that listen on the loopback address only.
    /// </summary>
    public class TcpServerFactory : ITcpServerFactory
    {
        public ITcpServer Create(int port) => new TcpServer(new TcpListener(IPAddress.Loopback, port));

        private sealed class TcpServer : ITcpServer
        {
            private readonly TcpListener listener;

            public TcpServer(TcpListener listener)
            {
                this.listener = listener;
            }

            public IPEndPoint EndPoint => (IPEndPoint)this.listener.LocalEndpoint;

            public void Start() => this.listener.Start();

            public void Stop() => this.listener.Stop();

            public async Task<Stream> AcceptTcpClientAsync()
            {
                TcpClient client = await this.listener.AcceptTcpClientAsync().ConfigureAwait(false);
                client.NoDelay = true;
                return client.GetStream();
            }
        }
    }

    public class AsyncManualResetEvent
    {
        private volatile TaskCompletionSource<bool> completion = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        public Task WaitAsync() => this.completion.Task;

        public void Set() => this.completion.TrySetResult(true);

        public void Reset()
        {
            while (true)
            {
                var current = this.completion;
                if (!current.Task.IsCompleted || Interlocked.CompareExchange(ref this.completion, new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously), current) == current)
                {
                    return;
                }
            }
        }
    }
}
