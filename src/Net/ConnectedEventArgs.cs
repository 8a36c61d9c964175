using System;
using System.Net;

namespace Velrano.CommonUtilities.Net
{
    /// <summary>
    /// Connected event args.
    /// </summary>
    public class ConnectedEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of <see cref="ConnectedEventArgs" />.
        /// </summary>
        /// <param name="localEndPoint">Local endpoint.</param>
        /// <param name="remoteEndPoint">Remote endpoint.</param>
        public ConnectedEventArgs(IPEndPoint localEndPoint, IPEndPoint remoteEndPoint)
        {
            // Both endpoints describe the accepted socket, so the local port is the server's
            // listening port.
            this.LocalEndPoint = localEndPoint;
            this.RemoteEndPoint = remoteEndPoint;
        }

        /// <summary>
        /// Local endpoint.
        /// </summary>
        public IPEndPoint LocalEndPoint { get; }

        /// <summary>
        /// Remote endpoint.
        /// </summary>
        public IPEndPoint RemoteEndPoint { get; }
    }
}
