/*
 * Wraps a handler as an IWeakEventReceiver so a manager can forward events to it. ReceiveEvent
 * calls the handler given at construction and does nothing if that handler was null.
 */
using System;
using Design.Velrano.ComponentModal;

namespace Velrano.CommonUtilities.ComponentModel
{
    internal class WeakEventReceiver<TEventArgs> : IWeakEventReceiver<TEventArgs>
       where TEventArgs : EventArgs
    {
        public WeakEventReceiver(EventHandler<TEventArgs> targetHandler)
        {
            this.Handler = targetHandler;
        }

        protected EventHandler<TEventArgs> Handler { get; }

        public void ReceiveEvent(object sender, TEventArgs e)
        {
            this.Handler?.Invoke(sender, e);
        }
    }
}
