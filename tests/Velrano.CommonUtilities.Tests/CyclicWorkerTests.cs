/*
 * Checks CyclicWorker and AsyncnousCyclicWorker in the same two ways. In the first, an action
 * registered with a count runs exactly that many times, an unlimited action stops once it is
 * unregistered, and an action's exceptions reach OnErrorOccured without stopping the later
 * actions. In the second, every one of many actions registered while the worker is already cycling
 * must still run.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Velrano.CommonUtilities.Thread;
using Xunit;

namespace Velrano.CommonUtilities.Tests
{
    public class CyclicWorkerTests
    {
        [Fact]
        public void CyclicWorker_RunsActionsEachCycleUntilStopped()
        {
            var worker = new CyclicWorker();
            var errors = new List<Exception>();
            worker.OnErrorOccured += (sender, e) => errors.Add(e.Exception);
            int limited = 0, unlimited = 0, afterError = 0;

            // The second argument caps how many times an action runs. The throwing action sits
            // between two counting actions, so the test shows that its failures leave later
            // actions running.
            worker.RegisterAction(() => limited++, 3);
            worker.RegisterAction(() => throw new InvalidOperationException("boom"), 2);
            worker.RegisterAction(() => afterError++, 2);
            var id = worker.RegisterAction(() => unlimited++);
            worker.Start(5);
            Assert.True(worker.IsRunning);

            // By the time the unlimited action has run six times, more cycles have passed than any
            // limited action asked for (3, 2 and 2), so the limited counts should be final.
            Assert.True(Wait.Until(() => unlimited >= 6));
            worker.UnregisterAction(id);
            // The counter is sampled twice, 50 ms apart. Equal samples show that the unregistered
            // action no longer runs, before Stop is called.
            Assert.True(Wait.Until(() => { int seen = unlimited; System.Threading.Thread.Sleep(50); return seen == unlimited; }));
            worker.Stop();

            Assert.False(worker.IsRunning);
            // The counts must equal the caps exactly: three runs, two runs after the failing
            // action, and one error for each of its two runs.
            Assert.Equal(3, limited);
            Assert.Equal(2, afterError);
            Assert.Equal(2, errors.Count);
            Assert.All(errors, e => Assert.Equal("boom", e.Message));
        }

        [Fact]
        public void CyclicWorker_RunsEveryActionRegisteredWhileRunning()
        {
            var worker = new CyclicWorker();
            int count = 0;
            worker.Start(0);

            // Registrations race with a worker that cycles with a zero argument. The count must
            // reach 20000, so no registration may be lost. Interlocked is used because the
            // increments happen on the worker's thread while this thread reads the count.
            for (int i = 0; i < 20000; i++)
                worker.RegisterAction(() => Interlocked.Increment(ref count), 1);

            Assert.True(Wait.Until(() => Volatile.Read(ref count) == 20000), "ran " + count);
            worker.Stop();
        }

        [Fact]
        public void AsyncnousCyclicWorker_RunsActionsEachCycleUntilStopped()
        {
            var worker = new AsyncnousCyclicWorker();
            var errors = new List<Exception>();
            worker.OnErrorOccured += (sender, e) => errors.Add(e.Exception);
            int limited = 0, unlimited = 0, afterError = 0;

            // The async worker's actions take a token and return a task. This one completes after
            // a yield, the counting ones complete synchronously, and the throwing one throws
            // before returning any task.
            worker.RegisterAction(async token => { await Task.Yield(); limited++; }, 3);
            worker.RegisterAction(token => throw new InvalidOperationException("boom"), 2);
            worker.RegisterAction(token => { afterError++; return Task.CompletedTask; }, 2);
            var id = worker.RegisterAction(token => { unlimited++; return Task.CompletedTask; });
            worker.Start(5);
            Assert.True(worker.IsRunning);

            Assert.True(Wait.Until(() => unlimited >= 6));
            worker.UnregisterAction(id);
            Assert.True(Wait.Until(() => { int seen = unlimited; System.Threading.Thread.Sleep(50); return seen == unlimited; }));
            worker.Stop();

            Assert.False(worker.IsRunning);
            Assert.Equal(3, limited);
            Assert.Equal(2, afterError);
            Assert.Equal(2, errors.Count);
        }

        [Fact]
        public void AsyncnousCyclicWorker_RunsEveryActionRegisteredWhileRunning()
        {
            var worker = new AsyncnousCyclicWorker();
            int count = 0;
            worker.Start(0);

            for (int i = 0; i < 20000; i++)
                worker.RegisterAction(token => { Interlocked.Increment(ref count); return Task.CompletedTask; }, 1);

            Assert.True(Wait.Until(() => Volatile.Read(ref count) == 20000), "ran " + count);
            worker.Stop();
        }
    }
}
