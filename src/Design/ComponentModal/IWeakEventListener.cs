using System;

namespace Design.Velrano.ComponentModal
{
    /// <summary>
    /// Listens to the events of a source through its <see cref="IWeakEventManager{TSource, TEventArgs}"/>.
    /// </summary>
    /// <typeparam name="TSource"></typeparam>
    /// <typeparam name="TEventArgs"></typeparam>
    public interface IWeakEventListener<TSource, TEventArgs>
        where TSource : class
        where TEventArgs : EventArgs
    {
    }
}
