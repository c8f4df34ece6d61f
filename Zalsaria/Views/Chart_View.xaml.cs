/*
 * Plots device journal temperatures together with warning and alarm threshold lines, polling on a
 * background task while the control is visible. Showing the control starts
 * UpdateCurrentModelZalsaria with a fresh cancellation source, and hiding it cancels that source.
 * Each poll in UpdateSetting reads thresholds, loads the journal once, subscribes to its list and
 * asks for appended entries. New entries reach the five point collections through a handler whose
 * work is dispatched to the UI thread, which also owns EntryList. A save button exports the layout
 * as PNG, and a converter maps Visibility to a check flag.
 */
using InteractiveDataDisplay.WPF;
using Zalsaria.Utilites;
using Microsoft.Win32;
using Modbus;
using Modbus.MemoryMap;
using MemoryMapDevice = Modbus.MemoryMap.MemoryMapDevice;
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Collections.ObjectModel;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media.Imaging;


namespace Zalsaria.Views
{
    /// <summary>
    /// Логика взаимодействия для Chart_View.xaml
    /// </summary>
    public partial class Chart_View : System.Windows.Controls.UserControl
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        //Поток обновления данных
        private Task UpdateDataTask_;
        //Параметры графика
        private uint[] allUstValue;
        private uint IdEntryList;
        /// <summary>
        /// Уровень предупреждения
        /// </summary>
        private uint warrningLevelLast;
        /// <summary>
        /// Уровень тревоги
        /// </summary>
        private uint alertLevelLast;
        /// <summary>
        /// Структура данных, содержащаяя журнал
        /// </summary>
        private MemoryMapDevice.JournalListInformation Journal = null;

        public Chart_View()
        {
            InitializeComponent();

            //Конвертирование индекса записи журнала в дату 
            plotter.XLabelProvider = new JournalIdToDateLabelProvider();

            //Запуск потока обновления данных графика, при отображении данного контрола
            this.IsVisibleChanged += (s, e) =>
            {
                // Each time the control becomes visible, a new token source and task replace the
                // previous ones; becoming hidden only cancels, and the loop exits at its next
                // check of the token.
                if ((bool)e.NewValue)
                {
                    Logger.Debug($"Поток {this}:{Thread.CurrentThread.ManagedThreadId} запускается");
                    UpdateDataTask_CancelSource = new CancellationTokenSource();
                    // The task is created unstarted and then started, so UpdateDataTask_ is
                    // assigned before the loop begins.
                    UpdateDataTask_ = new Task(() => UpdateCurrentModelZalsaria(UpdateDataTask_CancelSource.Token));
                    UpdateDataTask_.Start();
                }
                else
                {
                    Logger.Debug($"Поток {this}:{Thread.CurrentThread.ManagedThreadId} останавливается");
                    // The null check covers a hide event before any show, since UpdateDataTask_ is
                    // set only on show.
                    if (UpdateDataTask_ != null)
                    {

                        UpdateDataTask_CancelSource.Cancel();
                    }
                }
            };
        }
        /// <summary>
        /// Графики
        /// </summary>
        public ObservableCollection<Point> ObsPointsMin { get; set; } = new ObservableCollection<Point>();
        /// <summary>
        /// All five series use the journal entry id as X; min, max and average come from the entry,
        /// and the two threshold series repeat the current raw threshold divided by its setting's
        /// Divider.
        /// </summary>
        public ObservableCollection<Point> ObsPointsMax { get; set; } = new ObservableCollection<Point>();
        public ObservableCollection<Point> ObsPointsAvg { get; set; } = new ObservableCollection<Point>();
        public ObservableCollection<Point> ObsPointsWarrning { get; set; } = new ObservableCollection<Point>();
        public ObservableCollection<Point> ObsPointsAlert { get; set; } = new ObservableCollection<Point>();
        
        //Поток обновления данных
        CancellationTokenSource UpdateDataTask_CancelSource = new CancellationTokenSource();

