/*
 * Connects ListChanged notifications of an IBindingList to the shared weak event manager. The
 * overrides attach and detach OnEventOccured on the source's ListChanged event. A single shared
 * instance is exported under three contracts for listeners to import.
 */
using Velrano.CommonUtilities.ComponentModel.Abstract;
using System.ComponentModel;
using System.ComponentModel.Composition;

namespace Velrano.CommonUtilities.ComponentModel
{
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export]
    [Export(typeof(WeakEventManagerBase<IBindingList, ListChangedEventArgs>))]
    [Export(typeof(Design.Velrano.ComponentModal.IWeakEventManager<IBindingList, ListChangedEventArgs>))]
    internal class ListChangedEventManager : WeakEventManagerBase<IBindingList, ListChangedEventArgs>
    {
        protected override void RegisterEvent(IBindingList source)
        {
            source.ListChanged += this.OnEventOccured;
        }

        protected override void UnregisterEvent(IBindingList source)
        {
            source.ListChanged -= this.OnEventOccured;
        }
    }
}
