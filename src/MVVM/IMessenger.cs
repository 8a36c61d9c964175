/*
 * Declares a messenger that registers per-recipient handlers for a message type, unregisters them
 * all or one at a time, and sends messages.
 */
using System;

namespace Velrano.CommonUtilities.Mvvm
{
    public interface IMessenger
    {
        /// <summary>
        /// Sends the specifried message.
        /// </summary>
        void Send<TMessage>(TMessage message);

        void Unregister<TMessage>(object recieved);

        void Unregister<TMessage>(object recieved, Action<TMessage> action);

        void Register<TMessage>(object recieved, Action<TMessage> action);
    }
}
