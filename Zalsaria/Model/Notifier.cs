/*
 * Base class for view models. SetProperty stores a new value, raises PropertyChanged with the
 * caller's member name and then runs an optional callback. The event starts out holding an empty
 * delegate.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Zalsaria.Model
{
    /// <summary>
    /// Базовый класс уведомления об изменении свойств (как в CircleWatch).
    /// </summary>
    public class Notifier : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged = delegate { };

        protected void NotifyPropertyChanged(string prop)
        {
            // Names that TypeDescriptor does not list as properties of the runtime type are
            // dropped, so nothing is raised for them.
            if (TypeDescriptor.GetProperties(this)[prop] == null) return;
            var handler = PropertyChanged;
            handler?.Invoke(this, new PropertyChangedEventArgs(prop));
        }

        /// <summary>
        /// No name check is made here, so any name, including null, is raised.
        /// </summary>
        protected virtual void NotifyPropertyChangedNew([CallerMemberName] string propertyName = null)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            handler?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public bool SetProperty<T>(ref T backingStore, T value,
                                     [CallerMemberName]string propertyName = "",
                                     Action onChanged = null,
                                     Func<T, T, bool> validateValue = null)
        {
            // An equal value returns false with no event. validateValue receives the old and new
            // values and can veto the change.
            if (EqualityComparer<T>.Default.Equals(backingStore, value))
                return false;

            if (validateValue != null && !validateValue(backingStore, value))
                return false;

            // The field is set before the event so handlers read the new value; onChanged runs
            // only after all handlers have run.
            backingStore = value;
            NotifyPropertyChanged(propertyName);
            onChanged?.Invoke();

            return true;
        }
    }
}
