using System;

namespace Design.Velrano.ComponentModal
{
    /// <summary>
    /// Receives an event that a weak event manager passes on from its source.
    /// </summary>
    /// <typeparam name="TEventArgs"></typeparam>
    public interface IWeakEventReceiver<TEventArgs>
        where TEventArgs : EventArgs
    {
        /// <summary>
        /// Called by the manager once for each event raised by the source.
        /// </summary>
        void ReceiveEvent(object sender, TEventArgs e);
    }
}
