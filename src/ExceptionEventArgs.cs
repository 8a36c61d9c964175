using System;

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
        /// 이벤트 발생 원인이 된 예외를 가져옵니다.
        /// </summary>
        public Exception Exception { get; }

    }
}
