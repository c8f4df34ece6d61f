/*
 * Keeps the device's event journal in WPF-bound collections: a background loop polls the Modbus
 * device about once a second, reads new journal records and their per-snapshot pixel flags, and
 * turns each new record into a JournalModel. Records reach the UI thread through the dispatcher.
 * There a set of snapshot numbers keeps a record from being added twice, and the same model is
 * copied into PictureJournals, PictureJournals2 and Global.PictureJournalsGlobal. In offline mode
 * the entries come from Global.offlineJournalEntries instead of the device. Sorted and
 * period-filtered views sit over the static collections, and two commands export PictureJournals2
 * to CSV or load it back; StartTaskUpdate must be called for polling to begin.
 */
using Zalsaria.Command;
using Zalsaria.Controls;
using Zalsaria.Dialogs;
using Zalsaria.Model;
using Zalsaria.Utilites;
using Modbus.MemoryMap;
using Modbus.MemoryMap.MemoryMapDevice;
using Modbus.ModbusClient;
using Modbus.Utility;
using Microsoft.Win32;
using NLog;
using OxyPlot.Annotations;
using OxyPlot;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Threading;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using System.Windows;
namespace Zalsaria.ModelView
{
    /// <summary>
    /// View model for the journal screen; its static collections are shared by every instance, and
    /// each new instance empties them in its constructor, so creating one discards entries
    /// collected by an earlier one.
    /// </summary>
    public class ZalsariaJournalModelView : BaseModelView
    {
        #region Static fields
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Primary list of journal entries built from device records; PeopleView and
        /// LevelsPeopleView are both views over it, and the constructor registers it for
        /// cross-thread binding.
        /// </summary>
        public static ObservableCollection<JournalModel> PictureJournals { get; set; } = new ObservableCollection<JournalModel>();

        /// <summary>
        /// Second list holding the same JournalModel objects as PictureJournals; the CSV export
        /// writes it, the CSV import replaces its contents, and viewPictureJournals2 sorts it by
        /// nom.
        /// </summary>
        public static ObservableCollection<JournalModel> PictureJournals2 { get; set; } = new ObservableCollection<JournalModel>();

        /// <summary>
        /// Refers to the object PictureJournals2 holds when the static fields are initialised
        /// (initialisers run in textual order, so PictureJournals2 is already set); assigning a new
        /// collection to PictureJournals2 later does not change this field.
        /// </summary>
        public static ObservableCollection<JournalModel> Videos = PictureJournals2;

        public static ObservableCollection<JournalModel> FilteredPictureJournals { get; set; } = new ObservableCollection<JournalModel>();

        private static object Locker = new object();


        private static bool isLocked = false;

        /// <summary>
        /// Handles additions to a journal list in the same way as the handler UpdateSettings
        /// attaches: each added device entry whose snapshot number is not yet in EntryList becomes
        /// a JournalModel in all three journal collections, and the filtered view is refreshed.
        /// </summary>
        private void OnJournalListChanged(object s, NotifyCollectionChangedEventArgs e)
        {
            // Only Add notifications are handled; removals, moves and resets leave the collections
            // untouched, and nothing is copied while userControl is null.
            if (e.Action == NotifyCollectionChangedAction.Add)
                if (userControl != null)
                {
                    // BeginInvoke queues the work without blocking the thread that changed the
                    // list, so the EntryList check and the additions for one batch happen in the
                    // same queued step on the UI thread.
                    userControl.Dispatcher.BeginInvoke((ThreadStart)delegate
                    {
                        foreach (JournalListInformation.JournalEntryInfomations newVal in e.NewItems)
                        {
                            // EntryList keys on the snapshot number cast to uint; a number seen
                            // before is skipped, so a record delivered again does not create a
                            // second row.
                            if (!EntryList.Contains((uint)newVal.snapshotNum))
                            {
                                Logger.Debug($"Добавлена запись в журнал {newVal.snapshotNum}");

                                // The displayed time is shifted by Global.TimeZoneOffset and
                                // formatted as HH:mm:ss | dd.MM.yyyy, the same text the export
                                // later puts in the file name; StageIsMask follows the firmware
                                // flag, not the record.
                                PictureJournals.Add(new JournalModel
                                {
                                    Id = newVal.snapshotNum,
                                    DateTime = Utilites.Utilites.TimeZoneCorrection(newVal.dateTimeEntry, ref Global.TimeZoneOffset).ToString("HH:mm:ss | dd.MM.yyyy"),
                                    dt = newVal.timestampSec,

                                    nom = newVal.snapshotNum, //Nom начинается с 0
                                    x = newVal.x,
                                    y = newVal.y,
                                    xhuman = newVal.x + 1, //x_human и y_human начинается с 1 (Для того чтобы не пересчитывать в журнале)
                                    yhuman = newVal.y + 1,
                                    Stage = newVal.stage,
                                    StageIsMask = Global.FwHasDtPixMaps,
                                    IsMark = Visibility.Collapsed,
                                    IsBlinkMark = Visibility.Collapsed,

                                    maxTempOverheat = newVal.maxOverheatT,
                                    lengthOverheat = newVal.overheatDurationMs
                                });

                                // Holds the number of the entry added last, which is not
                                // necessarily the highest number.
                                Global.snapshotNum = newVal.snapshotNum;

                                EntryList.Add((uint)newVal.snapshotNum);
                                // Enumerates a sorted copy, ordered by Id, because PictureJournals
                                // is added to inside the loop and changing a collection while
                                // enumerating it directly throws; entries missing from the other
                                // lists are appended in ascending Id order.
                                foreach (JournalModel entry in new ObservableCollection<JournalModel>(PictureJournals.OrderBy(p => p.Id)))
                                {
                                    if (!PictureJournals.Contains(entry))
                                    {
                                        PictureJournals.Add(entry);
                                    }

                                    if (!PictureJournals2.Contains(entry))
                                    {
                                        PictureJournals2.Add(entry);
                                    }

                                    // Appended at the end here; the offline path inserts at the
                                    // front instead.
                                    if (!Global.PictureJournalsGlobal.Contains(entry))
                                    {
                                        Global.PictureJournalsGlobal.Add(entry);
                                    }
                                }

                                PictureJournals.OrderBy(p => p.nom).ToList();
                                PictureJournals2.OrderBy(p => p.nom).ToList();
                                Global.PictureJournalsGlobal.OrderBy(p => p.nom).ToList();

                                // FilterByPeriod reads Global.FilterMode and the current clock,
                                // which the view cannot observe, so the view is refreshed and the
                                // filter reassigned to re-test every entry, the new one included.
                                LevelsPeopleView.Refresh();
                                LevelsPeopleView.Filter = FilterByPeriod;
                                LevelsPeopleView.Refresh();
                            }

                        }
                    });
                }
        }

