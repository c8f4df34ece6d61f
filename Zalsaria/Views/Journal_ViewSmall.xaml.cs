/*
 * Compact journal list that opens the full journal layout in the enclosing ZalsariaView and shows
 * the selected entry's snapshot. Its constructor takes the view model from its XAML DataContext
 * and publishes it as Global.journalModelView, which Journal_View binds to. Each time the control
 * becomes visible it re-registers itself as the model's userControl and starts the model's update
 * task; when hidden, it stops that task. On every selection change it switches the parent to the
 * journal pages and blanks live readings. It then either clears the snapshot state for an empty
 * selection, or loads the entry's header, copies its readings and stage into the main view model
 * and Global, and requests a background redraw.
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
    /// Interaction logic for Journal_ViewSmall.xaml
    /// </summary>
    public partial class Journal_ViewSmall : UserControl
    {
        Task UpdateDataTask_;
        CancellationTokenSource UpdateDataTask_CancelSource = new CancellationTokenSource();
        IAutorizationModelView autorizationModelView = MainPage.Instance.MainPageModelView;

        public Journal_ViewSmall()
        {
            InitializeComponent();

            // The cast needs a ZalsariaJournalModelView set as DataContext by the XAML before this
            // line; if none is set, Global.journalModelView is null and the next line throws.
            Global.journalModelView = (ZalsariaJournalModelView)DataContext;
            Global.journalModelView.userControl = this;
            IsVisibleChanged += (s, e) =>
            {
                if((bool)e.NewValue)
                {
                    // userControl is set again on every show so it points at this instance when
                    // updates start; updates run only while the control is visible.
                    Global.journalModelView.userControl = this;
                    Global.journalModelView.StartTaskUpdate();
                }
                else
                {
                    Global.journalModelView.StopTaskUpdate();
                }
            };
        }

        public bool IsUnloaded 
        {
            get => Global.IsUnloaded;
        }

        private void JournalList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var parent = ExVisualTreeHelper.FindVisualParent<ZalsariaView>(this);
            // Without a ZalsariaView ancestor there is nothing to drive, so nothing else runs,
            // including the snapshot redraw.
            if (parent == null) 
                return;
            // The other expander panels and full pages are hidden so only the full journal shows;
            // this runs on every selection change, deselection included.
            parent.PanelExpanderSignalization.Visibility = Visibility.Hidden;
            parent.PanelExpanderSettings.Visibility = Visibility.Hidden;
            parent.PanelExpanderDebug.Visibility = Visibility.Hidden;
            parent.PanelExpanderInfo.Visibility = Visibility.Hidden;

            parent.SettingsFull.Visibility = Visibility.Hidden;
            parent.JournalFull.Visibility = Visibility.Visible;
            parent.FullJournalList.Visibility = Visibility.Visible;
            parent.DebugFull.Visibility = Visibility.Hidden;
            parent.InfoFull.Visibility = Visibility.Hidden;
            parent.mainView.zalsariaMainModelView.SettingBorderThickness = 0;
            // Live values become "--" and the offline panel is shown, since the main view now
            // displays a stored snapshot rather than current readings.
            parent.mainView.zalsariaMainModelView.TempMin = "--";
            parent.mainView.zalsariaMainModelView.OverHeatStr = "--";
            parent.mainView.PnlCurrentOnline.Visibility = Visibility.Hidden;
            parent.mainView.PnlCurrentOffline.Visibility = Visibility.Visible;
            // As in Journal_View, the branches differ only in spSnapInfo2, which is hidden when
            // Global.FlagFWUpper450 is set.
            if (Global.FlagFWUpper450)
            {
                parent.mainView.spSnapInfo.Visibility = Visibility.Visible;
                parent.mainView.spSnapInfo1.Visibility = Visibility.Hidden;
                parent.mainView.spSnapInfo2.Visibility = Visibility.Hidden;
                parent.mainView.spMaximetr.Visibility = Visibility.Hidden;
            }
            else
            {
                parent.mainView.spSnapInfo.Visibility = Visibility.Visible;
                parent.mainView.spSnapInfo1.Visibility = Visibility.Hidden;
                parent.mainView.spSnapInfo2.Visibility = Visibility.Visible;
                parent.mainView.spMaximetr.Visibility = Visibility.Hidden;
            }
            parent.mainView.ApplyDtFirmwareChrome(false);
            parent.mainView.spKBack.Visibility = Visibility.Visible;
            parent.mainView.spKBackEdit.Visibility = Visibility.Hidden;
            parent.mainView.spKBackView.Visibility = Visibility.Visible;
            // An empty selection clears the snapshot state: CurrSnap becomes -1, the ambient
            // temperature becomes 0 in the view model and "-" in Global, and the alarm colour is
            // set with the stage highlight off. Global.Stage and IsUnloaded keep their earlier
            // values, and no redraw is requested.
            if (e.AddedItems.Count == 0)
            {
                parent.mainView.Heatmap.CurrSnap = -1;
                parent.mainView.zalsariaMainModelView.TempEnvariment = 0.0f;
                Global.TempEnvariment = "-";
                parent.mainView.zalsariaMainModelView.AOSColor = ZalsariaMainModelView.StageValueAlarm;
                parent.mainView.zalsariaMainModelView.SetJournalStageHighlight(false);
                return;
            }

            var selectedItem = (JournalModel)e.AddedItems[0];
            // Unlike Journal_View, lengthOverheat is taken as the item holds it after
            // LoadSnapHeader, with no device read.
            JournalModel.LoadSnapHeader(selectedItem);
            parent.mainView.Heatmap.CurrSnap = selectedItem.nom;
            parent.mainView.Heatmap.HeatMapMode = 3; // журнал
            parent.mainView.TBSnapTimestamp.Text = selectedItem.DateTime.ToString();
            parent.mainView.zalsariaMainModelView.MaxTempOverheat = selectedItem.maxTempOverheat;
            parent.mainView.zalsariaMainModelView.LengthOverheat = selectedItem.lengthOverheat;
            parent.mainView.zalsariaMainModelView.TempEnvariment = selectedItem.Ta;
            Global.TempEnvariment = selectedItem.Ta.ToString();
            Global.Stage = (ushort)selectedItem.Stage;
            Global.StageIsMask = selectedItem.StageIsMask;
            // Same colour rule as Journal_View: warning for a stage IsAlarmStage rejects, alarm
            // otherwise.
            if (!JournalModel.IsAlarmStage(selectedItem.Stage, selectedItem.StageIsMask))
                parent.mainView.zalsariaMainModelView.AOSColor = ZalsariaMainModelView.StageValueWarn;
            else
                parent.mainView.zalsariaMainModelView.AOSColor = ZalsariaMainModelView.StageValueAlarm;
            parent.mainView.zalsariaMainModelView.SetJournalStageHighlight(true);
            // IsUnloaded is set before the redraw task starts, so RequestJournalSnapRedraw sees it
            // as true.
            Global.IsUnloaded = true;
            {
                // The locals are read on the UI thread, so the thread-pool lambda reads nothing
                // from parent.mainView; the task is not awaited.
                int snapNom = selectedItem.nom;
                var heatmap = parent.mainView.Heatmap;
                _ = Task.Run(() => heatmap.RequestJournalSnapRedraw(snapNom));
            }
        }

        private void button_close_Click(object sender, RoutedEventArgs e)
        {
            this.Visibility = System.Windows.Visibility.Hidden;
        }

        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            var res = false;
            // The reset is broadcast on a thread-pool thread, so the click does not block on the
            // device.
            Task.Run(()=> 
            {
                return res = Global.modbusClient.GetMemMap(ModbusClient.DeviceId.BROADCAST).ResetSignalization();
                
            });
        }
    }
}
