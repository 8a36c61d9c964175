using System;
using System.Threading;

namespace Velrano.CommonUtilities
{
    /// <summary>
    /// Object의 자원 동기화 밑 흐름 제어 기능을 제공하는 클래스를 제공합니다.
    /// </summary>
    public class ExclusingActionHelper
    {

        // 읽기 쓰기(ReadWrite) 잠금 구조를 지원하는 개체
        private readonly ReaderWriterLock lockObject = new ReaderWriterLock();

        /// <summary>
        /// retry를 무한 반복하는 상수값.
        /// </summary>
        public const int InfiniteRetry = -1;

        /// <summary>
        /// 기본 타임 아웃 값.
        /// </summary>
        private const int DefaultTimeout = 500;

        /// <summary>
        /// 기본 재시도 횟수.
        /// </summary>
        private const int DefaultRetry = 0;


        /// <summary>
        /// Reader 잠금을 획득한 다음 벽업을 단 한번 실행하고 잠금 해제를 시도합니다.
        /// </summary>
        /// <param name="action">Reader 잠금을 획득한 다음 실행됩니다.</param>
        /// <param name="timeout">millisecond 단위의 유지시간.</param>
        /// <param name="retry">획득 실패시 재시도 횟수. -1 일 경우 무한 반복.</param>
        /// <param name="token">Reader 잠금을 획득하기 전에 확인할 cancellation token</param>
        /// <exception cref="System.Threading.OperationCanceledException">
        /// <paramref name="token">이 취소를 요청한 경우.</paramref>
        /// </exception>
        /// <exception cref="System.Threading.Timeout.TimeoutException">
        /// 시간 초과 만료될 때까지 Reader 잠금을 획득하지 못했습니다.
        /// </exception>
        /// <exception cref="System.ApplicationException">
        /// sync 잠금이 유지되는 상태에서 잠금을 해제하려 할때.
        /// </exception>
        /// <exception cref="System.ArgumentOutOfRangeException">
        /// <paramref name="timeout"/>가 -1보다 작습니다.
        /// </exception>
        public void LockForRead(Action action, int timeout, int retry, CancellationToken token)
        {
            // This counts failed attempts; with retry 0 there is one attempt only, and with retry
            // 2 there are three.
            int currentRetry = 0;

            while (true)
            {
                // Cancellation is checked only before each attempt, so it cannot cut short a wait
                // that is already in progress.
                token.ThrowIfCancellationRequested();
                try
                {
                    this.lockObject.AcquireReaderLock(timeout);
                    break;
                }
                catch (Exception ex)
                {
                    currentRetry++;
                    // A retry of -1 or any lower value means the loop keeps trying without a
                    // limit. "throw ex" resets the stack trace of the exception.
                    if (retry > ExclusingActionHelper.InfiniteRetry && currentRetry > retry)
                        throw ex;
                }
            }

            try
            {
                // The lock is released in finally, so an exception from the action still frees it
                // and then reaches the caller.
                action();
            }
            finally
            {
                this.lockObject.ReleaseReaderLock();
            }
        }

        /// <summary>
        /// Writer 잠금을 획득한 다음 벽업을 단 한번 실행하고 잠금 해제를 시도합니다.
        /// </summary>
        /// <param name="action">Writer 잠금을 획득한 다음 실행됩니다.</param>
        /// <param name="timeout">millisecond 단위의 유지시간.</param>
        /// <param name="retry">획득 실패시 재시도 횟수. -1 일 경우 무한 반복.</param>
        /// <param name="token">Writer 잠금을 획득하기 전에 확인할 cancellation token</param>
        /// <exception cref="System.Threading.OperationCanceledException">
        /// <paramref name="token">이 취소를 요청한 경우.</paramref>
        /// </exception>
        /// <exception cref="System.Threading.Timeout.TimeoutException">
        /// 시간 초과 만료될 때까지 Writer 잠금을 획득하지 못했습니다.
        /// </exception>
        /// <exception cref="System.ApplicationException">
        /// sync 잠금이 유지되는 상태에서 잠금을 해제하려 할때.
        /// </exception>
        /// <exception cref="System.ArgumentOutOfRangeException">
        /// <paramref name="timeout"/>가 -1보다 작습니다.
        /// </exception>
        public void LockForWrite(Action action, int timeout, int retry, CancellationToken token)
        {
            // This follows the same retry rule as LockForRead: the total number of attempts is
            // retry + 1 unless retry is -1 or lower.
            int currentRetry = 0;

            while (true)
            {
                token.ThrowIfCancellationRequested();
                try
                {
                    this.lockObject.AcquireWriterLock(timeout);
                    break;
                }
                catch (Exception ex)
                {
                    currentRetry++;
                    // If retry is -1 or lower, the write-lock attempt repeats until it succeeds or
                    // the token is cancelled.
                    if (retry > ExclusingActionHelper.InfiniteRetry && currentRetry > retry)
                        throw ex;
                }
            }

            try
            {
                action();
            }
            finally
            {
                this.lockObject.ReleaseWriterLock();
            }
        }