        #endregion

        /// <summary>
        /// Settings words read from the device on each online pass of UpdateSettings.
        /// </summary>
        private uint[] allUstValue;
        /// <summary>
        /// Device journal obtained once by UpdateSettings; its JournalList raises the change
        /// notifications that fill the collections, and it stays null until GetJournal returns an
        /// object.
        /// </summary>
        private JournalListInformation Journal;
        private JournalListInformation PictureJournal;
        /// <summary>
        /// Cached delegate: because the same instance is reused, removing it before adding it keeps
        /// exactly one subscription.
        /// </summary>
        private NotifyCollectionChangedEventHandler journalListChanged;

        /// <summary>
        /// Requests pixel flags for a range of snapshots and decodes them into
        /// Global.GetActivePixBySnaps and Global.GetNonResetPixBySnaps, indexed by snapshot number.
        /// The reply starts with two 16-bit fields, the real base snapshot and the count, followed
        /// by bytes carrying four snapshots each, two bits per snapshot, read from the base
        /// downward. Example: a 6-byte reply with base 5 and count 10 has 2 payload bytes, so
        /// readCount is min(10, 8, 6) = 6 and snapshots 5 to 0 are set. The returned array is newly
        /// allocated with length readCount * 2; the decoded flags are written only to the globals.
        /// </summary>
        public bool[] UpdatePixMatrixInfo(short curBase, short curCount)
        {
            // While device polling is paused, for example during the CSV export, no request is
            // sent and null is returned.
            if (Global.IsPauseDeviceThreadUpdate == true) return null;
            try
            {
                var data = Global.modbusClient.GetMemMap(DeviceId.MasterDevice).UpdatePixMatrix(curBase, curCount);
                // Fewer than four bytes means the two header fields are incomplete.
                if (data == null || data.Length < 4) return null;

                var buf = new byte[2];
                Array.Copy(data, 0, buf, 0, 2);
                var curBaseReal = global::Modbus.Utility.Convert.GetInt16(buf, 0);
                Array.Copy(data, 2, buf, 0, 2);
                var count = global::Modbus.Utility.Convert.GetInt16(buf, 0);

                // A negative base or a non-positive count yields null before any global array is
                // touched.
                if (curBaseReal < 0 || count <= 0) return null;

                int readCount = count;
                // Each payload byte after the 4-byte header holds four snapshots, so n payload
                // bytes cover at most 4n snapshots.
                int maxCount = (data.Length - 4) * 4;
                if (readCount > maxCount) readCount = maxCount;
                // Reading walks from curBaseReal down to zero, so at most curBaseReal + 1
                // snapshots exist to fill; this keeps snapIndex from going negative.
                if (readCount > curBaseReal + 1) readCount = curBaseReal + 1;
                if (readCount <= 0) return null;

                // An array shorter than curBaseReal + 1 is replaced by a new all-false one, which
                // drops flags stored earlier; a longer array is kept and only its read range is
                // overwritten.
                if (Global.GetNonResetPixBySnaps == null || Global.GetNonResetPixBySnaps.Length < curBaseReal + 1) Global.GetNonResetPixBySnaps = new bool[curBaseReal + 1];
                if (Global.GetActivePixBySnaps == null || Global.GetActivePixBySnaps.Length < curBaseReal + 1) Global.GetActivePixBySnaps = new bool[curBaseReal + 1];
                int snapIndex = curBaseReal;
                int bitShift = 0;
                for (int i = 0; i < readCount; i++)
                {
                    // i = 0..3 read byte 4, i = 4..7 read byte 5, and so on.
                    var byteIndex = i / 4 + 4;
                    if (snapIndex < 0 || snapIndex >= Global.GetActivePixBySnaps.Length || snapIndex >= Global.GetNonResetPixBySnaps.Length || byteIndex >= data.Length) break;
                    var packedByte = data[byteIndex];
                    // The lower bit of each pair is the active flag and the upper bit the
                    // non-reset flag; for i = 1 these are bits 2 and 3.
                    Global.GetActivePixBySnaps[snapIndex] = ((packedByte >> bitShift) & 1) == 1;
                    bitShift++;
                    Global.GetNonResetPixBySnaps[snapIndex] = ((packedByte >> bitShift) & 1) == 1;
                    bitShift++;
                    // bitShift runs 0,2,4,6 and wraps, which moves reading to the next byte at the same
                    // time as byteIndex advances.
                    bitShift = bitShift % 8;
                    snapIndex--;
                }
                return new bool[readCount * 2];
            }
            catch (Exception e)
            {
                // Any failure in the request or the decoding is logged and reported as null, so a
                // caller sees the same result as for an empty reply.
                Logger.Error(e);
                return null;
            }
        }

