/*
 * Receives ListChanged notifications from an IBindingList through the imported weak event manager,
 * and can restrict a handler to one change type.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using System.ComponentModel.Composition;
using Velrano.CommonUtilities.ComponentModel;

namespace Velrano.CommonUtilities.ComponentModel
{
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [Export(typeof(WeakEventListener<IBindingList, ListChangedEventArgs>))]
    [Export]
    [Export(typeof(Design.Velrano.ComponentModal.IWeakEventListener<IBindingList, ListChangedEventArgs>))]
    public class ListChangedListener : WeakEventListener<IBindingList, ListChangedEventArgs>
    {
        public ListChangedListener(IBindingList source)
            : base(source)
        {

        }

        public void AddHandler(EventHandler<ListChangedEventArgs> handler, ListChangedType changeType)
        {
            // Filters on ListChangedType, so a handler added for ItemAdded does not run for
            // ItemDeleted or Reset. Each call adds its own filter.
            this.AddHandler(handler, eventArgs => eventArgs.ListChangedType == changeType);
        }
    }
}
