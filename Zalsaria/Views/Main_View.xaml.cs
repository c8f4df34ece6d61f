/*
 * Hosts the main live screen of the device view. It keeps a background polling loop running only
 * while the control is visible, and relays user commands (snapshot download, resets, decimal
 * places, delay units) to the Modbus client and to the view model taken from the DataContext. Each
 * time the view becomes visible, the old cancellation source is cancelled and a new one is
 * created, so only the newest loop holds a live token. Returning from the journal rebuilds the
 * heatmap from cached data and restores the live panels on the parent ZalsariaView.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System.Windows.Threading;
using InteractiveDataDisplay.WPF;
using Microsoft.Win32;
using System.Windows.Controls.Primitives;
using Zalsaria.ModelView;
using Zalsaria.Utilites;
using Zalsaria.Controls;
using Modbus;
using ModbusClient = Modbus.ModbusClient;

using NLog;

namespace Zalsaria.Views
{
    public partial class Main_View : UserControl
    {
        /// <summary>
        /// Assigned once in the constructor from DataContext and may stay null; the click handlers
        /// for decimal places and the visibility handler dereference it without a check.
        /// </summary>
        public ZalsariaMainModelView zalsariaMainModelView;

        /// <summary>
        /// The most recently started polling task; it is never awaited, and stopping it relies only
        /// on the token it was given.
        /// </summary>
        private Task? UpdateDataTask_;

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Reads the process-wide Global.IsUnloaded flag, which BackFromJournal_Click clears,
        /// rather than any state of this control.
        /// </summary>
        public bool IsUnloaded
        {
            get { return Global.IsUnloaded; }
        }

       /// <summary>
       /// Field initializers run before the constructor body, so MainPage.Instance must already
       /// exist when this view is created.
       /// </summary>
       private ModelView.IAutorizationModelView autorizationModelView = MainPage.Instance.MainPageModelView;

       /// <summary>
       /// Replaced on every transition to visible; StopUpdates cancels whichever source is current
       /// at that moment.
       /// </summary>
       private CancellationTokenSource UpdateDataTask_CancelSource = new CancellationTokenSource();

        public Main_View()
        {
            // Global NTC plot models are released from any PlotView they are still attached to
            // before the XAML builds its own views, because an OxyPlot PlotModel cannot be shown
            // by two PlotViews at once.
            DetachNtcPlots();
            InitializeComponent();
            // The proxy receives whatever DataContext holds right after InitializeComponent, so
            // elements outside the visual tree, such as menus and popups, can bind to it.
            var liveProxy = Resources["LiveProxy"] as BindingProxy;
            if (liveProxy != null)
                liveProxy.Data = DataContext;

            zalsariaMainModelView = DataContext as ZalsariaMainModelView;
            if (zalsariaMainModelView != null)
            {
                // Only changes to FwHasDtPixMaps matter here; the refresh is queued on the
                // dispatcher because the event may be raised from the background polling thread.
                zalsariaMainModelView.PropertyChanged += (s, e) =>
                {
                    if (e.PropertyName != nameof(ZalsariaMainModelView.FwHasDtPixMaps))
                        return;
                    Dispatcher.BeginInvoke((Action)(() => ApplyDtFirmwareChrome(!Global.IsUnloaded)));
                };
            }
            ApplyDtFirmwareChrome(!Global.IsUnloaded);

            // Detaching the model on unload frees it for another PlotView, matching DetachNtcPlots
            // above.
            this.Unloaded += (s, e) =>
            {
                if (NtcPlotView != null)
                    NtcPlotView.Model = null;
            };

            this.IsVisibleChanged += (s, e) =>
            {
                if ((bool)e.NewValue == true)//вход на страницу
                {
                    Logger.Debug($"Поток {this}:{Thread.CurrentThread.ManagedThreadId} запускается");
                    // Registers are read on the UI thread before the loop starts.
                    zalsariaMainModelView!.GetDataReg();
                    try
                    {
                        // Cancels any loop still running from an earlier visit; any exception
                        // thrown by Cancel is ignored so the restart goes ahead.
                        UpdateDataTask_CancelSource?.Cancel();
                    }
                    catch
                    {
                    }
                    UpdateDataTask_CancelSource = new CancellationTokenSource();
                    // The token is captured in a local so the new task stays tied to this source
                    // even after the field is replaced on a later visit.
                    var updateToken = UpdateDataTask_CancelSource.Token;
                    // Created and then started explicitly, so the loop runs on the thread pool and
                    // ends only when UpdateCurrentModelZalsaria observes cancellation.
                    UpdateDataTask_ = new Task(() =>
                    {
                        zalsariaMainModelView.UpdateCurrentModelZalsaria(updateToken);
                    });
                    UpdateDataTask_.Start();
                }
                else//выход со страницы
                {
                     StopUpdates();
                }
            };
        }

        /// <summary>
        /// Delegates to the view model's RefreshAmbientChrome and does nothing when there is no
        /// view model.
        /// </summary>
        public void ApplyDtFirmwareChrome(bool liveScreen)
        {
            if (zalsariaMainModelView != null)
                zalsariaMainModelView.RefreshAmbientChrome();
        }

        /// <summary>
        /// Signals cancellation and stops the heatmap's own updates but does not wait for the
        /// polling task to finish.
        /// </summary>
        public void StopUpdates()
        {
            Logger.Debug($"Поток {this}:{Thread.CurrentThread.ManagedThreadId} останавливается");
            try
            {
                if (UpdateDataTask_CancelSource != null)
                    UpdateDataTask_CancelSource.Cancel();
            }
            catch
            {
            }
            Heatmap?.StopUpdates();
        }

        /// <summary>
        /// Covers both the current and the default sensor model; the null-conditional chain skips
        /// whichever is missing.
        /// </summary>
        private static void DetachNtcPlots()
        {
            DetachPlot(Global.Ntc?.TempSensorModel?.TempByResistModel);
            DetachPlot(Global.Ntc?.TempSensorModelDefault?.TempByResistModel);
        }

        /// <summary>
        /// Acts only when the model is currently attached to a WPF PlotView; clearing that view's
        /// Model releases it.
        /// </summary>
        private static void DetachPlot(OxyPlot.PlotModel model)
        {
            if (model?.PlotView is OxyPlot.Wpf.PlotView pv)
            {
                pv.Model = null;
            }
        }
        /// <summary>
        /// The image of ShotArea is captured and encoded before the dialog opens, so it reflects
        /// the screen at the moment of the click; cancelling discards it, and FileMode.Create
        /// overwrites an existing file.
        /// </summary>
        private void Save_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(ExVisualTreeHelper.GetImage(ShotArea)));
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.Filter = "png file (*.png)|*.png";
            bool? result = dlg.ShowDialog();
            if (result == true)
            {
                using (System.IO.FileStream File = new System.IO.FileStream(dlg.FileName, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                {
                    encoder.Save(File);
                }
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {

        }

        private void GotoJournalButton_Click(object sender, RoutedEventArgs e)
        {
            // Walks up the visual tree to the hosting ZalsariaView; nothing happens when this
            // control is not inside one.
            ZalsariaView zalsariaView = ExVisualTreeHelper.FindVisualParent<ZalsariaView>(this);
            if (zalsariaView != null)
                zalsariaView.GotoJournal();
        }

        private void FullScr_Click(object sender, RoutedEventArgs e)
        {

        }

        private void SaveSnapShot_Click(object sender, RoutedEventArgs e)
        {
            // Nothing is attempted unless the serial transport is open; a null count means the
            // read did not yield a value.
            if (!Global.modbusClient.GetMemMap(ModbusClient.DeviceId.BROADCAST).modbusTransport.SerialIsOpen())
                return;
            ushort? count_download = Global.modbusClient.GetMemMap(ModbusClient.DeviceId.BROADCAST).ReadCountTermoSnapShot();
            if (count_download == null)
                return;
            // Downloads are numbered from 0 up to the count read from the device (0 to 65535) and
            // go into the application base directory; the modal dialog blocks this window until it
            // closes.
            WaitDownloadsTermo Waiter = new WaitDownloadsTermo((uint)0, (int)(ushort)count_download, AppDomain.CurrentDomain.BaseDirectory);  //Загрузка снапшотов с термовизионного модуля с диалогом прогресса
            Waiter.ShowDialog();
        }


        private void ResetMaximetr_Click(object sender, RoutedEventArgs e)
        {
            bool res = false;
            // Runs on the thread pool so the Modbus exchange does not block the UI thread.
            var task = Task.Run(() =>
            {
                res = Global.modbusClient.GetMemMap(ModbusClient.DeviceId.BROADCAST).ResetMaximetr();
                return res;
            });
        }

        private void Reset_Click(object sender, RoutedEventArgs e)
        {
            if (!Global.modbusClient.GetMemMap(ModbusClient.DeviceId.BROADCAST).modbusTransport.SerialIsOpen())
                return;
            // The port is checked on the UI thread, then outputs 0 and 1 are set in that order on
            // a background thread.
            var task = Task.Run(() =>
              {
                  Global.modbusClient.GetMemMap(ModbusClient.DeviceId.BROADCAST).SetDo(0, true);
                  Global.modbusClient.GetMemMap(ModbusClient.DeviceId.BROADCAST).SetDo(1, true);
              });
        }

        /// <summary>
        /// Each DotPosition handler stores a decimal-place count and writes it to the device; it is
        /// later used as the F format precision, so with 2 a floored 23.7 is shown as "23.00".
        /// </summary>
        private void DotPosition0_Click(object sender, RoutedEventArgs e)
        {
            zalsariaMainModelView.SignPosTemp = 0;
            zalsariaMainModelView.SetDataToReg();
        }

        private void DotPosition1_Click(object sender, RoutedEventArgs e)
        {
            zalsariaMainModelView.SignPosTemp = 1;
            zalsariaMainModelView.SetDataToReg();
        }

        private void DotPosition2_Click(object sender, RoutedEventArgs e)
        {
            zalsariaMainModelView.SignPosTemp = 2;
            zalsariaMainModelView.SetDataToReg();
        }

        private void DotPosition3_Click(object sender, RoutedEventArgs e)
        {
            zalsariaMainModelView.SignPosTemp = 3;
            zalsariaMainModelView.SetDataToReg();
        }

        private void ButtonShowMenu_Click(object sender, RoutedEventArgs e)
        {
            // FindResource throws when the key is missing, so the null check only guards against a
            // resource that is not a ContextMenu.
            ContextMenu contextMenu = FindResource("DotContextMenu") as ContextMenu;
            if (contextMenu != null)
            {
                contextMenu.PlacementTarget = sender as Button;
                contextMenu.IsOpen = true;
            }

           
        }

        /// <summary>
        /// Restores the live layout of the parent ZalsariaView after the journal was shown, then
        /// redraws the heatmap from its cached result.
        /// </summary>
        private  void BackFromJournal_Click(object sender, RoutedEventArgs e)
        {
            ZalsariaView zalsariaView;
            double[,] f_data;
            double[] x_data;
            double[] y_data;
            zalsariaView = ExVisualTreeHelper.FindVisualParent<ZalsariaView>(this);
            if (zalsariaView != null)
            {
                zalsariaView.PanelExpanderSignalization.Visibility = Visibility.Visible;
                zalsariaView.PanelExpanderSettings.Visibility = Visibility.Visible;

                bool showDebug;
                // The debug panel is shown only when DebugMode is set and greater than zero.
                if (Global.DebugMode != null && (int)Global.DebugMode > 0)
                {
                    showDebug = true;
                }
                else
                {
                    showDebug = false;
                }
                if (showDebug)
                {
                    zalsariaView.PanelExpanderDebug.Visibility = Visibility.Visible;
                }
                else
                {
                    zalsariaView.PanelExpanderDebug.Visibility = Visibility.Collapsed;
                }

                zalsariaView.PanelExpanderInfo.Visibility = Visibility.Visible;
                zalsariaView.mainView.PnlCurrentOnline.Visibility = Visibility.Visible;
                zalsariaView.mainView.PnlCurrentOffline.Visibility = Visibility.Collapsed;
                zalsariaView.SettingsFull.Visibility = Visibility.Collapsed;
                zalsariaView.JournalFull.Visibility = Visibility.Collapsed;
                zalsariaView.FullJournalList.Visibility = Visibility.Collapsed;
                zalsariaView.DebugFull.Visibility = Visibility.Collapsed;
                zalsariaView.InfoFull.Visibility = Visibility.Collapsed;
                // Device polling is unpaused and the unloaded flag cleared before the screen is
                // rebuilt.
                Global.IsPauseDeviceThreadUpdate = false;
                Global.IsUnloaded = false;

                Bitmap bitmap = null;
                // Axis coordinates are plain indices, 0 to 320 across and 0 to 240 down, giving a
                // 321 by 241 grid.
                x_data = new double[321];
                y_data = new double[241];
                for (int i = 0; i <= x_data.Length - 1; i++)
                {
                    x_data[i] = i;
                }

                for (int i = 0; i <= y_data.Length - 1; i++)
                {
                    y_data[i] = i;
                }
                // The thermal frame is rebuilt from cashResult, and the marker row, column and
                // value are restored from their cached copies.
                f_data = zalsariaView.mainView.Heatmap.PrintTermoToScreen(ref bitmap, zalsariaView.mainView.Heatmap.cashResult);
                zalsariaView.mainView.Heatmap.markElement.MarkRow = zalsariaView.mainView.Heatmap.markElement.cashMarkRow;
                zalsariaView.mainView.Heatmap.markElement.MarkColumn = zalsariaView.mainView.Heatmap.markElement.cashMarkColumn;
                zalsariaView.mainView.Heatmap.markElement.Mark = zalsariaView.mainView.Heatmap.markElement.cashMark;
                // renderComplete is reset before the new plot is queued.
                zalsariaView.mainView.Heatmap.renderComplete.Reset();

                // The plot is queued on the dispatcher, so it runs after this handler returns and
                // after the mode and snapshot settings below have been applied.
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    zalsariaView.mainView.Heatmap.PlotData(f_data, x_data, y_data);
                }));

                zalsariaView.mainView.Heatmap.HeatMapMode = 3;
                zalsariaView.mainView.Heatmap.CurrSnap = -1;
                // Dashes are shown until fresh readings arrive.
                Global.OverHeat = "-";
                Global.TempEnvariment = "-";
                zalsariaView.mainView.Heatmap.Visibility = Visibility.Collapsed;
                zalsariaView.mainView.Heatmap.Visibility = Visibility.Visible;
                if (!Global.IsUnloaded)
                {
                    zalsariaView.mainView.zalsariaMainModelView.SettingBorderThickness = 1;
                    zalsariaView.mainView.spKBack.Visibility = Visibility.Visible;
                    zalsariaView.mainView.spKBackEdit.Visibility = Visibility.Visible;
                    zalsariaView.mainView.spKBackView.Visibility = Visibility.Collapsed;
                    // FlagFWUpper450 decides whether spSnapInfo2 or spSnapInfo1 is shown;
                    // spMaximetr is visible in both cases.
                    if (Global.FlagFWUpper450)
                    {
                        zalsariaView.mainView.spSnapInfo.Visibility = Visibility.Collapsed;
                        zalsariaView.mainView.spSnapInfo1.Visibility = Visibility.Collapsed;
                        zalsariaView.mainView.spSnapInfo2.Visibility = Visibility.Visible;
                        zalsariaView.mainView.spMaximetr.Visibility = Visibility.Visible;
                    }
                    else
                    {
                        zalsariaView.mainView.spSnapInfo.Visibility = Visibility.Collapsed;
                        zalsariaView.mainView.spSnapInfo1.Visibility = Visibility.Visible;
                        zalsariaView.mainView.spSnapInfo2.Visibility = Visibility.Collapsed;
                        zalsariaView.mainView.spMaximetr.Visibility = Visibility.Visible;
                    }
                    zalsariaView.mainView.ApplyDtFirmwareChrome(true);
                    zalsariaView.mainView.zalsariaMainModelView.AOSColor = System.Windows.Media.Brushes.White;
                    zalsariaView.mainView.zalsariaMainModelView.SetJournalStageHighlight(false);

                    // measures must hold at least 15 entries; index 0 becomes TempMin and index 14
                    // becomes OverHeatStr, each floored and then formatted, so 41.9 with
                    // SignPosTemp 1 gives "41.0".
                    if (zalsariaView.mainView.zalsariaMainModelView.measures != null)
                    {
                        zalsariaView.mainView.zalsariaMainModelView.TempMin = (Math.Floor(Convert.ToDouble(zalsariaView.mainView.zalsariaMainModelView.measures[0])))
                            .ToString($"F{zalsariaView.mainView.zalsariaMainModelView.SignPosTemp}");
                        zalsariaView.mainView.zalsariaMainModelView.OverHeatStr = (Math.Floor(Convert.ToDouble(zalsariaView.mainView.zalsariaMainModelView.measures[14])))
                            .ToString($"F{zalsariaView.mainView.zalsariaMainModelView.SignPosTemp}");
                        zalsariaView.mainView.zalsariaMainModelView.TempEnvariment = zalsariaView.mainView.zalsariaMainModelView.measures[1];
                    }

                }
                else
                {
                    // In the unloaded state the values are blanked and the alarm brush is used.
                    zalsariaView.mainView.zalsariaMainModelView.SettingBorderThickness = 0;
                    zalsariaView.mainView.zalsariaMainModelView.TempMin = "";
                    zalsariaView.mainView.zalsariaMainModelView.OverHeatStr = "";
                    zalsariaView.mainView.zalsariaMainModelView.AOSColor = ZalsariaMainModelView.StageValueAlarm;
                    zalsariaView.mainView.zalsariaMainModelView.SetJournalStageHighlight(false);
                    zalsariaView.mainView.zalsariaMainModelView.TempEnvariment = 0;

                }
            }
        }

        private void DelayUnitToggle_Click(object sender, RoutedEventArgs e)
        {
            // The popup is found by naming convention: the toggle's name followed by "Popup"; if
            // no such element exists, the click is ignored.
            if (sender is not ToggleButton toggle) return;
            if (FindName(toggle.Name + "Popup") is not Popup popup) return;

            if (toggle.IsChecked == true)
            {
                // Opening is deferred to Input priority and IsChecked is checked again, so the
                // click that checked the toggle is processed first, and a toggle unchecked in
                // between leaves the popup closed.
                Dispatcher.BeginInvoke(DispatcherPriority.Input, (Action)(() =>
                {
                    if (toggle.IsChecked == true)
                        popup.IsOpen = true;
                }));
            }
            else
                popup.IsOpen = false;
        }

        private void DelayUnitChoice_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button btn || zalsariaMainModelView == null) return;

            // Only a Tag exactly equal to "min" selects minutes; any other tag, or none, selects
            // false.
            bool isMinutes = string.Equals(btn.Tag as string, "min", StringComparison.Ordinal);
            var ownerPopup = FindLogicalPopup(btn);
            // A popup tagged "ambient" sets the NTC ambient unit, and is skipped when Ntc is null;
            // every other popup sets the main TimeM.
            if (ownerPopup != null && string.Equals(ownerPopup.Tag as string, "ambient", StringComparison.Ordinal))
            {
                if (zalsariaMainModelView.Ntc != null)
                    zalsariaMainModelView.Ntc.AmbientTimeM = isMinutes;
            }
            else
                zalsariaMainModelView.TimeM = isMinutes;

            if (ownerPopup != null)
                ownerPopup.IsOpen = false;
        }

        private void DelayUnitPopup_Closed(object sender, EventArgs e)
        {
            // Unchecks the toggle when the popup closes by any route, such as an outside click, so
            // the toggle's state follows the popup.
            if (sender is Popup popup && popup.PlacementTarget is ToggleButton toggle
                && toggle.IsChecked == true)
            {
                toggle.IsChecked = false;
            }
        }

        /// <summary>
        /// Follows logical parents, starting with the element itself, because content hosted in a
        /// Popup reaches the Popup only through the logical tree; returns null when none is found.
        /// </summary>
        private static Popup? FindLogicalPopup(DependencyObject start)
        {
            for (DependencyObject? node = start; node != null; node = System.Windows.LogicalTreeHelper.GetParent(node))
            {
                if (node is Popup popup)
                    return popup;
            }
            return null;
        }
    }


}
