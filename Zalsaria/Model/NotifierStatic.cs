/*
 * Static counterpart of Notifier. One event serves every static property that uses it, so handlers
 * must filter by PropertyName. The sender is always null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Zalsaria.Model
{
    /// <summary>
    /// Статический двойник Notifier для статических свойств (Global).
    /// </summary>
    public class NotifierStatic
    {
        /// <summary>
        /// A static event keeps its subscribers alive until they unsubscribe.
        /// </summary>
        public static event PropertyChangedEventHandler PropertyChanged;

        public static void NotifyPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Unlike Notifier, the name is not checked against real properties.
            PropertyChanged?.Invoke(null, new PropertyChangedEventArgs(propertyName));
        }

        public static bool SetProperty<T>(ref T backingStore, T value,
                                     [CallerMemberName]string propertyName = "",
                                     Action onChanged = null,
                                     Func<T, T, bool> validateValue = null)
        {
            // Same rules as Notifier.SetProperty: an equal value or a vetoed value returns false
            // without raising the event.
            if (EqualityComparer<T>.Default.Equals(backingStore, value))
                return false;

            if (validateValue != null && !validateValue(backingStore, value))
                return false;

            backingStore = value;
            NotifyPropertyChanged(propertyName);
            onChanged?.Invoke();

            return true;
        }
    }
}
