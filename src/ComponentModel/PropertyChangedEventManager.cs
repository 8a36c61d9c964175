/*
 * Connects PropertyChanged notifications to the shared weak event manager. RegisterEvent and
 * UnregisterEvent attach and detach OnEventOccured on a source's PropertyChanged event. One shared
 * instance per container is exported under three contracts, so listeners importing either base
 * type get the same manager.
 */
using System.ComponentModel;
using System.ComponentModel.Composition;
using Velrano.CommonUtilities.ComponentModel.Abstract;

namespace Velrano.CommonUtilities.ComponentModel
{
    /// <summary>
    /// プロパティ変更通知を発生させるイベントのためのイベントハンドラー
    /// </summary>
    [PartCreationPolicy(CreationPolicy.Shared)]
    [Export]
    [Export(typeof(WeakEventManagerBase<INotifyPropertyChanged, PropertyChangedEventArgs>))]
    [Export(typeof(Design.Velrano.ComponentModal.IWeakEventManager<INotifyPropertyChanged, PropertyChangedEventArgs>))]
    internal class PropertyChangedEventManager : WeakEventManagerBase<INotifyPropertyChanged, PropertyChangedEventArgs>
    {
        protected override void RegisterEvent(INotifyPropertyChanged source)
        {
            source.PropertyChanged += this.OnEventOccured;
        }

        protected override void UnregisterEvent(INotifyPropertyChanged source)
        {
            source.PropertyChanged -= this.OnEventOccured;
        }
    }
}
