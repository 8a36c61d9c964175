/*
 * Receives collection change notifications through the weak event manager that the base listener
 * imports, and can restrict a handler to one kind of change.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel.Composition;
using Velrano.CommonUtilities.ComponentModel;

namespace Velrano.CommonUtilities.ComponentModel
{
    /// <summary>
    /// コレクションの変更通知を受けるイベントリスナー
    /// </summary>
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [Export(typeof(WeakEventListener<INotifyCollectionChanged, NotifyCollectionChangedEventArgs>))]
    [Export]
    [Export(typeof(Design.Velrano.ComponentModal.IWeakEventListener<INotifyCollectionChanged, NotifyCollectionChangedEventArgs>))]
    public class CollectionChangedListener : WeakEventListener<INotifyCollectionChanged, NotifyCollectionChangedEventArgs>
    {
        /// <summary>
        /// コレクションの変更通知を受けるイベントリスナー
        /// </summary>
        /// <param name="source"></param>
        public CollectionChangedListener(INotifyCollectionChanged source)
            : base(source)
        {

        }

        /// <summary>
        /// コレクション変更時のイベンドハンドラを追加します
        /// </summary>
        /// <param name="handler">登録するイベントハンドラー</param>
        /// <param name="changedAction">コレクションの変更アクション</param>
        public void AddHandler(EventHandler<NotifyCollectionChangedEventArgs> handler, NotifyCollectionChangedAction changedAction)
        {
            // The action is captured in a filter, so a handler added for Add runs only when
            // eventArgs.Action is Add and is skipped for Remove or Reset. Each call adds a new
            // filter, so adding the same handler twice runs it twice.
            this.AddHandler(handler, eventArgs => eventArgs.Action == changedAction);
        }
    }
}
