/*
 * Checks NotificationObject's Set helper, the PropertyChagnedEventArgsCache it uses, and Message.
 * Person's properties go through Set, so the tests see which assignments raise PropertyChanged and
 * which argument objects are reused. The cache's expiration is static, so the test that changes it
 * restores it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Velrano.CommonUtilities.ComponentModel;
using Velrano.CommonUtilities.MVVM;
using Xunit;

namespace Velrano.CommonUtilities.Tests
{
    public class Person : NotificationObject
    {
        private string name;
        private int age;
        /// <summary>
        /// A public field, so a test can pass it by ref to Set and supply the property name itself.
        /// </summary>
        public int Counter;

        public string Name { get => this.name; set => this.Set(ref this.name, value); }

        public int Age { get => this.age; set => this.Set(ref this.age, value); }
    }

    public class NotificationTests
    {
        [Fact]
        public void Set_RaisesPropertyChangedWithCachedArgsOnlyOnAChange()
        {
            var person = new Person();
            var raised = new List<PropertyChangedEventArgs>();
            person.PropertyChanged += (sender, e) => { Assert.Same(person, sender); raised.Add(e); };

            person.Name = "Ann";
            person.Name = "Ann";
            person.Age = 3;
            person.Name = "Bob";

            Assert.Equal(new[] { "Name", "Age", "Name" }, raised.ConvertAll(e => e.PropertyName));
            // Both Name changes carry the same args object, and it is the one the cache returns
            // for "Name", so args are reused per name instead of being made for each change.
            Assert.Same(raised[0], raised[2]);
            Assert.Same(raised[0], PropertyChagnedEventArgsCache.GetEventArgs("Name"));
            // Counter is already 0, so Set returns false and raises nothing. Setting it to 1
            // returns true and raises a change with the given name.
            Assert.False(person.Set(ref person.Counter, 0));
            Assert.True(person.Set(ref person.Counter, 1, "Counter"));
            Assert.Equal("Counter", raised[3].PropertyName);
        }

        [Fact]
        public void ExpirationAndMessage_HoldWhatTheyAreGiven()
        {
            var sender = new object();
            Assert.Same(sender, new Message(sender).Sender);

            Assert.Equal(PropertyChagnedEventArgsCache.DefaultExpiration, PropertyChagnedEventArgsCache.Expiration);
            // Expiration is static state, so the finally block restores the default and leaves
            // other tests unaffected.
            PropertyChagnedEventArgsCache.Expiration = TimeSpan.FromMinutes(1);
            try
            {
                Assert.Equal(TimeSpan.FromMinutes(1), PropertyChagnedEventArgsCache.Expiration);
                Assert.Equal("Fresh", PropertyChagnedEventArgsCache.GetEventArgs("Fresh").PropertyName);
            }
            finally
            {
                PropertyChagnedEventArgsCache.Expiration = PropertyChagnedEventArgsCache.DefaultExpiration;
            }
        }
    }
}
