/*
 * Shows a journal entry's stored snapshot in the enclosing ZalsariaView when the user picks it
 * from the list. On selection it loads the entry's header and reads its overheat length from the
 * device over Modbus. It then points the main heatmap at the snapshot number in journal mode, sets
 * which info panels are visible, and copies the entry's readings and stage into the main view
 * model and Global. Last, it sets Global.IsUnloaded and starts a background redraw of the
 * snapshot. Each time the control becomes visible, it attaches the shared Global.journalModelView
 * as its data context.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Zalsaria.Utilites;
using Modbus;
using ModbusClient = Modbus.ModbusClient;
using System.Threading.Tasks;
using Zalsaria.ModelView;
using NLog;
using System.Threading;
using System.Media;
using Zalsaria.Model;
using System.Windows.Threading;

namespace Zalsaria.Views
{
    /// <summary>
    /// Interaction logic for Journal_View.xaml
    /// </summary>
    public partial class Journal_View : UserControl
    {
        Task UpdateDataTask_;
        CancellationTokenSource UpdateDataTask_CancelSource = new CancellationTokenSource();
        IAutorizationModelView autorizationModelView = MainPage.Instance.MainPageModelView;

        public Journal_View()
        {
            InitializeComponent();

            // The model is bound each time the control is shown, not in the constructor, so the
            // view uses whatever Global.journalModelView holds at that moment; in the code shown,
            // that value is assigned by Journal_ViewSmall's constructor.
            IsVisibleChanged += (s, e) =>
            {
                if((bool)e.NewValue)
                {
                    DataContext = Global.journalModelView;
                }
            };
        }

        /// <summary>
        /// Reads through to the shared Global.IsUnloaded flag, which the selection handler sets to
        /// true before requesting a redraw.
        /// </summary>
        public bool IsUnloaded 
        {
            get => Global.IsUnloaded;
        }

        private void JournalList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Deselection raises the event with no added items; this view then leaves the heatmap
            // and readings on the last shown snapshot.
            if (e.AddedItems.Count == 0)
                return;

            // Only the first added item is used; the list's items must be JournalModel, and
            // anything else makes the cast throw.
            var selectedItem = (JournalModel)e.AddedItems[0];
            JournalModel.LoadSnapHeader(selectedItem);
            // The four-digit format pads the snapshot number, e.g. nom 7 gives "0007" and the path
            // "/s/f/0007.i".
            var name = selectedItem.nom.ToString("0000");

            // GetSnapInfo receives the firmware flag as 1 when Global.FlagFWUpper450 is set and as
            // 0 otherwise.
            var flagFW450 = 0;
            if (Global.FlagFWUpper450)
                flagFW450 = 1;

            // This is a synchronous device read on the UI thread, keyed by the snapshot number
            // nom, like the file name below. Its result replaces lengthOverheat before that value
            // is shown.
            var lengthOverheat = Global.modbusClient.GetMemMap(ModbusClient.DeviceId.BROADCAST).GetSnapInfo((ushort)selectedItem.nom, 0, flagFW450);

            selectedItem.lengthOverheat = lengthOverheat;
            var filename = $"/s/f/{name}.i";

            // With no enclosing ZalsariaView, the panel, view-model and redraw steps are all
            // skipped, but Global.Stage, StageIsMask and IsUnloaded are still set.
            var parent = ExVisualTreeHelper.FindVisualParent<ZalsariaView>(this);
            if (parent != null)
            {
                parent.mainView.Heatmap.CurrSnap = selectedItem.nom;
                parent.mainView.Heatmap.HeatMapMode = 3; // журнал
                parent.mainView.TBSnapTimestamp.Text = selectedItem.DateTime.ToString();

                // The two branches differ only in spSnapInfo2, which is hidden when
                // Global.FlagFWUpper450 is set and shown otherwise.
                if (Global.FlagFWUpper450)
                {
                    parent.mainView.spSnapInfo.Visibility = System.Windows.Visibility.Visible;
                    parent.mainView.spSnapInfo1.Visibility = System.Windows.Visibility.Hidden;
                    parent.mainView.spSnapInfo2.Visibility = System.Windows.Visibility.Hidden;
                    parent.mainView.spMaximetr.Visibility = System.Windows.Visibility.Hidden;
                }
                else
                {
                    parent.mainView.spSnapInfo.Visibility = System.Windows.Visibility.Visible;
                    parent.mainView.spSnapInfo1.Visibility = System.Windows.Visibility.Hidden;
                    parent.mainView.spSnapInfo2.Visibility = System.Windows.Visibility.Visible;
                    parent.mainView.spMaximetr.Visibility = System.Windows.Visibility.Hidden;
                }
                parent.mainView.ApplyDtFirmwareChrome(false);
                parent.mainView.spKBack.Visibility = System.Windows.Visibility.Visible;
                parent.mainView.spKBackEdit.Visibility = System.Windows.Visibility.Hidden;
                parent.mainView.spKBackView.Visibility = System.Windows.Visibility.Visible;
            }

            Global.Stage = (ushort)selectedItem.Stage;
            Global.StageIsMask = selectedItem.StageIsMask;

                // The handler already runs on the UI thread, so Invoke executes this block
                // synchronously, before IsUnloaded is set and the redraw starts.
                this.Dispatcher.Invoke(() =>
                {
                    var zalsariaView = ExVisualTreeHelper.FindVisualParent<ZalsariaView>(this);
                    if (zalsariaView != null)
                    {
                            zalsariaView.mainView.zalsariaMainModelView.MaxTempOverheat = selectedItem.maxTempOverheat;
                            zalsariaView.mainView.zalsariaMainModelView.LengthOverheat = selectedItem.lengthOverheat;
                            zalsariaView.mainView.zalsariaMainModelView.TempEnvariment = selectedItem.Ta;
                            Global.TempEnvariment = selectedItem.Ta.ToString();
                            // A stage that IsAlarmStage rejects gets the warning colour; an alarm
                            // stage gets the alarm colour.
                            if (!JournalModel.IsAlarmStage(selectedItem.Stage, selectedItem.StageIsMask))
                                zalsariaView.mainView.zalsariaMainModelView.AOSColor = ZalsariaMainModelView.StageValueWarn;
                            else
                                zalsariaView.mainView.zalsariaMainModelView.AOSColor = ZalsariaMainModelView.StageValueAlarm;
                        zalsariaView.mainView.zalsariaMainModelView.SetJournalStageHighlight(true);
                    }
                });

            // Set before the redraw task starts, so the flag is already true when
            // RequestJournalSnapRedraw runs.
            Global.IsUnloaded = true;
            if (parent != null)
            {
                // The snapshot number and heatmap are read into locals on the UI thread, so the
                // thread-pool lambda reads nothing from the visual tree; the task is not awaited.
                int snapNom = selectedItem.nom;
                var heatmap = parent.mainView.Heatmap;
                _ = Task.Run(() => heatmap.RequestJournalSnapRedraw(snapNom));
            }
        }

        private void button_close_Click(object sender, RoutedEventArgs e)
        {
            // Hides the control rather than unloading it, which raises IsVisibleChanged; the data
            // context stays bound.
            this.Visibility = System.Windows.Visibility.Hidden;
        }

        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            // ResetSignalization is sent to the broadcast device id on a thread-pool thread, so
            // the click returns without waiting for the device.
            var res = false;
            Task.Run(() =>
            {
                return res = Global.modbusClient.GetMemMap(ModbusClient.DeviceId.BROADCAST).ResetSignalization();

            });
        }
    }
}