        //Отслеживание id записей в графике
        private HashSet<uint> EntryList = new HashSet<uint>();
        // Список журнала, на который уже подписан обработчик
        private object listenedJournalList;
        // Обновление данных графика
        public void UpdateCurrentModelZalsaria(CancellationToken cancellationToken)
        {
            Logger.Debug($"Поток {this}:{Thread.CurrentThread.ManagedThreadId} запусщен");
            // The stop callback, which reports whether the token is cancelled, is handed to the
            // transport only when the serial port is open.
            if (Global.modbusClient.GetMemMap(MemoryMapNetwork.broadcastID).modbusTransport.SerialIsOpen())
            {
                Global.modbusClient.GetMemMap(MemoryMapNetwork.broadcastID).modbusTransport.setStopFlag(() => 
                {                  
                    return cancellationToken.IsCancellationRequested;               
                });              
            }
            try
            {
                // Polls once per second: UpdateSetting runs, then a token check lets a cancel
                // raised during the poll skip the 1000 ms sleep.
                while (!cancellationToken.IsCancellationRequested)
                {
                    UpdateSetting();
                    if (cancellationToken.IsCancellationRequested)
                        break;
                    Thread.Sleep(1000);
                }
            }
            finally
            {
                // ResetStopFlag runs whether the loop ended by cancellation or by an exception
                // thrown from UpdateSetting.
                if (cancellationToken.IsCancellationRequested)
                    Logger.Debug($"Поток {this}:{Thread.CurrentThread.ManagedThreadId} остановлен");
                Global.modbusClient.GetMemMap(MemoryMapNetwork.broadcastID).modbusTransport.ResetStopFlag();
            }
        }
        private void UpdateSetting()
        {
            // With the port closed the poll does nothing, so allUstValue and Journal stay unset
            // until a poll finds the port open.
            if (!Global.modbusClient.GetMemMap(MemoryMapNetwork.broadcastID).modbusTransport.SerialIsOpen()) return;
            // settingW and settingA supply the Divider that scales raw threshold values for
            // plotting; for example, a raw value of 750 with Divider 10 is drawn at 75.
            MemoryMapDevice.Settings settingW = Global.modbusClient.GetMemMap(MemoryMapNetwork.broadcastID).IvaUst.GetSetting(MemoryMapDevice.KakIdUst.WarningThreshold);
            MemoryMapDevice.Settings settingA = Global.modbusClient.GetMemMap(MemoryMapNetwork.broadcastID).IvaUst.GetSetting(MemoryMapDevice.KakIdUst.AlarmThreshold);
            // In offline mode the thresholds come from Global.allUstValue instead of a device
            // read; both arrays are indexed by the KakIdUst value cast to int.
            if (!Global.isOfflineMode)
            {
                allUstValue = Global.modbusClient.GetMemMap(MemoryMapNetwork.broadcastID).GetSettings(false);
            }
            else
            {
                allUstValue = Global.allUstValue;
            }
            // The journal is fetched from index 0 only on the first poll that finds the port open;
            // later polls extend it through GetJournalAppend.
            if (Journal == null)
            {
                Journal = Global.modbusClient.GetMemMap(MemoryMapNetwork.broadcastID).GetJournal(0);
                //Обновление списка записей журнала
                Dispatcher.BeginInvoke(new ThreadStart(() =>
                {
                    (plotter.XLabelProvider as JournalIdToDateLabelProvider).JournalList = Journal.JournalList;
                })
                );

                // Recording the levels from the same array read in this poll keeps the
                // threshold-change branches below from firing on the first poll.
                warrningLevelLast = allUstValue[(int)MemoryMapDevice.KakIdUst.WarningThreshold];
                alertLevelLast = allUstValue[(int)MemoryMapDevice.KakIdUst.AlarmThreshold];               
            }

            // The handler is added once per journal list, not on every poll.
            if (Journal != null && listenedJournalList != Journal.JournalList)
            {
                // listenedJournalList holds the list that already has a handler and is compared by
                // reference, so an unchanged list is not subscribed twice.
                listenedJournalList = Journal.JournalList;
                //Слушатем записи журнала
                Journal.JournalList.CollectionChanged += (s, e) =>
                {
                   // Only Add notifications are handled, and the work is dispatched to the UI
                   // thread because the point collections and EntryList are changed there.
                   if (e.Action == NotifyCollectionChangedAction.Add)
                    {
                        Dispatcher.BeginInvoke(new ThreadStart(() =>
                        {                        
                            foreach (MemoryMapDevice.JournalListInformation.JournalEntryInfomations n in e.NewItems)
                            {
                                // Identifiers are tracked in a set so an entry delivered again
                                // appears once on every series.
                                if (!EntryList.Contains((uint)n.idEntry))
                                {  
                                    //Добавление записей на график
                                    Logger.Debug($"Добавлена запись на график {n.idEntry}");
                                    // When Journal.isRecFull is set, each new entry is inserted at
                                    // the front of every series instead of appended; for example,
                                    // a batch of ids 5 then 6 leaves each series starting with 6,
                                    // 5.
                                    if (Journal.isRecFull)
                                    {
                                        ObsPointsMin.Insert(0, new Point((double)n.idEntry, (double)n.t_min));
                                        ObsPointsMax.Insert(0, new Point((double)n.idEntry, (double)n.t_max));
                                        ObsPointsAvg.Insert(0, new Point((double)n.idEntry, (double)n.t_avg));
                                        ObsPointsWarrning.Insert(0, new Point((double)n.idEntry, allUstValue[(int)MemoryMapDevice.KakIdUst.WarningThreshold] / (double)settingW.Divider));
                                        ObsPointsAlert.Insert(0, new Point((double)n.idEntry, allUstValue[(int)MemoryMapDevice.KakIdUst.AlarmThreshold] / (double)settingA.Divider));
                                    }
                                    else
                                    { 
                                        ObsPointsMin.Add(new Point((double)n.idEntry, (double)n.t_min));
                                        ObsPointsMax.Add(new Point((double)n.idEntry, (double)n.t_max));
                                        ObsPointsAvg.Add(new Point((double)n.idEntry, (double)n.t_avg));
                                        ObsPointsWarrning.Add(new Point((double)n.idEntry, allUstValue[(int)MemoryMapDevice.KakIdUst.WarningThreshold] / (double)settingW.Divider));
                                        ObsPointsAlert.Add(new Point((double)n.idEntry, allUstValue[(int)MemoryMapDevice.KakIdUst.AlarmThreshold] / (double)settingA.Divider));

                                    }
                                    //Отслеживание id записей
                                    EntryList.Add((uint)n.idEntry);
                                }
                            }
                        }));
                    }
                };
            }

            //Получить дополнительные записи журнала
            int typeIvanet = 0;
            // typeIvanet stays 0 unless a firmware flag is set; FlagFWUpper470 is checked last, so
            // with both flags true the value passed is 4, not 1.
            if (Global.FlagFWUpper450)
            {
                typeIvanet = 1;
            }
            if (Global.FlagFWUpper470)
            {
                typeIvanet = 4;
            }
            // Journal is passed by ref, so this call can replace the object; the reference check
            // above then subscribes to the new list on the next poll.
            Global.modbusClient.GetMemMap(MemoryMapNetwork.broadcastID).GetJournalAppend(ref Journal, Global.TimeZoneOffset, typeIvanet);
            // A changed warning threshold rewrites Y on every existing warning point as the new
            // raw value over the Divider; warrningLevelLast is updated only inside the dispatched
            // action, after the rewrite.
            if (allUstValue[(int)MemoryMapDevice.KakIdUst.WarningThreshold] != warrningLevelLast)
            {
                MemoryMapDevice.Settings setting = Global.modbusClient.GetMemMap(MemoryMapNetwork.broadcastID).IvaUst.GetSetting(MemoryMapDevice.KakIdUst.WarningThreshold);
                Dispatcher.BeginInvoke(new Action(() => {
                    //Обновление графика предупреждения 
                    for (int i = 0; i < ObsPointsWarrning.Count; i++)
                    {
                        // Point is a struct, so the edited copy must be written back by index;
                        // that assignment also raises a Replace notification on the collection.
                        var point = ObsPointsWarrning[i];
                        point.Y = allUstValue[(int)MemoryMapDevice.KakIdUst.WarningThreshold] / (double)setting.Divider;
                        ObsPointsWarrning[i] = point;
                    }

                    warrningLevelLast = allUstValue[(int)MemoryMapDevice.KakIdUst.WarningThreshold];
                }));
            }
            // The alarm line follows the same rewrite as the warning line, using the Divider of
            // the AlarmThreshold setting.
            if (allUstValue[(int)MemoryMapDevice.KakIdUst.AlarmThreshold] != alertLevelLast)
            {
                MemoryMapDevice.Settings setting = Global.modbusClient.GetMemMap(MemoryMapNetwork.broadcastID).IvaUst.GetSetting(MemoryMapDevice.KakIdUst.AlarmThreshold);
                Dispatcher.BeginInvoke(new Action(() => {
                    //Обновление графика тревоги             
                    for (int i = 0; i < ObsPointsAlert.Count; i++)
                    {
                        var point = ObsPointsAlert[i];
                        point.Y = allUstValue[(int)MemoryMapDevice.KakIdUst.AlarmThreshold] / (double)setting.Divider;
                        ObsPointsAlert[i] = point;
                    }

                    alertLevelLast = allUstValue[(int)MemoryMapDevice.KakIdUst.AlarmThreshold];
                }));
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            var dlg = new Microsoft.Win32.SaveFileDialog();
            dlg.Filter = "png file (*.png)|*.png";
            if (dlg.ShowDialog() == true)
            {
                PngBitmapEncoder pngImage = new PngBitmapEncoder();
                // The image of LayoutRoot from ExVisualTreeHelper.GetImage becomes the only frame
                // of the PNG; FileMode.Create overwrites a file that already exists.
                pngImage.Frames.Add(BitmapFrame.Create(ExVisualTreeHelper.GetImage(this.LayoutRoot)));
                var fileStream = new FileStream(dlg.FileName, FileMode.Create, FileAccess.Write);
                pngImage.Save(fileStream);
                fileStream.Close();
            }
        }

    }

    /// <summary>
    /// Конвертация видимости в флаг выбора
    /// </summary>
    public class VisibilityToCheckedConverter : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            // Only Visible maps to true; Hidden and Collapsed both give false. The value must be a
            // boxed Visibility, or the cast throws.
            return ((System.Windows.Visibility)value) == Visibility.Visible;
        }
        public object ConvertBack(object value, Type targetType,
            object parameter, System.Globalization.CultureInfo culture)
        {
            // True maps to Visible and false to Collapsed, so a Hidden source comes back as
            // Collapsed after a round trip.
            return ((bool)value) ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
