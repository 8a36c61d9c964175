using System;
using System.Net;

namespace Velrano.CommonUtilities.Net
{
    /// <summary>
    /// Data sent event args.
    /// </summary>
    public class SentDataEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of <see cref="SentDataEventArgs" />.
        /// </summary>
        /// <param name="remoteEndPoint">Remote endpoint.</param>
        /// <param name="sentData">Sent data.</param>
        public SentDataEventArgs(IPEndPoint remoteEndPoint, byte[] sentData)
        {
            // The array is the one the responder returned and was written to the stream.
            this.RemoteEndPoint = remoteEndPoint;
            this.SentData = sentData;
        }

        /// <summary>
        /// Remote endpoint.
        /// </summary>
        public IPEndPoint RemoteEndPoint { get; }

        /// <summary>
        /// Sent data.
        /// </summary>
        public byte[] SentData { get; }
    }
}