        /// <summary>
        /// One polling pass, called from UpdateCurrentModelZalsaria. Every offline pass returns
        /// true; online it returns true when the device journal exists, and false when the journal
        /// window is closed, polling is paused or GetJournal gave null, after which the caller
        /// checks the connection. Online it refreshes the settings and the clock offset, attaches
        /// the handler that copies new records into the collections, and reads new records.
        /// </summary>
        protected override bool UpdateSettings(CancellationToken cancellationToken)
        {
            // Without the journal window open nothing is read; the two-second sleep slows the
            // caller's loop, which also waits a second after each pass.
            if (Global.IsDeviceWindow == false)
            {
                Thread.Sleep(2000);
                return false;
            }
            if (Global.isOfflineMode)
            {
                // No offline data yet: wait and report success so the loop keeps running until
                // entries arrive.
                if (Global.offlineJournalEntries == null)
                {
                    Thread.Sleep(2000);
                    return true;
                }
                if (Global.offlineJournalEntries != null)
                {
                    var data = Global.offlineJournalEntries;

                    // The whole offline set is walked on every pass; EntryList makes later passes
                    // skip entries already added.
                    foreach (JournalListInformation.JournalEntryInfomations newVal in data)
                    {
                        if (!EntryList.Contains((uint)newVal.snapshotNum))
                        {
                            Logger.Debug($"Добавлена запись в журнал {newVal.snapshotNum}");

                            // Invoke blocks the polling thread until the UI thread has added the
                            // entry, so EntryList already holds its number when the next item is
                            // checked and duplicates within the data are skipped.
                            Application.Current.Dispatcher.Invoke((ThreadStart)delegate
                            {
                                // Offline entries show dateTimeEntry as stored, with no time-zone
                                // correction, take StageIsMask from the entry itself, and carry no
                                // overheat values.
                                PictureJournals.Add(new JournalModel
                                {
                                    Id = newVal.snapshotNum,
                                    DateTime = newVal.dateTimeEntry.ToString("HH:mm:ss | dd.MM.yyyy"),
                                    dt = newVal.timestampSec,

                                    nom = newVal.snapshotNum, //Nom начинается с 0
                                    x = newVal.x,
                                    y = newVal.y,
                                    xhuman = newVal.x + 1, //x_human и y_human начинается с 1 (Для того чтобы не пересчитывать в журнале)
                                    yhuman = newVal.y + 1,
                                    Stage = newVal.stage,
                                    StageIsMask = newVal.stageIsMask,
                                    IsMark = Visibility.Collapsed,
                                    IsBlinkMark = Visibility.Collapsed
                                });

                                Global.snapshotNum = newVal.snapshotNum;

                                EntryList.Add((uint)newVal.snapshotNum);
                                foreach (JournalModel entry in new ObservableCollection<JournalModel>(PictureJournals.OrderBy(p => p.Id)))
                                {
                                    if (!PictureJournals.Contains(entry))
                                    {
                                        PictureJournals.Add(entry);
                                    }

                                    if (!PictureJournals2.Contains(entry))
                                    {
                                        PictureJournals2.Add(entry);
                                    }

                                    if (!Global.PictureJournalsGlobal.Contains(entry))
                                    {
                                        // Offline, entries go to the front of the global list, so
                                        // its order is the reverse of processing order.
                                        Global.PictureJournalsGlobal.Insert(0, entry);
                                    }
                                }

                                PictureJournals.OrderBy(p => p.nom).ToList();
                                PictureJournals2.OrderBy(p => p.nom).ToList();
                                Global.PictureJournalsGlobal.OrderByDescending(p => p.nom).ToList();

                                LevelsPeopleView.Refresh();
                                LevelsPeopleView.Filter = FilterByPeriod;
                                LevelsPeopleView.Refresh();
                            });

                        }

                    }
                    return true;
                }

                return true;
            }
            // Paused polling skips the pass; false makes the caller check the connection.
            if (Global.IsPauseDeviceThreadUpdate == true) return false;

            if (!Global.isOfflineMode)
            {
                // Read with GetSettings(false) on every online pass.
                allUstValue = Global.modbusClient.GetMemMap(DeviceId.MasterDevice).GetSettings(false);

            }
            else
            {
                allUstValue = Global.allUstValue;
            }

            // Refreshes Global.TimeZoneOffset from the device before new records are converted,
            // since the Add handler formats their times with it.
            Global.modbusClient.GetMemMap(DeviceId.MasterDevice).GetDateTime(ref Global.TimeZoneOffset);


            // GetJournal(1) is requested until it returns an object; after that the same journal
            // is reused and only its new records are read.
            if (Journal == null)
            {
                Journal = Global.modbusClient.GetMemMap(DeviceId.MasterDevice).GetJournal(1);

            }
            if (Journal != null)
            {

                // Device entries added to JournalList reach the UI through this handler; the work
                // is posted to the dispatcher because the list changes on the polling thread. The
                // handler is made once and detached before it is attached, so passes add no copies.
                journalListChanged ??= (s, e) =>
                {
                    if (e.Action == NotifyCollectionChangedAction.Add)
                        if (userControl != null)
                            userControl.Dispatcher.BeginInvoke((ThreadStart)(() =>
                            {
                                foreach (JournalListInformation.JournalEntryInfomations newVal in e.NewItems)
                                {
                                    if (!EntryList.Contains((uint)newVal.snapshotNum))
                                    {
                                        Logger.Debug($"Добавлена запись в журнал {newVal.snapshotNum}");
                                        // Same conversion and copying as OnJournalListChanged,
                                        // with the time-zone offset read when the queued delegate
                                        // runs.
                                        PictureJournals.Add(new JournalModel
                                        {
                                            Id = newVal.snapshotNum,
                                            DateTime = Utilites.Utilites.TimeZoneCorrection(newVal.dateTimeEntry, ref Global.TimeZoneOffset).ToString("HH:mm:ss | dd.MM.yyyy"),
                                            dt = newVal.timestampSec,

                                            nom = newVal.snapshotNum, //Nom начинается с 0
                                            x = newVal.x,
                                            y = newVal.y,
                                            xhuman = newVal.x + 1, //x_human и y_human начинается с 1 (Для того чтобы не пересчитывать в журнале)
                                            yhuman = newVal.y + 1,
                                            Stage = newVal.stage,
                                            StageIsMask = Global.FwHasDtPixMaps,
                                            IsMark = Visibility.Collapsed,
                                            IsBlinkMark = Visibility.Collapsed,

                                            maxTempOverheat = newVal.maxOverheatT,
                                            lengthOverheat = newVal.overheatDurationMs
                                        });

                                        Global.snapshotNum = newVal.snapshotNum;

                                        EntryList.Add((uint)newVal.snapshotNum);

                                        foreach (JournalModel entry in new ObservableCollection<JournalModel>(PictureJournals.OrderBy(p => p.Id)))
                                        {
                                            if (!PictureJournals.Contains(entry))
                                            {
                                                PictureJournals.Add(entry);
                                            }

                                            if (!PictureJournals2.Contains(entry))
                                            {
                                                PictureJournals2.Add(entry);
                                            }

                                            if (!Global.PictureJournalsGlobal.Contains(entry))
                                            {
                                                Global.PictureJournalsGlobal.Add(entry);
                                            }
                                        }

                                        PictureJournals.OrderBy(p => p.nom).ToList();
                                        PictureJournals2.OrderBy(p => p.nom).ToList();
                                        Global.PictureJournalsGlobal.OrderBy(p => p.nom).ToList();

                                        LevelsPeopleView.Refresh();
                                        LevelsPeopleView.Filter = FilterByPeriod;
                                        LevelsPeopleView.Refresh();
                                    }

                                }

                            }));
                };
                Journal.JournalList.CollectionChanged -= journalListChanged;
                Journal.JournalList.CollectionChanged += journalListChanged;

                // Firmware level code passed to the record reader: 4 when FlagFWUpper470 is set,
                // otherwise 1 when FlagFWUpper450 is set, otherwise 0; the 470 flag is checked
                // first.
                var fwVer = 0;
                if (Global.FlagFWUpper470)
                {
                    fwVer = 4;
                }
                else if (Global.FlagFWUpper450) fwVer = 1;

                // Reads the device's new records into Journal together with the per-snapshot pixel
                // flags held in the two global arrays.
                GetPictureJournalAppendLite(ref Global.GetNonResetPixBySnaps, ref Global.GetActivePixBySnaps, ref Journal, Global.TimeZoneOffset, fwVer);

                return true;
            }
            // GetJournal returned null; the next pass asks again.
            return false;
        }

