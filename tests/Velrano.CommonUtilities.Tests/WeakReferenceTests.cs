/*
 * Tests the weak-reference helpers by creating targets inside non-inlined factory methods so
 * nothing roots them, forcing a full collection, and then checking that live targets still work
 * while collected ones report dead or throw. Each test ends with GC.KeepAlive on its live targets
 * so they survive the collection until every assertion has run.
 */
using System;
using System.Runtime.CompilerServices;
using Xunit;

namespace Velrano.CommonUtilities.Tests
{
    public class WeakReferenceTests
    {
        private class Counter
        {
            public int Count;
            public void Increment() => this.Count++;
            public void Add(int value) => this.Count += value;
        }

        /// <summary>
        /// NoInlining keeps the new Counter confined to this call's frame, so once it returns
        /// nothing references the target and Collect can reclaim it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static WeakReference<Counter> MakeDeadReference() => new WeakReference<Counter>(new Counter());

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static WeakActionReference MakeDeadAction() => new WeakActionReference(new Counter().Increment);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static WeakActionReference<int> MakeDeadParameterAction() => new WeakActionReference<int>(new Counter().Add);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void AddGarbage(WeakCollection collection) => collection.Add(new Counter());

        /// <summary>
        /// The second collection reclaims objects whose finalizers ran during the wait.
        /// </summary>
        private static void Collect()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
        }

        [Fact]
        public void WeakReferenceEx_ReportsTheTargetWhileItLives()
        {
            var target = new Counter();
            var reference = new WeakReference<Counter>(target);
            var dead = MakeDeadReference();
            Collect();

            Assert.True(reference.IsAlive());
            Assert.True(reference.IsTarget(target));
            Assert.False(reference.IsTarget(new Counter()));
            Assert.Same(target, reference.Target());
            Assert.False(dead.IsAlive());
            // A dead reference is asserted not to match null, even though its Target() returns
            // null.
            Assert.False(dead.IsTarget(null));
            Assert.Null(dead.Target());
            GC.KeepAlive(target);
        }

        [Fact]
        public void WeakActionReference_ExecutesWhileTheTargetLivesAndThrowsAfter()
        {
            var target = new Counter();
            var action = new WeakActionReference(target.Increment);
            var parameterAction = new WeakActionReference<int>(target.Add);
            var dead = MakeDeadAction();
            var deadParameter = MakeDeadParameterAction();
            Collect();

            action.Execute();
            parameterAction.Execute(5);
            // Increment adds 1 and Add(5) adds 5, so Count reaches 6.
            Assert.Equal(6, target.Count);
            Assert.False(dead.IsAlive);
            // Assert.Throws<Exception> requires exactly Exception, not a derived type.
            Assert.Throws<Exception>(() => dead.Execute());
            Assert.Throws<Exception>(() => deadParameter.Execute(1));
            GC.KeepAlive(target);
        }

        [Fact]
        public void WeakCollection_HoldsLiveItemsAndPurgesCollectedOnes()
        {
            var first = new Counter();
            var second = new Counter();
            var collection = new WeakCollection { first, second };
            AddGarbage(collection);
            Collect();

            // The collected entry still counts before Purge, so Count is 3 while enumeration
            // yields only the two live items.
            Assert.Equal(3, collection.Count);
            Assert.True(collection.Contains(first));
            Assert.Equal(new object[] { first, second }, collection);
            var array = new object[3];
            // Copying at index 1 into a three-slot array fills slots 1 and 2 with the live items
            // and leaves slot 0 null.
            collection.CopyTo(array, 1);
            Assert.Equal(new object[] { null, first, second }, array);

            // Purge removes the collected entry, so Count drops to 2.
            collection.Purge();
            Assert.Equal(2, collection.Count);
            Assert.True(collection.Remove(first));
            // The second Remove returns false because first is already gone.
            Assert.False(collection.Remove(first));
            Assert.Equal(new object[] { second }, collection);
            collection.Clear();
            Assert.Empty(collection);
            GC.KeepAlive(second);
        }
    }
}
