using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using InteractiveDataDisplay.WPF;
using ModbusLib.Utility.Modbus.Utility;
using Modbus.MemoryMap.MemoryMapDevice;

namespace Zalsaria.Utilites
{
    /// <summary>
    /// Подпись оси X графика: номер записи журнала в дату записи
    /// </summary>
    public class JournalIdToDateLabelProvider : ILabelProvider
    {
        private ObservableConcurrentDictionary<uint, JournalListInformation.JournalEntryInfomations> journalList;
        private readonly Dictionary<uint, DateTime> dates = new Dictionary<uint, DateTime>();

        /// <summary>
        /// The dictionary gives no access to its values, so the dates are taken from the entries
        /// it reports as added after this assignment.
        /// </summary>
        public ObservableConcurrentDictionary<uint, JournalListInformation.JournalEntryInfomations> JournalList
        {
            get => journalList;
            set
            {
                if (journalList != null)
                    journalList.CollectionChanged -= JournalList_CollectionChanged;
                journalList = value;
                if (journalList != null)
                    journalList.CollectionChanged += JournalList_CollectionChanged;
            }
        }

        private void JournalList_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action != NotifyCollectionChangedAction.Add)
                return;
            lock (dates)
            {
                foreach (JournalListInformation.JournalEntryInfomations entry in e.NewItems)
                    dates[(uint)entry.idEntry] = entry.dateTimeEntry;
            }
        }

        public string GetLabel(double value)
        {
            lock (dates)
            {
                if (dates.TryGetValue((uint)value, out DateTime date))
                    return date.ToString("dd.MM.yyyy HH:mm");
            }
            return value.ToString();
        }
    }
}
