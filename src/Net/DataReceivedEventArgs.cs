using System;
using System.Net;

namespace Velrano.CommonUtilities.Net
{
    /// <summary>
    /// Data receive event args.
    /// </summary>
    public class DataReceivedEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of <see cref="DataReceivedEventArgs" />.
        /// </summary>
        /// <param name="remoteEndPoint">Remote endpoint.</param>
        /// <param name="receivedData">Received data.</param>
        public DataReceivedEventArgs(IPEndPoint remoteEndPoint, byte[] receivedData)
        {
            // The array holds only the bytes actually read, never the full read buffer.
            this.RemoteEndPoint = remoteEndPoint;
            this.ReceivedData = receivedData;
        }

        /// <summary>
        /// Remote endpoint.
        /// </summary>
        public IPEndPoint RemoteEndPoint { get; }

        /// <summary>
        /// Received data.
        /// </summary>
        public byte[] ReceivedData { get; }
    }
}
