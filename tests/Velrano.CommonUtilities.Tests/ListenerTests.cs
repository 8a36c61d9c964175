/*
 * Checks the change listeners PropertyChangedListener, CollectionChangedListener and
 * ListChangedListener. Each test adds handlers, some filtered by property name or by change kind.
 * It then makes changes before Start, between Start and Stop, and after Stop or Dispose, and
 * compares what the handlers saw. One test checks that a source keeps delivering after an earlier
 * listener on it was dropped and collected, and that a handler may stop its own listener during
 * delivery. Another checks the MEF contract that ListChangedListener exports.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Runtime.CompilerServices;
using Velrano.CommonUtilities.ComponentModel;
using Xunit;

namespace Velrano.CommonUtilities.Tests
{
    /// <summary>
    /// Shares the "Composition" collection with CompositionTests, so these tests never run at the
    /// same time as those.
    /// </summary>
    [Collection("Composition")]
    public class ListenerTests
    {
        /// <summary>
        /// NoInlining keeps the listener a local of this separate method. Once the method returns,
        /// nothing on the test's stack refers to it, and the collections that follow can reclaim
        /// it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void StartAndDropListener(Person person) => new PropertyChangedListener(person).Start();

        [Fact]
        public void PropertyChangedListener_CallsHandlersBetweenStartAndStop()
        {
            var person = new Person();
            var all = new List<string>();
            var names = new List<string>();
            using (var listener = new PropertyChangedListener(person))
            {
                listener.AddHandler((sender, e) => all.Add(e.PropertyName));
                listener.AddHandler((sender, e) => names.Add(((Person)sender).Name), "Name");

                person.Name = "before start";
                listener.Start();
                // A second Start while already started must not double the delivery, so each
                // change below is seen once.
                listener.Start();
                person.Name = "Ann";
                // Assigning the same value again raises no change, so only one "Ann" is recorded.
                person.Name = "Ann";
                person.Age = 30;
                listener.Stop();
                person.Name = "after stop";
                listener.Start();
                person.Name = "Bob";
            }
            person.Name = "after dispose";

            // The changes made before Start, after Stop and after Dispose are missed, and a Start
            // after Stop resumes delivery, giving Name, Age, Name.
            Assert.Equal(new[] { "Name", "Age", "Name" }, all);
            Assert.Equal(new[] { "Ann", "Bob" }, names);
        }

        [Fact]
        public void ListenersOnOneSource_ShareItsEventAndStopOnTheirOwn()
        {
            var person = new Person();
            int first = 0, second = 0;
            var one = new PropertyChangedListener(person);
            var two = new PropertyChangedListener(person);
            one.AddHandler((sender, e) => first++);
            two.AddHandler((sender, e) => second++);
            one.Start();
            two.Start();

            // Both listeners see the first change, only two sees the second after one stops, and
            // nobody sees the third, giving counts of 1 and 2.
            person.Age = 1;
            one.Stop();
            person.Age = 2;
            two.Stop();
            person.Age = 3;

            Assert.Equal(1, first);
            Assert.Equal(2, second);
        }

        [Fact]
        public void SharedManager_HooksASourceOnceAfterItsReceiversAreCollectedAndLetsAHandlerStopItsListener()
        {
            var person = new Person();
            StartAndDropListener(person);
            // Collect, wait for finalizers and collect again, so that the dropped listener is
            // reclaimed before new listeners start on the same source.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            int count = 0, stopping = 0;
            var listener = new PropertyChangedListener(person);
            listener.AddHandler((sender, e) => count++);
            listener.Start();
            var selfStopping = new PropertyChangedListener(person);
            // This handler stops its own listener while the event is being delivered. The other
            // listener must still get both changes, and this one only the first.
            selfStopping.AddHandler((sender, e) => { stopping++; selfStopping.Stop(); });
            selfStopping.Start();

            person.Age = 1;
            person.Age = 2;

            Assert.Equal(2, count);
            Assert.Equal(1, stopping);
        }

        [Fact]
        public void CollectionChangedListener_FiltersOnTheChangeAction()
        {
            var items = new ObservableCollection<int>();
            var added = new List<object>();
            var listener = new CollectionChangedListener(items);
            // Filtering on the Add action keeps the removal from reaching the handler, and the add
            // after Stop is not delivered either.
            listener.AddHandler((sender, e) => added.Add(e.NewItems[0]), NotifyCollectionChangedAction.Add);
            listener.Start();

            items.Add(7);
            items.Remove(7);
            listener.Stop();
            items.Add(8);

            Assert.Equal(new object[] { 7 }, added);
        }

        [Fact]
        public void ListChangedListener_FiltersOnTheChangeType()
        {
            var items = new BindingList<string>();
            var added = new List<int>();
            var listener = new ListChangedListener(items);
            listener.AddHandler((sender, e) => added.Add(e.NewIndex), ListChangedType.ItemAdded);
            listener.Start();

            items.Add("a");
            items.RemoveAt(0);
            items.Add("b");
            listener.Stop();
            items.Add("c");

            // Both adds made while listening land at index 0 because the list is emptied between
            // them, and the removal is filtered out.
            Assert.Equal(new[] { 0, 0 }, added);
            // ListChangedListener's MEF part must export the IWeakEventListener contract for
            // IBindingList and ListChangedEventArgs, so the part can be found through that
            // interface.
            var contracts = new TypeCatalog(typeof(ListChangedListener)).Parts.Single().ExportDefinitions.Select(export => export.ContractName);
            Assert.Contains(AttributedModelServices.GetContractName(typeof(Design.Velrano.ComponentModal.IWeakEventListener<IBindingList, ListChangedEventArgs>)), contracts);
        }
    }
}
