/*
 * Keeps weakly held event sources, each mapped to a list of weakly held receivers, so the manager
 * keeps neither side alive. Adding the first receiver for a source calls the derived class's
 * RegisterEvent. Removing the last receiver, or losing it to collection, calls UnregisterEvent.
 * Each public call first prunes dead sources and receivers with UpdateMap, then finds or creates
 * the source's entry through GetKeyValuePair. OnEventOccured passes an event from a sender to each
 * of its live receivers, and map changes and scans run inside the helper's LockForWrite and
 * LockForRead calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Design.Velrano.ComponentModal;

using Velrano.CommonUtilities;

namespace Velrano.CommonUtilities.ComponentModel.Abstract
{
    /// <summary>
    /// <inheritDoc cref="IWeakEventManager{TSource, TEventArgs}"/>
    /// </summary>
    /// <typeparam name="TSource"></typeparam>
    /// <typeparam name="TEventArgs"></typeparam>
    public abstract class WeakEventManagerBase<TSource, TEventArgs> : IWeakEventManager<TSource, TEventArgs>
        where TSource : class 
        where TEventArgs : EventArgs
    {
        private readonly ExclusingActionHelper exclusingActionHelper = new ExclusingActionHelper();
        /// <summary>
        /// Keys are distinct WeakReference objects, so entries are found by scanning with IsTarget
        /// rather than by key lookup.
        /// </summary>
        protected IDictionary<WeakReference<TSource>, List<WeakReference<IWeakEventReceiver<TEventArgs>>>> ListenerMap { get; } = new Dictionary<WeakReference<TSource>, List<WeakReference<IWeakEventReceiver<TEventArgs>>>>();

        /// <summary>
        ///   <para>Registers the event of <paramref name="source"/> </para>
        /// </summary>
        /// <param name="source"></param>
        protected abstract void RegisterEvent(TSource source);
        /// <summary>
        /// Called when a source's receiver list becomes empty, either from RemoveWeakReceiver or
        /// from UpdateMap.
        /// </summary>
        protected abstract void UnregisterEvent(TSource source);

        /// <inheritDoc/>
        public virtual void AddWeakReceiver(TSource source, IWeakEventReceiver<TEventArgs> listener)
        {
            source = source ?? throw new ArgumentNullException(nameof(source));
            listener = listener ?? throw new ArgumentNullException(nameof(listener));

            UpdateMap();

            var pair = GetKeyValuePair(source);
            pair.Value.Add(new WeakReference<IWeakEventReceiver<TEventArgs>>(listener));

            // Only the first receiver hooks the source: a second receiver makes Count 2, so
            // RegisterEvent is not called again. Adding the same listener twice stores two
            // references.
            if (pair.Value.Count == 1)
                RegisterEvent(source);
        }

        /// <inheritDoc/>
        public virtual void RemoveWeakReceiver(TSource source, IWeakEventReceiver<TEventArgs> listener)
        {
            source = source ?? throw new ArgumentNullException(nameof(source));
            listener = listener ?? throw new ArgumentNullException(nameof(listener));

            UpdateMap();

            var pair = GetKeyValuePair(source);
            // Every reference whose target is this listener instance is removed, so a listener
            // added twice is fully removed in one call.
            pair.Value.RemoveAll(reference => reference.Target() == listener);
            // A source with no entry gets an empty one from GetKeyValuePair, so UnregisterEvent
            // still runs for it here.
            if (pair.Value.Count == 0)
                UnregisterEvent(source);
        }

        /// <summary>
        /// <para><typeparamref name="TSource"/>にイベントが発生したら呼び出されます。</para>
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="eventArgs"></param>
        protected virtual void OnEventOccured(object sender, TEventArgs eventArgs)
        {
            UpdateMap();

            if (!(sender is TSource source))
                return;

            var pair = GetKeyValuePair(source);
            // A copy is walked, so a receiver may add or remove receivers from its handler.
            foreach (var receiverReference in pair.Value.ToList())
            {
                // Senders that are not TSource were ignored above, and a receiver collected after
                // pruning yields null here and is skipped.
                receiverReference.Target()?.ReceiveEvent(sender, eventArgs);
            }
        }

        private void UpdateMap()
        {
            exclusingActionHelper.LockForWrite(() =>
            {
                // Dead keys are copied to a list first, since removing from the dictionary while
                // enumerating it would throw.
                foreach (var entry in ListenerMap.Where(pair => !pair.Key.IsAlive()).ToList())
                {
                    ListenerMap.Remove(entry.Key);
                }

                foreach (var item in ListenerMap)
                {
                    // A live source whose receivers were all collected is unhooked, so the next
                    // receiver hooks it once.
                    if (item.Value.RemoveAll(receiver => !receiver.IsAlive()) > 0 && item.Value.Count == 0 && item.Key.TryGetTarget(out TSource liveSource))
                        UnregisterEvent(liveSource);
                }
            });
        }

        /// <summary>
        /// Returns the source's entry, adding a new one with an empty list if none exists. The list
        /// is the one held in the map, so callers' changes to it update the map.
        /// </summary>
        private KeyValuePair<WeakReference<TSource>, List<WeakReference<IWeakEventReceiver<TEventArgs>>>> GetKeyValuePair(TSource source)
        {
            KeyValuePair<WeakReference<TSource>, List<WeakReference<IWeakEventReceiver<TEventArgs>>>> keyValuePair = default;
            UpdateMap();
            bool found = false;
            exclusingActionHelper.LockForRead(delegate
            {
                foreach (var item in ListenerMap)
                {
                    if (item.Key.IsTarget(source))
                    {
                        keyValuePair = item;
                        found = true;
                        break;
                    }
                }
            });
            if (!found)
            {
                var sourceRef = new WeakReference<TSource>(source);
                exclusingActionHelper.LockForWrite(delegate
                {
                    keyValuePair = new KeyValuePair<WeakReference<TSource>, List<WeakReference<IWeakEventReceiver<TEventArgs>>>>(sourceRef, new List<WeakReference<IWeakEventReceiver<TEventArgs>>>());
                    ListenerMap.Add(keyValuePair);
                });
            }

            return keyValuePair;
        }
    }
}
