using Dalrilor.Vnc;
using System;
using System.Net;

namespace XcuitRunner
{
    /// <summary>
    /// Wraps a <see cref="RemoteViewingServer"/>.
    /// </summary>
    internal interface IVncServer : IDisposable
    {
        /// <summary>
        /// Gets the endpoint for the VNC server.
        /// </summary>
        IPEndPoint EndPoint { get; }

        /// <summary>
        /// Starts serving at EndPoint.
        /// </summary>
        void Start();
    }
}
