/*
 * Checks ExclusingActionHelper's read and write locking. Actions must run and release the lock
 * afterwards, even when they throw. The second test checks how a timeout, a retry count and a
 * cancellation token behave while another thread holds the writer.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Velrano.CommonUtilities.Tests
{
    public class ExclusingActionHelperTests
    {
        [Fact]
        public void LockForReadAndWrite_RunTheActionAndReleaseTheLock()
        {
            var helper = new ExclusingActionHelper();
            int count = 0;

            helper.LockForRead(() => count++);
            helper.LockForWrite(() => count++);
            helper.LockForRead(() => count++, 100, 1, CancellationToken.None);
            // The action's exception passes out unchanged, and the write lock taken after it
            // succeeds, which shows the lock was released anyway.
            Assert.Throws<InvalidOperationException>(() => helper.LockForWrite(() => throw new InvalidOperationException()));
            helper.LockForWrite(() => count++, 100);

            Assert.Equal(4, count);
        }

        [Fact]
        public void WhileAnotherThreadHoldsTheWriter_TimeoutRetryAndCancellationApply()
        {
            var helper = new ExclusingActionHelper();
            var held = new ManualResetEventSlim();
            var release = new ManualResetEventSlim();
            // The holder thread sets held once it is inside the write lock and then blocks on
            // release, keeping the lock for as long as the test needs.
            var holder = new System.Threading.Thread(() => helper.LockForWrite(() => { held.Set(); release.Wait(); }, -1));
            holder.IsBackground = true;
            holder.Start();
            Assert.True(held.Wait(5000));
            bool ran = false;

            // While the writer is held, a 50 ms timeout for the write and 2 retries for the read
            // must both fail with ApplicationException or a subclass, without running the action.
            Assert.ThrowsAny<ApplicationException>(() => helper.LockForWrite(() => ran = true, 50));
            Assert.ThrowsAny<ApplicationException>(() => helper.LockForRead(() => ran = true, 50, 2));
            using (var cancellation = new CancellationTokenSource(200))
                Assert.Throws<OperationCanceledException>(() => helper.LockForRead(() => ran = true, 50, ExclusingActionHelper.InfiniteRetry, cancellation.Token));
            Assert.False(ran);

            // The holder is released after 200 ms while this call retries with InfiniteRetry, so
            // the call keeps trying until the writer is free and then runs the action.
            Task.Delay(200).ContinueWith(_ => release.Set());
            helper.LockForWrite(() => ran = true, 50, ExclusingActionHelper.InfiniteRetry);
            Assert.True(ran);
            holder.Join();
        }
    }
}
