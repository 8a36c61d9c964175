using System;
using System.Net;

namespace Velrano.CommonUtilities
{
    /// <summary>
    /// This carries the exception that was caught by a worker and handed to its OnErrorOccured
    /// handlers.
    /// </summary>
    public class ExceptionEventArgs : EventArgs
    {

        public ExceptionEventArgs(Exception e)
        {
            this.Exception = e;
        }

        /// <summary>
        /// This carries an error of a listener together with the remote end point it concerns.
        /// </summary>
        /// <param name="remoteEndPoint">The remote end point, or null when none is known.</param>
        /// <param name="isFatal">Whether the error ended the listener; false when it goes on.</param>
        /// <param name="e">The exception that was caught.</param>
        public ExceptionEventArgs(IPEndPoint remoteEndPoint, bool isFatal, Exception e) : this(e)
        {
            this.RemoteEndPoint = remoteEndPoint;
            this.IsFatal = isFatal;
        }


        /// <summary>
        /// 이벤트 발생 원인이 된 예외를 가져옵니다.
        /// </summary>
        public Exception Exception { get; }

        /// <summary>
        /// The remote end point that the error concerns, or null when none is known.
        /// </summary>
        public IPEndPoint RemoteEndPoint { get; }

        /// <summary>
        /// Whether the error ended the listener that raised it.
        /// </summary>
        public bool IsFatal { get; }

    }
}
