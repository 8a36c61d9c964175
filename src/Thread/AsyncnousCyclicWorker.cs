using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Velrano.CommonUtilities.Thread
{
    /// <summary>
    /// 지정한 주기로 <see cref="Action"/>을 반복 실행하는 기능을 제공합니다.
    /// </summary>
    public class AsyncnousCyclicWorker
    {
        private class AsyncnousActionInfo
        {

            /// <summary>
            /// A limit of 0 means the action runs without limit; negative limits are reached after
            /// the first run.
            /// </summary>
            public const int InfiniteExecutionCount = 0;

            private readonly Func<CancellationToken, Task> action;

            private int executionCount;



            public AsyncnousActionInfo(Func<CancellationToken, Task> action) : this(Guid.NewGuid(), action, AsyncnousActionInfo.InfiniteExecutionCount) { }

            public AsyncnousActionInfo(Func<CancellationToken, Task> action, int maximumExecutionCount) : this(Guid.NewGuid(), action, maximumExecutionCount) { }

            private AsyncnousActionInfo(Guid id, Func<CancellationToken, Task> action, int maximumExecutionCount)
            {
                this.Id = id;
                this.action = action;
                this.MaximumExecutionCount = maximumExecutionCount;
            }


            public Guid Id { get; }

            public int MaximumExecutionCount { get; }

            public bool IsReachedUpperLimit
            {
                get
                {
                    if (this.MaximumExecutionCount == AsyncnousActionInfo.InfiniteExecutionCount) return false;
                    return this.executionCount >= this.MaximumExecutionCount;
                }
            }


            public async Task ExecuteAsync(CancellationToken token)
            {
                // The count is raised before running, so an action that throws still uses up one
                // of its runs.
                this.executionCount++;
                // Running the action through Task.Run keeps a synchronous part of it off the cycle
                // thread. If cancellation is already requested, OperationCanceledException is
                // thrown here.
                await Task.Run(async () => { await this.action(token); }, token);
            }
        }


        /// <summary>
        /// 오류가 발생했을 때의 Event 핸들러.
        /// </summary>
        public event EventHandler<ExceptionEventArgs> OnErrorOccured = (sender, e) => { };


        /// <summary>
        /// 지정한 주기에 따라 실행되는 액션에 대한 Cancel 작업을 처리하기 위한 Task.
        /// </summary>
        private Task task;

        /// <summary>
        /// Task 종료/actions을 위한 <see cref="CancellationTokenSource"/>.
        /// </summary>
        private CancellationTokenSource tokenSource;

        /// <summary>
        /// 현재 실행중인 actions
        /// </summary>
        private readonly List<AsyncnousActionInfo> actions = new List<AsyncnousActionInfo>();
        /// <summary>
        /// Registrations and unregistrations wait here and are applied only at the start of the
        /// next cycle, so the actions list is changed only by the cycle thread.
        /// </summary>
        private readonly List<AsyncnousActionInfo> registrationWaitings = new List<AsyncnousActionInfo>();
        private readonly List<Guid> unregistrationWaitings = new List<Guid>();

        private readonly ExclusingActionHelper exclusingActionHelper = new ExclusingActionHelper();


        /// <summary>
        /// 현재 실행 중인지 확인합니다.
        /// </summary>
        public bool IsRunning => this.task != null && this.task.IsCompleted == false;


        /// <summary>
        /// 메서드를 비동기 방식으로 지정한 주기만큼 반복 실행합니다.
        /// </summary>
        /// <param name="cycleTime">실행 사이 간격 - 밀리초입니다.</param>
        public void Start(int cycleTime)
        {
            // IsRunning is false once the task has finished, even by a fault, so Start may be
            // called again after that.
            if (this.IsRunning == true)
                throw new Exception("Already running.");

            this.tokenSource = new CancellationTokenSource();

            this.task = this.CycleWorkAsync(cycleTime, this.tokenSource.Token);
        }

        /// <summary>
        /// 비동기적으로 실행한 작업을 중지합니다.
        /// </summary>
        public void Stop()
        {
            if (this.IsRunning == false)
                return;

            // The cycle loop notices cancellation only at the start of a cycle, so Wait can block
            // for up to one cycle plus the run time of the actions.
            this.tokenSource.Cancel();
            try
            {
                this.task.Wait();
            }
            catch (AggregateException) { }
            finally
            {
                this.task?.Dispose();
                this.task = null;
                this.tokenSource?.Dispose();
                this.tokenSource = null;
            }
        }

        /// <summary>
        /// 지정한 주기만큼 반복 실행할 작업Action을 등록합니다.
        /// </summary>
        /// <param name="action">등록할 작업Action</param>
        /// <returns>등록된 작업Action에 대한 식별자입니다.</returns>
        public Guid RegisterAction(Func<CancellationToken, Task> action)
        {
            return RegisterAction(action, AsyncnousActionInfo.InfiniteExecutionCount);
        }

        /// <summary>
        /// 지정한 주기만큼 반복 실행할 작업Action을 등록합니다.
        /// </summary>
        /// <param name="action">등록할 작업Action</param>
        /// <param name="maximumExecutinCount">작업Action을 주기적으로 실행할 최대 횟수</param>
        /// <returns>등록된 작업Action에 대한 식별자입니다.</returns>
        public Guid RegisterAction(Func<CancellationToken, Task> action, int maximumExecutinCount)
        {
            Guid guid = default;
            this.exclusingActionHelper.LockForWrite(() =>
            {
                var info = new AsyncnousActionInfo(action, maximumExecutinCount);
                this.registrationWaitings.Add(info);
                guid = info.Id;
            });
            // The id is valid right away, but the action first runs in the cycle after this call.
            return guid;
        }

        /// <summary>
        /// 주기적으로 실행할 Action을 등록 취소합니다.
        /// </summary>
        /// <param name="id">등록 해제할 Action의 식별자</param>
        public void UnregisterAction(Guid id)
        {
            this.exclusingActionHelper.LockForWrite(() =>
            {
                this.unregistrationWaitings.Add(id);
            });
        }




        /// <summary>
        /// 사용자가 지정한 시간마다 지정된 작업을 비동기적으로 수행합니다.
        /// </summary>
        /// <param name="cycleTime">주기(밀리초).</param>
        /// <param name="token">작업 도중 취소 요청을 받기 위한 토큰.</param>
        private async Task CycleWorkAsync(int cycleTime, CancellationToken token)
        {
            await Task.Run(async () =>
            {
                while (true)
                {
                    var stopwatch = Stopwatch.StartNew();
                    token.ThrowIfCancellationRequested();

                    this.UpdateActions();

                    // The actions run one after another within a cycle, each awaited before the
                    // next starts.
                    foreach (var item in this.actions)
                    {
                        try
                        {
                            await item.ExecuteAsync(token);
                        }
                        catch (Exception ex) when (!token.IsCancellationRequested)
                        {
                            // An error from one action is reported and the cycle moves on; it does
                            // not stop the worker. Once Stop is called, the failure ends the cycle
                            // unreported.
                            this.OnErrorOccured(this, new ExceptionEventArgs(ex));
                        }
                        finally
                        {
                            if (item.IsReachedUpperLimit == true)
                                this.UnregisterAction(item.Id);
                        }
                    }

                    stopwatch.Stop();
                    var executeTime = stopwatch.ElapsedMilliseconds;
                    // The run time is taken out of the wait, so a 100 ms cycle with 30 ms of work
                    // waits 70 ms. An overrun starts the next cycle at once with no catch-up.
                    var sleepTime = cycleTime - executeTime;
                    if (sleepTime < 0) sleepTime = 0;

                    // This delay has no token, so cancellation is noticed only after it ends.
                    await Task.Delay((int)sleepTime).ConfigureAwait(false);
                }
            }, token).ConfigureAwait(false);
        }

        /// <summary>
        /// 작업 실행 목록을 갱신합니다.
        /// </summary>
        private void UpdateActions()
        {
            this.exclusingActionHelper.LockForWrite(() =>
            {
                // The actions list, which only the cycle thread uses, is changed under the same
                // write lock that clears the waiting lists, so nothing queued meanwhile is lost.
                this.actions.AddRange(this.registrationWaitings);
                this.actions.RemoveAll(item => this.unregistrationWaitings.Contains(item.Id));
                this.registrationWaitings.Clear();
                this.unregistrationWaitings.Clear();
            });
        }
    }
}
