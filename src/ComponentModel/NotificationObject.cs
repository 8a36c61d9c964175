/*
 * Base for objects that report property changes. Set stores a new value and raises PropertyChanged
 * with event arguments taken from a shared cache.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Velrano.CommonUtilities.MVVM;

namespace Velrano.CommonUtilities.ComponentModel
{
    public abstract class NotificationObject : Design.Velrano.ComponentModal.INotificationObject, INotifyPropertyChanged
    {
        public bool Set<T>(ref T field, T newValue, [CallerMemberName] string propertyName = "")
        {
            // Equal values, compared with the default comparer for T, leave the field unchanged
            // and raise nothing, so Set returns false.
            if (EqualityComparer<T>.Default.Equals(field, newValue))
            {
                return false;
            }

            field = newValue;
            this.RaisePropertyChanged(propertyName);
            return true;
        }

        protected virtual void RaisePropertyChanged(string propertyName)
        {
            this.PropertyChanged.Invoke(this, PropertyChagnedEventArgsCache.GetEventArgs(propertyName));
        }

        /// <summary>
        /// Starts with an empty handler, so Invoke in RaisePropertyChanged always has a delegate to
        /// call, even with no subscribers.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = (sender, e) => { };

    }
}
