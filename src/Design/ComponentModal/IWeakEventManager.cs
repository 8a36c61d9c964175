using System;

namespace Design.Velrano.ComponentModal
{
    /// <summary>
    /// Hooks the events of a source once and passes them on to receivers that it holds weakly.
    /// </summary>
    /// <typeparam name="TSource"></typeparam>
    /// <typeparam name="TEventArgs"></typeparam>
    public interface IWeakEventManager<TSource, TEventArgs>
        where TSource : class
        where TEventArgs : EventArgs
    {
        /// <summary>
        /// Registers <paramref name="listener"/> for the events of <paramref name="source"/>.
        /// </summary>
        void AddWeakReceiver(TSource source, IWeakEventReceiver<TEventArgs> listener);

        /// <summary>
        /// Removes <paramref name="listener"/> from the events of <paramref name="source"/>.
        /// </summary>
        void RemoveWeakReceiver(TSource source, IWeakEventReceiver<TEventArgs> listener);
    }
}