        /// <summary>
        /// Reader 잠금을 획득한 다음 벽업을 단 한번 실행하고 잠금 해제를 시도합니다.
        /// </summary>
        /// <param name="action">Reader 잠금을 획득한 다음 실행됩니다.</param>
        /// <exception cref="System.Threading.Timeout.TimeoutException">
        /// 시간 초과 만료될 때까지 Reader 잠금을 획득하지 못했습니다.
        /// </exception>
        /// <exception cref="System.ApplicationException">
        /// sync 잠금이 유지되는 상태에서 잠금을 해제하려 할때.
        /// </exception>
        public void LockForRead(Action action)
        {
            // This uses a 500 ms timeout and no retry, so a single failed wait throws.
            this.LockForRead(action, ExclusingActionHelper.DefaultTimeout);
        }


        /// <summary>
        /// Reader 잠금을 획득한 다음 벽업을 단 한번 실행하고 잠금 해제를 시도합니다.
        /// </summary>
        /// <param name="action">Reader 잠금을 획득한 다음 실행됩니다.</param>
        /// <param name="timeout">millisecond 단위의 유지시간.</param>
        /// <exception cref="System.Threading.Timeout.TimeoutException">
        /// 시간 초과 만료될 때까지 Reader 잠금을 획득하지 못했습니다.
        /// </exception>
        /// <exception cref="System.ApplicationException">
        /// sync 잠금이 유지되는 상태에서 잠금을 해제하려 할때.
        /// </exception>
        /// <exception cref="System.ArgumentOutOfRangeException">
        /// <paramref name="timeout"/>가 -1보다 작습니다.
        /// </exception>
        public void LockForRead(Action action, int timeout)
        {
            this.LockForRead(action, timeout, ExclusingActionHelper.DefaultRetry);
        }

        /// <summary>
        /// Reader 잠금을 획득한 다음 벽업을 단 한번 실행하고 잠금 해제를 시도합니다.
        /// </summary>
        /// <param name="action">Reader 잠금을 획득한 다음 실행됩니다.</param>
        /// <param name="timeout">millisecond 단위의 유지시간.</param>
        /// <param name="retry">획득 실패시 재시도 횟수. -1 일 경우 무한 반복.</param>
        /// <exception cref="System.Threading.Timeout.TimeoutException">
        /// 시간 초과 만료될 때까지 Reader 잠금을 획득하지 못했습니다.
        /// </exception>
        /// <exception cref="System.ApplicationException">
        /// sync 잠금이 유지되는 상태에서 잠금을 해제하려 할때.
        /// </exception>
        /// <exception cref="System.ArgumentOutOfRangeException">
        /// <paramref name="timeout"/>가 -1보다 작습니다.
        /// </exception>
        public void LockForRead(Action action, int timeout, int retry)
        {
            this.LockForRead(action, timeout, retry, CancellationToken.None);
        }



        /// <summary>
        /// Writer 잠금을 획득한 다음 벽업을 단 한번 실행하고 잠금 해제를 시도합니다.
        /// </summary>
        /// <param name="action">Writer 잠금을 획득한 다음 실행됩니다.</param>
        /// <exception cref="System.Threading.Timeout.TimeoutException">
        /// 시간 초과 만료될 때까지 Writer 잠금을 획득하지 못했습니다.
        /// </exception>
        /// <exception cref="System.ApplicationException">
        /// sync 잠금이 유지되는 상태에서 잠금을 해제하려 할때.
        /// </exception>
        public void LockForWrite(Action action)
        {
            LockForWrite(action, ExclusingActionHelper.DefaultTimeout);
        }


        /// <summary>
        /// Writer 잠금을 획득한 다음 벽업을 단 한번 실행하고 잠금 해제를 시도합니다.
        /// </summary>
        /// <param name="action">Writer 잠금을 획득한 다음 실행됩니다.</param>
        /// <param name="timeout">millisecond 단위의 유지시간.</param>
        /// <exception cref="System.Threading.Timeout.TimeoutException">
        /// 시간 초과 만료될 때까지 Writer 잠금을 획득하지 못했습니다.
        /// </exception>
        /// <exception cref="System.ApplicationException">
        /// sync 잠금이 유지되는 상태에서 잠금을 해제하려 할때.
        /// </exception>
        /// <exception cref="System.ArgumentOutOfRangeException">
        /// <paramref name="timeout"/>가 -1보다 작습니다.
        /// </exception>
        public void LockForWrite(Action action, int timeout)
        {
            LockForWrite(action, timeout, ExclusingActionHelper.DefaultRetry);
        }

        /// <summary>
        /// Writer 잠금을 획득한 다음 벽업을 단 한번 실행하고 잠금 해제를 시도합니다.
        /// </summary>
        /// <param name="action">Writer 잠금을 획득한 다음 실행됩니다.</param>
        /// <param name="timeout">millisecond 단위의 유지시간.</param>
        /// <param name="retry">획득 실패시 재시도 횟수. -1 일 경우 무한 반복.</param>
        /// <exception cref="System.Threading.Timeout.TimeoutException">
        /// 시간 초과 만료될 때까지 Writer 잠금을 획득하지 못했습니다.
        /// </exception>
        /// <exception cref="System.ApplicationException">
        /// sync 잠금이 유지되는 상태에서 잠금을 해제하려 할때.
        /// </exception>
        /// <exception cref="System.ArgumentOutOfRangeException">
        /// <paramref name="timeout"/>가 -1보다 작습니다.
        /// </exception>
        public void LockForWrite(Action action, int timeout, int retry)
        {
            LockForWrite(action, timeout, retry, CancellationToken.None);
        }
    }
}
