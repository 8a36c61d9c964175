using System;
using System.Net;

namespace Velrano.CommonUtilities.Net
{
    /// <summary>
    /// Disconnected event args.
    /// </summary>
    public class DisconnectedEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of <see cref="DisconnectedEventArgs" />.
        /// </summary>
        /// <param name="remoteEndPoint">Remote endpoint.</param>
        public DisconnectedEventArgs(IPEndPoint remoteEndPoint)
        {
            // Captured when the connection is accepted, so it is still available after the socket
            // has closed.
            this.RemoteEndPoint = remoteEndPoint;
        }

        /// <summary>
        /// Remote endpoint.
        /// </summary>
        public IPEndPoint RemoteEndPoint { get; }
    }
}
