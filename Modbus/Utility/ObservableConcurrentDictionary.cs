/*
 * Wraps a ConcurrentDictionary and raises CollectionChanged so bound views can follow it: Add
 * reports each new value, and NotifyObserversOfChange sends a Reset. Only adding is exposed, so
 * changes made inside stored values raise nothing until NotifyObserversOfChange is called.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace ModbusLib.Utility.Modbus.Utility
{
    /// <summary>
    /// A thread-safe dictionary that tells observers of each added value and, on request, of a
    /// change as a whole.
    /// </summary>
    public class ObservableConcurrentDictionary<TKey, TValue> : INotifyCollectionChanged
    {
        private readonly ConcurrentDictionary<TKey, TValue> dictionary = new ConcurrentDictionary<TKey, TValue>();

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public ICollection<TKey> Keys { get { return dictionary.Keys; } }

        public bool ContainsKey(TKey key)
        {
            return dictionary.ContainsKey(key);
        }

        public void Add(TKey key, TValue value)
        {
            // A duplicate key is skipped without an exception and without an event.
            if (dictionary.TryAdd(key, value))
            {
                // The handlers run synchronously on the thread that called Add, which need not be
                // the UI thread.
                CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(
                    NotifyCollectionChangedAction.Add, new List<TValue> { value }));
            }
        }

        public void NotifyObserversOfChange()
        {
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
