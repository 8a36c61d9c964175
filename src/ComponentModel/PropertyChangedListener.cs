/*
 * Receives property change notifications through the imported weak event manager, and can restrict
 * a handler to one property name.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.Composition;
using Velrano.CommonUtilities.ComponentModel;

namespace Velrano.CommonUtilities.ComponentModel
{
    /// <summary>
    /// プロパティ変更通知を受け取るリスナー
    /// </summary>
    [PartCreationPolicy(CreationPolicy.NonShared)]
    [Export(typeof(WeakEventListener<INotifyPropertyChanged,PropertyChangedEventArgs>))]
    [Export]
    [Export(typeof(Design.Velrano.ComponentModal.IWeakEventListener<INotifyPropertyChanged, PropertyChangedEventArgs>))]
    public class PropertyChangedListener : WeakEventListener<INotifyPropertyChanged, PropertyChangedEventArgs>
    {
        /// <summary>
        /// プロパティ変更通知を受け取るリスナー
        /// </summary>
        /// <param name="source"></param>
        public PropertyChangedListener(INotifyPropertyChanged source)
            :base(source)
        {

        }

        /// <summary>
        /// 特定のプロパティ変更時のイベントハンドラーを登録します
        /// </summary>
        /// <param name="handler">登録するイベントハンドラー</param>
        /// <param name="propertyName">プロパティ名</param>
        public void AddHandler(EventHandler<PropertyChangedEventArgs> handler, string propertyName)
        {
            // Names are compared with ordinal string equality, so a handler for "Name" ignores
            // "name". An event raised with a null or empty property name does not match a
            // non-empty name given here.
            this.AddHandler(handler, eventArgs => eventArgs.PropertyName == propertyName);
        }
    }
}