        #region Picture magic

        /// <summary>
        /// Filtered view over PictureJournals, sorted by nom descending and filtered by
        /// FilterByPeriod; the same object is published as Global.LevelsPeopleView.
        /// </summary>
        public ListCollectionView LevelsPeopleView { get; set; }

        #endregion

        /// <summary>
        /// Default view of PictureJournals2, sorted by nom descending; being the default view, its
        /// sort also applies wherever PictureJournals2 is bound directly.
        /// </summary>
        public ICollectionView viewPictureJournals2 { get; set; }
        /// <summary>
        /// View over PictureJournals from a CollectionViewSource, sorted by dt descending and not
        /// filtered.
        /// </summary>
        public CollectionView PeopleView;

        private DateTime startdate = DateTime.Now;

        /// <summary>
        /// Separate lock objects registered for the two collections with BindingOperations.
        /// </summary>
        private readonly object _collectionOfObjectsSync = new object();
        private readonly object _collectionOfObjectsSync1 = new object();

        /// <summary>
        /// Snapshot numbers already turned into JournalModel rows; every add path checks it. It
        /// belongs to the instance and is not cleared when the CSV import replaces
        /// PictureJournals2.
        /// </summary>
        public HashSet<uint> EntryList = new HashSet<uint>() { };

        /// <summary>
        /// Sets up the views and commands and empties the shared static collections.
        /// </summary>
        public ZalsariaJournalModelView()
        {
            // Registration is queued on the application dispatcher, so it takes effect only when
            // the dispatcher runs it, after this constructor returns if the constructor itself
            // runs on the UI thread.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                BindingOperations.EnableCollectionSynchronization(PictureJournals, _collectionOfObjectsSync);
            }));
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                BindingOperations.EnableCollectionSynchronization(PictureJournals2, _collectionOfObjectsSync1);
            }));

            // Emptying the static lists discards entries from any earlier instance; since this
            // instance starts with an empty EntryList, records are added again, and offline data
            // is reset so the next offline pass waits for fresh entries.
            PictureJournals2.Clear();
            PictureJournals.Clear();
            Global.offlineJournalEntries = null;

            var viewSource = new CollectionViewSource { Source = PictureJournals };
            PeopleView = (CollectionView)viewSource.View;

            // Sorting by dt descending puts the most recent timestamp first.
            PeopleView.SortDescriptions.Add(new SortDescription("dt", ListSortDirection.Descending));

            LevelsPeopleView = new ListCollectionView(PictureJournals);
            Global.LevelsPeopleView = LevelsPeopleView;
            LevelsPeopleView.SortDescriptions.Add(new SortDescription("nom", ListSortDirection.Descending));
            // Entries are visible only when FilterByPeriod accepts them for the current
            // Global.FilterMode.
            LevelsPeopleView.Filter = FilterByPeriod;

            viewPictureJournals2 = CollectionViewSource.GetDefaultView(PictureJournals2);
            viewPictureJournals2.SortDescriptions.Add(new SortDescription("nom", ListSortDirection.Descending));

            SaveJournalToCSVCommand = new LambdaCommand(ExportToCSVCommandExecuted);
            LoadJournalFromCSVCommand = new LambdaCommand(LoadJournalFromCSVCommandExecuted);
        }

        /// <summary>
        /// Passes the journal through to GetPictureJournalMaxCountLite and returns it. The call
        /// works on a local copy of the reference, so if that call replaces the journal through
        /// ref, the replacement is what is returned, while the caller's journalList variable is not
        /// reassigned.
        /// </summary>
        public JournalListInformation GetPictureJournalAppendLite(ref bool[] GetNonResetPix, ref bool[] GetActivePix, ref JournalListInformation journalList, int TimeZoneOffset, int ver)
        {
            var result = journalList;

            var type = result.JournalType;

            GetPictureJournalMaxCountLite(ref GetNonResetPix, ref GetActivePix, ref result, TimeZoneOffset, ver);

            return result;
        }

        /// <summary>
        /// Asks the device how many snapshots exist and stores the current count in
        /// resultList.newRecondCont. It then reads journal records downward from the start index
        /// returned by AddPictureDataFromScan, in batches of at most eight, and finally requests
        /// pixel flags for that start index. Returns the device's current count, or 0 when that
        /// count is zero or GetSnapCount returned null.
        /// </summary>
        public uint GetPictureJournalMaxCountLite(ref bool[] GetNonResetPix, ref bool[] GetActivePix, ref JournalListInformation resultList, int TimeZoneOffset, int ver)
        {
            ushort cur = 0;
            ushort max = 0;
            // GetSnapCount fills cur and max by ref; max is not used further here.
            var snapCount = Global.modbusClient.GetMemMap(DeviceId.MasterDevice).GetSnapCount(ref cur, ref max);
            var newcount = cur;
            resultList.newRecondCont = newcount;

            // With no records on the device nothing else is requested and newRecondCont stays 0.
            if (resultList.newRecondCont == 0) return 0;

            var newcountResult = resultList.AddPictureDataFromScan(snapCount, 4, 0, 1, 0, TimeZoneOffset, 0);

            short count = (short)Math.Min(newcount, (ushort)8);
            // Kept before the loop, since GetJournalRecs lowers newcountResult.
            var curBaseEntry = newcountResult.Value;

            // GetJournalRecs moves newcountResult down by ref; the loop ends once it drops below
            // zero or the journal window is closed.
            while (newcountResult >= 0)
            {
                // While polling is paused the loop sleeps and retries the same batch instead of
                // leaving, so a pause holds this thread in the loop until it ends.
                if (Global.IsPauseDeviceThreadUpdate == true)
                {
                    Thread.Sleep(100);
                    continue;
                }

                // Batch size: 20 remaining gives 8, 5 gives 5, 0 gives 0.
                count = Math.Min(newcountResult.Value, (short)8);

                // Closing the journal window stops reading part way, and the pixel-flag request
                // below is skipped while the window stays closed.
                if (Global.IsDeviceWindow == true)
                {
                    Global.modbusClient.GetMemMap(DeviceId.MasterDevice).GetJournalRecs(ref newcountResult, count, ref GetNonResetPix, ref GetActivePix, ref resultList, TimeZoneOffset, ver);
                }
                else
                    break;
            }

            // Uses the index saved before the loop and the size of the last batch read, or the
            // initial min(cur, 8) if the loop did not run.
            if (Global.IsDeviceWindow == true) Global.modbusClient.GetMemMap(DeviceId.MasterDevice).UpdatePixMatrixInfo(ref GetNonResetPix, ref GetActivePix, curBaseEntry, count);

            if (snapCount == null) return 0;

            return newcount;
        }

        #region ICollectionView MAGIC METHODS ICollectionView

        /// <summary>
        /// View filter for LevelsPeopleView: accepts a JournalModel whose time falls in the period
        /// chosen by Global.FilterMode, measured against the device clock online and the PC clock
        /// offline.
        /// </summary>
        private bool FilterByPeriod(object item)
        {
            var m = item as JournalModel;
            if (m != null)
            {
                // Offline, dt is compared as seconds directly; online it is divided by 1000 first,
                // and integer division drops the remainder, so 1999 becomes 1.
                ulong entryTimeSec = 0;
                if (Global.isOfflineMode)
                {
                    entryTimeSec = m.dt;

                }
                else
                {
                    entryTimeSec = m.dt / 1000;
                }
                // Mode 0 shows every entry.
                if (Global.FilterMode == 0)
                {
                    return true;
                }
                // Mode 1: from the start of the reference day to its end, both bounds included.
                if (Global.FilterMode == 1)
                {
                    DateTime dt;
                    if (Global.isOfflineMode)
                    {
                        dt = DateTime.Now;
                        Utilites.Utilites.DateTimeToUnixTimestamp(dt);
                    }
                    else
                    {
                        dt = Global.GetTimeDevice();
                        Utilites.Utilites.DateTimeToUnixTimestamp(dt);
                    }
                    long Timeob = (long)entryTimeSec;

                    var daystart = Utilites.Utilites.DateTimeToUnixTimestamp(Utilites.Utilites.StartOfDay(dt));
                    var dayend = Utilites.Utilites.DateTimeToUnixTimestamp(Utilites.Utilites.EndOfDay(dt.ToLocalTime()));
                    if (Timeob >= daystart && Timeob <= dayend)
                    {
                        return true;
                    }

                    return false;

                }
                else if (Global.FilterMode == 2)
                {
                    // Mode 2: the whole previous day, one day before the reference time.
                    DateTime dt;
                    if (Global.isOfflineMode)
                    {
                        dt = DateTime.Now;
                        Utilites.Utilites.DateTimeToUnixTimestamp(dt);
                    }
                    else
                    {
                        dt = Global.GetTimeDevice();
                        Utilites.Utilites.DateTimeToUnixTimestamp(dt);
                    }
                    long Timeob = (long)entryTimeSec;
                    var daystart = Utilites.Utilites.DateTimeToUnixTimestamp(Utilites.Utilites.StartOfDay(dt.AddDays(-1)));
                    var dayend = Utilites.Utilites.DateTimeToUnixTimestamp(Utilites.Utilites.EndOfDay(dt.AddDays(-1).ToLocalTime()));
                    if (Timeob >= daystart && Timeob <= dayend)
                    {
                        return true;
                    }

                    return false;
                }
                else if (Global.FilterMode == 3)
                {
                    // Mode 3: from the start of the day seven days back to the end of the
                    // reference day, eight calendar days in all.
                    DateTime dt;
                    if (Global.isOfflineMode)
                    {
                        dt = DateTime.Now;
                        Utilites.Utilites.DateTimeToUnixTimestamp(dt);
                    }
                    else
                    {
                        dt = Global.GetTimeDevice();
                        Utilites.Utilites.DateTimeToUnixTimestamp(dt);
                    }
                    long Timeob = (long)entryTimeSec;
                    var daystart = Utilites.Utilites.DateTimeToUnixTimestamp(Utilites.Utilites.StartOfDay(dt.AddDays(-7)));
                    var dayend = Utilites.Utilites.DateTimeToUnixTimestamp(Utilites.Utilites.EndOfDay(dt.ToLocalTime()));
                    if (Timeob >= daystart && Timeob <= dayend)
                    {
                        return true;
                    }

                    return false;
                }
                else if (Global.FilterMode == 4)
                {

                    // Mode 4: the same shape reaching thirty days back, thirty-one calendar days
                    // in all.
                    DateTime dt;
                    if (Global.isOfflineMode)
                    {
                        dt = DateTime.Now;
                        Utilites.Utilites.DateTimeToUnixTimestamp(dt);
                    }
                    else
                    {
                        dt = Global.GetTimeDevice();
                        Utilites.Utilites.DateTimeToUnixTimestamp(dt);
                    }
                    long Timeob = (long)entryTimeSec;
                    var daystart = Utilites.Utilites.DateTimeToUnixTimestamp(Utilites.Utilites.StartOfDay(dt.AddDays(-30)));
                    var dayend = Utilites.Utilites.DateTimeToUnixTimestamp(Utilites.Utilites.EndOfDay(dt.ToLocalTime()));
                    if (Timeob >= daystart && Timeob <= dayend)
                    {
                        return true;
                    }
                    return false;
                }
                else if (Global.FilterMode == 5)
                {
                    // Mode 5: a custom range from Global.DPmin to Global.DPmax with both bounds
                    // excluded, so an entry exactly at either bound is hidden.
                    if (entryTimeSec > Global.DPmin && entryTimeSec < Global.DPmax)
                    {
                        return true;
                    }
                    return false;
                }
                // Any other FilterMode value hides every entry.
                return false;
            }
            // Items that are not JournalModel are hidden.
            return false;
        }

        #endregion




        #region Task update
        /// <summary>
        /// Source of the token for the current polling task; null before the first start and after
        /// StopTaskUpdate.
        /// </summary>
        private CancellationTokenSource _cts;
        private Task _updateTask;

        /// <summary>
        /// Stops any previous loop first so only one token is live, then runs the loop on a pool
        /// thread.
        /// </summary>
        public void StartTaskUpdate()
        {
            StopTaskUpdate();
            _cts = new CancellationTokenSource();
            // Passing the token to Task.Run as well means a task cancelled before it starts never
            // runs the loop.
            _updateTask = Task.Run(() => UpdateCurrentModelZalsaria(_cts.Token), _cts.Token);
        }
        /// <summary>
        /// Signals cancellation and releases the source without waiting for the task to finish; the
        /// loop notices at its next check or during its one-second wait.
        /// </summary>
        public void StopTaskUpdate()
        {
            if (_cts != null)
            {
                try
                {
                    _cts.Cancel();
                }
                catch (AggregateException ex)
                {
                    // Проигнорируйте исключения, если задача была отменена
                }
                finally
                {
                    _cts.Dispose();
                    _cts = null;
                    _updateTask = null;
                }
            }
        }
        /// <summary>
        /// Polling loop that runs a pass roughly every second until cancelled. A failed pass also
        /// consults CheckConnectAndMessage; if that fails too and the journal window is closed, the
        /// loop sets Global.IsStopThreadUpdate and ends.
        /// </summary>
        public override void UpdateCurrentModelZalsaria(CancellationToken cancellationToken)
        {
            // Tells bindings to read IsOffline once, at loop start; later mode changes are not
            // announced here.
            NotifyPropertyChanged(nameof(IsOffline));

            while (!cancellationToken.IsCancellationRequested)
            {
                if (Global.isOfflineMode)
                {
                    // Because && short-circuits, CheckConnectAndMessage runs only after a failed
                    // pass.
                    if (!UpdateSettings(cancellationToken) && !CheckConnectAndMessage() && !Global.IsDeviceWindow)
                    {
                        Global.IsStopThreadUpdate = true;
                        return;
                    }
                }
                else
                {
                    // Online, a closed journal window ends the loop at once, without setting
                    // IsStopThreadUpdate.
                    if (!Global.IsDeviceWindow)
                    {
                        return;
                    }

                    if (!UpdateSettings(cancellationToken) && !CheckConnectAndMessage() && !Global.IsDeviceWindow)
                    {
                        Global.IsStopThreadUpdate = true;
                        return;
                    }
                }
                // Waits up to 1000 ms but wakes immediately on cancellation.
                var cancelled = cancellationToken.WaitHandle.WaitOne(1000);
                if (cancelled)
                    break;

            }
        }
        #endregion

        #region Save/Load journal
        public ICommand SaveJournalToCSVCommand { get; set; }

        /// <summary>
        /// Fetches each entry's settings from its snapshot header and writes the journal to
        /// Documents\ZALSARIA\JournalSign. Device polling is paused for the whole export so it does
        /// not issue requests at the same time.
        /// </summary>
        private void ExportToCSVCommandExecuted(object param)
        {
            Global.IsPauseDeviceThreadUpdate = true;
            ProgressWindowError res;
            try
            {
                // The worker returns 0 on success, -1 when the user cancels and -2 when the
                // journal is empty or any step throws; the exception text goes only to the debug
                // log.
                res = DownloadingModalDialog.ShowProgressDialog("Экспорт журнала в CSV", "Загрузка данных журналов с устройства...", (updateProgress, isCancellationRequested) =>
                {
                    try
                    {
                        if (PictureJournals2.Count == 0) return -2;
                        uint allCount = ((uint)PictureJournals2.Count);
                        uint curCount = 0;

                        foreach (var m in PictureJournals2)
                        {
                            if (isCancellationRequested()) { return -1; }

                            // Each entry's header file is named after its number padded to four
                            // digits, so nom 42 gives /s/f/0042.i; the header supplies the
                            // settings columns written below.
                            var snum = m.nom.ToString("0000");
                            var path_jsign = "/s/f/" + snum + ".i";
                            var header = Global.modbusClient.GetMemMap(DeviceId.MasterDevice).GetHeaderFileSnap(path_jsign);
                            JournalModel.FillUstFromSnapHeader(m, header);

                            curCount++;
                            // Progress advances by one per entry out of the list's count.
                            updateProgress(curCount, allCount);
                        }

                        // SpecialFolder.Personal is the user's Documents folder; the ZALSARIA and
                        // JournalSign folders are created when absent.
                        var MyDocFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                        var path = MyDocFolder + "\\ZALSARIA\\";
                        if (!Directory.Exists(path)) Directory.CreateDirectory(path);
                        path += @"JournalSign\";
                        if (!Directory.Exists(path)) Directory.CreateDirectory(path);

                        // The name joins the first entry's time text, with '.' turned to '_', ':'
                        // to '.' and '|' to ' ', and the export time: text of the form HH:mm:ss |
                        // dd.MM.yyyy becomes HH.mm.ss   dd_MM_yyyy. The first entry is the first
                        // in collection order, not in a sorted view, and the export time uses hh,
                        // the 12-hour clock.
                        var filePath = path + PictureJournals2[0].DateTime.Replace('.', '_').Replace(':', '.').Replace('|', ' ') + " - " + DateTime.Now.ToString("yyyy_MM_dd hh.mm.ss") + ".csv";

                        #region  Journal saving

                        // false overwrites an existing file of the same name; Encoding.UTF8 writes
                        // a byte-order mark first.
                        using (var writer = new StreamWriter(filePath, false, Encoding.UTF8))
                        {
                            // The five dT and ambient columns appear only when the firmware has dT
                            // pixel maps, and the header and every row follow that one flag.
                            var pix470 = Global.FwHasDtPixMaps;
                            writer.Write("Индекс;Дата и Время;Пиксель; ; Максимальная температура, °C; Длительность перегрева, с; Допустимая температура 1 ступень, °C; Задержка срабатывания 1 ступень, сек; Допустимая температура 2 ступень, °C; Задержка срабатывания 2 ступень, с");
                            if (pix470)
                            {
                                writer.Write("; Превышение dT 1 ступень, °C; Задержка dT 1 ступень, сек; Превышение dT 2 ступень, °C; Задержка dT 2 ступень, с; Температура окружающей среды, °C");
                            }
                            writer.Write("\n");
                            // Second header row labelling the pixel columns; the loader skips both
                            // header rows.
                            writer.Write("; ;x;y; \n");
                            for (int i = 0; i < PictureJournals2.Count; i++)
                            {
                                var js = PictureJournals2[i];

                                // Every field ends with ';', so a base row splits into 11 parts
                                // and a row with the dT columns into 16, which matches the
                                // loader's length checks.
                                writer.Write($"{js.nom};{js.DateTime};");
                                writer.Write($"{js.xhuman};{js.yhuman};");
                                writer.Write($"{js.maxTempOverheat};");
                                writer.Write($"{js.lengthOverheat};");
                                writer.Write($"{js.ust_Tust_1};");
                                writer.Write($"{js.ust_t_srab_1};");
                                writer.Write($"{js.ust_Tust_2};");
                                writer.Write($"{js.ust_t_srab_2};");
                                if (pix470)
                                {
                                    writer.Write($"{js.ust_dT_1};");
                                    writer.Write($"{js.ust_dT_srab_1};");
                                    writer.Write($"{js.ust_dT_2};");
                                    writer.Write($"{js.ust_dT_srab_2};");
                                    writer.Write($"{js.Ta};");
                                }
                                writer.WriteLine();
                            }
                        }

                        // Opens the export folder in the shell after the file is closed.
                        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
                        return 0;
                        #endregion
                    }
                    catch (Exception ex)
                    {
                        Logger.Debug(ex.ToString());
                        return -2;
                    }

                });
            }
            finally
            {
                // Polling resumes even if the dialog throws.
                Global.IsPauseDeviceThreadUpdate = false;
            }

            // Only a Failure carrying message text is shown to the user.
            if (res.Error == ProgressWindowErrorCode.Failure && !String.IsNullOrEmpty(res.ErrorStr))
            {
                MessageWindow.ShowDialogMessage(res.ErrorStr, "Ошибка");
            }
        }

        public ICommand LoadJournalFromCSVCommand { get; set; }

        /// <summary>
        /// Replaces PictureJournals2 with rows read from a CSV in the export layout: two header
        /// lines, then ';'-separated rows. Id, coordinates, dt and stage are not in the file and
        /// are not set, and the other collections and EntryList are left as they are.
        /// </summary>
        private void LoadJournalFromCSVCommandExecuted(object param)
        {
            try
            {
                OpenFileDialog openFileDialog = new OpenFileDialog();
                openFileDialog.Filter = "CSV files (*.csv)|*.csv";
                openFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\ZALSARIA\\JournalSign\\";
                if (openFileDialog.ShowDialog() == true)
                {
                    // Cleared after the file is read, so an unreadable file leaves the journal as
                    // it was; a malformed row leaves it partly loaded and the error is shown.
                    string[] lines = System.IO.File.ReadAllLines(openFileDialog.FileName);
                    PictureJournals2.Clear();
                    // Index 2 skips the two header rows the export writes.
                    for (int i = 2; i < lines.Length; i++)
                    {
                        string[] parts = lines[i].Split(';');
                        // 11 parts hold the ten base fields; shorter lines, such as a blank
                        // trailing line, are ignored.
                        if (parts.Length >= 11)
                        {
                            // Base fields use Parse: one malformed value ends the whole import in
                            // the catch below, and the rows already added stay.
                            JournalModel model = new JournalModel
                            {
                                nom = int.Parse(parts[0]),
                                DateTime = parts[1],
                                xhuman = int.Parse(parts[2]),
                                yhuman = int.Parse(parts[3]),
                                maxTempOverheat = int.Parse(parts[4]),
                                lengthOverheat = ulong.Parse(parts[5]),
                                ust_Tust_1 = ushort.Parse(parts[6]),
                                ust_t_srab_1 = ushort.Parse(parts[7]),
                                ust_Tust_2 = ushort.Parse(parts[8]),
                                ust_t_srab_2 = ushort.Parse(parts[9])
                            };
                            // The dT columns are read only when present, and each is kept only if
                            // it parses, so an empty cell leaves the model's value unchanged.
                            if (parts.Length >= 14)
                            {
                                if (ushort.TryParse(parts[10], out var ust_dT_1))
                                {
                                    model.ust_dT_1 = ust_dT_1;
                                }
                                if (ushort.TryParse(parts[11], out var ust_dT_srab_1))
                                {
                                    model.ust_dT_srab_1 = ust_dT_srab_1;
                                }
                                if (ushort.TryParse(parts[12], out var ust_dT_2))
                                {
                                    model.ust_dT_2 = ust_dT_2;
                                }
                                if (ushort.TryParse(parts[13], out var ust_dT_srab_2))
                                {
                                    model.ust_dT_srab_2 = ust_dT_srab_2;
                                }
                            }
                            // Column 14 holds the ambient temperature, read as a signed short.
                            if (parts.Length >= 15)
                            {
                                if (short.TryParse(parts[14], out var ta))
                                {
                                    model.Ta = ta;
                                }
                            }
                            PictureJournals2.Add(model);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any failure, from reading the file or from parsing a row, ends with this one
                // message; the exception itself is not logged.
                MessageWindow.ShowDialogMessage("Не удалось загрузить журнал из файла", "Ошибка");
            }
        }




        #endregion

        /// <summary>
        /// Reads Global.isOfflineMode on each access; its change notification is raised only when
        /// the polling loop starts.
        /// </summary>
        public bool IsOffline
        {
            get
            {
                return Global.isOfflineMode;
            }
        }
    }
}
