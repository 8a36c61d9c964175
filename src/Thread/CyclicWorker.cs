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
    public class CyclicWorker
    {
        private class ActionInfo
        {

            public const int InfiniteExecutionCount = 0;

            private readonly Action action;

            private int executionCount;



            /// <summary>
            /// Infinite is 0, so passing 0 as the limit also means unlimited.
            /// </summary>
            public ActionInfo(Action action) : this(Guid.NewGuid(), action, CyclicWorker.ActionInfo.InfiniteExecutionCount) { }

            public ActionInfo(Action action, int maximumExecutionCount) : this(Guid.NewGuid(), action, maximumExecutionCount) { }

            private ActionInfo(Guid id, Action action, int maximumExecutionCount)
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
                    if (this.MaximumExecutionCount == ActionInfo.InfiniteExecutionCount) return false;
                    return this.executionCount >= this.MaximumExecutionCount;
                }
            }


            public void Execute()
            {
                // The count goes up before the call, so a failing run still counts toward the
                // limit.
                this.executionCount++;
                this.action();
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
        private readonly List<ActionInfo> actions = new List<ActionInfo>();
        private readonly List<ActionInfo> registrationWaitings = new List<ActionInfo>();
        private readonly List<Guid> unregistrationWaitings = new List<Guid>();

        private readonly ExclusingActionHelper exclusingActionHelper = new ExclusingActionHelper();


        /// <summary>
        /// Task의 실행 유무
        /// </summary>
        public bool IsRunning => (
                this.task != null &&
                this.task.IsCompleted == false
            );


        /// <summary>
        /// 주어진 Task 작업을 종료가 아닌 주기적인 Task 작업으로 나눠, 지정한 주기만큼 실행합니다.
        /// </summary>
        /// <param name="cycleTime">Task가 지정하는 주기.(밀리초)입니다.</param>
        public void Start(int cycleTime)
        {
            if (this.IsRunning == true)
                throw new Exception("Already running.");

            this.tokenSource = new CancellationTokenSource();

            this.task = this.CycleWorkAsync(cycleTime, this.tokenSource.Token);
        }

        /// <summary>
        /// Task의 작업을 취소합니다.
        /// </summary>
        public void Stop()
        {
            if (this.IsRunning == false)
                return;

            // The loop checks the token only at the start of each cycle, so Stop waits for the
            // current cycle and its Sleep to finish.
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
        /// 주기적으로 실행할 Action을 등록합니다.
        /// </summary>
        /// <param name="action">등록할 Action</param>
        /// <returns>등록된 Action에 대한 식별자입니다.</returns>
        public Guid RegisterAction(Action action)
        {
            return this.RegisterAction(action, ActionInfo.InfiniteExecutionCount);
        }

        /// <summary>
        /// 주기적으로 실행할 Action을 등록합니다.
        /// </summary>
        /// <param name="action">등록할 Action</param>
        /// <param name="maximumExecutinCount">반복 실행할 최대 횟수</param>
        /// <returns>등록된 Action에 대한 식별자입니다.</returns>
        public Guid RegisterAction(Action action, int maximumExecutinCount)
        {
            Guid guid = default;
            this.exclusingActionHelper.LockForWrite(() =>
            {
                var info = new ActionInfo(action, maximumExecutinCount);
                this.registrationWaitings.Add(info);
                guid = info.Id;
            });
            // The action joins the running set only at the start of the next cycle.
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
            await Task.Run(() =>
            {
                while (true)
                {
                    var stopwatch = Stopwatch.StartNew();
                    token.ThrowIfCancellationRequested();

                    this.UpdateActions();

                    // Actions run synchronously on a single pool thread, in the order they were
                    // registered.
                    foreach (var item in this.actions)
                    {
                        try
                        {
                            item.Execute();
                        }
                        catch (Exception ex)
                        {
                            // A failing action is reported through the event and the remaining
                            // actions still run in this cycle.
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
                    // The sleep is shortened by the run time; for example, a 200 ms cycle with 250
                    // ms of work sleeps 0.
                    var sleepTime = cycleTime - executeTime;
                    if (sleepTime < 0) sleepTime = 0;

                    // Thread.Sleep blocks a pool thread and cannot be interrupted by the token.
                    global::System.Threading.Thread.Sleep((int)sleepTime);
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
                // The registration lists are applied and cleared under one write lock, so nothing
                // queued meanwhile is lost; the cycle thread alone changes actions.
                this.actions.AddRange(this.registrationWaitings);
                this.actions.RemoveAll(item => this.unregistrationWaitings.Contains(item.Id));
                this.registrationWaitings.Clear();
                this.unregistrationWaitings.Clear();
            });
        }
    }
}
