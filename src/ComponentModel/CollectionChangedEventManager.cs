/*
 * Connects CollectionChanged notifications to the shared weak event manager. The RegisterEvent and
 * UnregisterEvent overrides attach and detach OnEventOccured on a source's CollectionChanged
 * event. One shared instance per container is exported under three contracts, so listeners that
 * import either base type receive the same manager.
 */
using Velrano.CommonUtilities.ComponentModel.Abstract;
using System.Collections.Specialized;
using System.ComponentModel.Composition;

namespace Velrano.CommonUtilities.ComponentModel
{
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export]
    [Export(typeof(WeakEventManagerBase<INotifyCollectionChanged, NotifyCollectionChangedEventArgs>))]
    [Export(typeof(Design.Velrano.ComponentModal.IWeakEventManager<INotifyCollectionChanged, NotifyCollectionChangedEventArgs>))]
    internal class CollectionChangedEventManager : WeakEventManagerBase<INotifyCollectionChanged, NotifyCollectionChangedEventArgs>
    {
        protected override void RegisterEvent(INotifyCollectionChanged source)
        {
            source.CollectionChanged += this.OnEventOccured;
        }

        protected override void UnregisterEvent(INotifyCollectionChanged source)
        {
            source.CollectionChanged -= this.OnEventOccured;
        }
    }
}
