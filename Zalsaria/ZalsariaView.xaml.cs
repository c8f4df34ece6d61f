/*
 * Code-behind for a WPF device screen. It starts a background update task whenever the view
 * becomes visible and cancels it when the view is hidden, and it switches the layout between the
 * settings, info, debug and journal modes. It reads from and writes to the connected device
 * through Global.modbusClient's memory map, and it applies a loaded device's access level as write
 * permissions. Several handlers copy log, settings and snapshot files from the device into the
 * user's Documents folder, pausing device polling through Global.IsPauseDeviceThreadUpdate while
 * they run. BtnSysZipOpen_Click reads those files back for offline use, and Global carries the
 * state shared between handlers.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Zalsaria.Controls;
using Zalsaria.Model;
using Zalsaria.ModelView;
using Zalsaria.Utilites;
using Zalsaria.Views;
using Microsoft.Win32;
using Modbus;
using Modbus.MemoryMap;
using MemoryMapDevice = Modbus.MemoryMap.MemoryMapDevice;

namespace Zalsaria
{
    public partial class ZalsariaView
    {
        /// <summary>
        /// Worker running ModelView.UpdateCurrentModelZalsaria. A new task is created every time
        /// the view becomes visible, and the previous one is only signalled through its token,
        /// never awaited.
        /// </summary>
        private Task UpdateDataTask_;
        /// <summary>
        /// Taken from the DataContext set in XAML. The cast throws if that object is of another
        /// type, and every handler that touches ModelView depends on it.
        /// </summary>
        private readonly ZalsariaModelView ModelView;
        /// <summary>
        /// One source per visible period. The hide handler and CloseApp cancel only the most
        /// recently created source.
        /// </summary>
        private CancellationTokenSource UpdateDataTask_CancelSource;

        /// <summary>
        /// Shutdown runs in a fixed order: request cancellation of the update task, stop mainView
        /// updates, then stop the model view's own thread. The first two steps swallow their
        /// exceptions so that one failure does not skip the rest. An exception from
        /// CloseThreadUpdate reaches the caller.
        /// </summary>
        public void CloseApp()
        {
            try
            {
                if (UpdateDataTask_CancelSource != null)
                {
                    // Cancel only requests a stop; the worker must observe the token inside
                    // UpdateCurrentModelZalsaria, and CloseApp does not wait for it to finish.
                    UpdateDataTask_CancelSource.Cancel();
                }
            }
            catch { }

            try
            {
                if (mainView != null)
                {
                    mainView.StopUpdates();
                }
            }
            catch { }

            if (ModelView != null)
            {
                ModelView.CloseThreadUpdate();
            }
        }


        private string fileNameUploaded = "";
        /// <summary>
        /// Field initializers run before the constructor body, so MainPage.Instance must already
        /// exist when this view is constructed. The reference is used later to ask for
        /// authorization before a calibration upload.
        /// </summary>
        IAutorizationModelView autorizationModelView = MainPage.Instance.MainPageModelView;



        public ZalsariaView()
        {
            // Must run first: DataContext, settingView and every named panel used below are
            // created by the XAML.
            InitializeComponent();
            ModelView = (ZalsariaModelView)DataContext;
            // Hands MainPage's authorization handler to the model view, and the settings view
            // model receives the same model view so both panels share one instance.
            ModelView.EventAuthorization = MainPage.Instance.NewEvetsAuthorization;
            ((ZalsariaSettingsViewModel)settingView.DataContext).SetMvCommon(ModelView);
            // Fires on every visibility change. Showing the view creates a fresh token source and
            // task; hiding it cancels the current token. Visibility changes therefore decide when
            // device data is refreshed.
            IsVisibleChanged += (s, e) =>
            {
                if ((bool)e.NewValue)
                {
                    // start worker thread for updating data
                    UpdateDataTask_CancelSource = new CancellationTokenSource();
                    // The lambda reads the UpdateDataTask_CancelSource field when the task starts
                    // running, not when the task object is created.
                    UpdateDataTask_ = new Task(() => ModelView.UpdateCurrentModelZalsaria(UpdateDataTask_CancelSource.Token));
                    UpdateDataTask_.Start();
                }
                else
                {
                    if (UpdateDataTask_ != null)
                        UpdateDataTask_CancelSource.Cancel();
                }
            };

            //если не в режиме отладки, прячем вкладку "отладка"

            if ((Global.DebugMode as int? ?? 0) > 0)
            {
                // Global.DebugMode is read with "as int?", so a null or non-int value counts as 0
                // and hides both elements. Any positive int shows them.
                PanelExpanderDebug.Visibility = Visibility.Visible;
                JournalMessage.Visibility = Visibility.Visible;
            }
            else
            {
                PanelExpanderDebug.Visibility = Visibility.Collapsed;
                JournalMessage.Visibility = Visibility.Collapsed;
            }
            

        }

        /// <summary>
        /// Written by BtnManualOpen_Click and read by FinishManualOpen after the download callback
        /// returns to the UI thread.
        /// </summary>
        private string manualPath = "";
        private int[] listStartIcoBluetooth = new int[] { 0, 730, 845, 520, 970, 660, 660, 680 };

        /// <summary>
        /// Returns the "Path" value under a fixed subkey of HKEY_CURRENT_USER. Only a missing value
        /// yields null; if either subkey is missing, OpenSubKey returns null and the chained call
        /// throws NullReferenceException.
        /// </summary>
        string GetPathReg()
        {
            var path = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"PRIRONOR").OpenSubKey("ZALSARIA").GetValue("Path");
            if (path == null) return null;
            return path.ToString();
        }

        /// <summary>
        /// This public overload and the two event handlers below it have empty bodies.
        /// </summary>
        public void TabItem_Loaded()
        {

        }

        private void TabItem_Loaded(object sender, RoutedEventArgs e)
        {

        }



        private void _menuTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }


        /// <summary>
        /// Applies a loaded device model. It pauses the model view's update loop, loads settings,
        /// maps the device access level to write permissions and works out the activation status,
        /// then resumes the loop and fetches message logs. The argument is cast directly, so a
        /// non-DeviceDataModel object throws. Null returns before anything is paused.
        /// </summary>
        public void SaveDataDev(object deviceData, bool isOfflineMode = false)
        {
            DeviceDataModel workModel = (DeviceDataModel)deviceData;

            if (workModel == null)
                return;
            ModelView.IsPauseThreadUpdate1 = true;

            ModelView.SetDeviceData(workModel);

            if (isOfflineMode)
            {
                // Offline, settings are loaded synchronously. Online, InitValueUst runs on the
                // thread pool without being awaited, so it can still be running after the pause
                // flag is cleared below.
                ModelView.InitValueUstOffline();
            }
            else
            {
                Task.Run(() => ModelView.InitValueUst());
            }

            // The access level comes from the device memory map. A null level is counted as 0, the
            // lowest level, before it is applied globally.
            byte? _AccessLevel = Global.modbusClient.GetMemMap().GetAccess();
            if (_AccessLevel == null) _AccessLevel = 0;
            Global.ApplyAccessLevel(_AccessLevel.Value);
            Global.ResetActivationCheck();
            // The firmware revision stays 0 offline. Online, it is parsed from the version string;
            // if that gives 0 or less, it falls back to the separate revision field, and
            // int.TryParse leaves 0 if that text fails to parse.
            int fwRev = 0;
            if (!isOfflineMode)
            {
                string fwVer = Global.modbusClient.GetMemMap().GetVersionPO();
                Zalsaria.Global.RememberDeviceVersion(fwVer);
                fwRev = Zalsaria.Global.ParseFirmwareRevision(fwVer);
                if (fwRev <= 0)
                {
                    int.TryParse(Global.modbusClient.GetMemMap().GetVersionPORev(), out fwRev);
                }
            }
            // Activation status is 1 when offline, when the revision is 541 or higher, or when the
            // revision is unknown (0 or less). Otherwise only bit 0 of the device flag counts,
            // with null treated as 0. For example, revision 540 with flag 0x03 gives 1, and with
            // flag 0x02 gives 0.
            if (isOfflineMode || fwRev >= 541 || fwRev <= 0)
                Global.ActivationStatus = 1;
            else
                Global.ActivationStatus = (Global.modbusClient.GetMemMap().GetActivationStatus() ?? 0) & 0x01;
            if (isOfflineMode && _AccessLevel == null)
                _AccessLevel = 1;
            if (_AccessLevel != null)
                switch (_AccessLevel)
                {
                    // Levels grant cumulative rights. Level 0 grants nothing, 1 allows settings, 2
                    // adds calibration, and 3 adds system settings and service mode. A level above
                    // 3 matches no case and leaves the previous flags unchanged.
                    case 0:
                        ModelView.IsWriteUst = false;
                        ModelView.IsWriteSystemUst = false;
                        ModelView.IsWriteCalibr = false;
                        ModelView.IsServiceMode = false;
                        break;
                    case 1:
                        ModelView.IsWriteUst = true;
                        ModelView.IsWriteSystemUst = false;
                        ModelView.IsWriteCalibr = false;
                        ModelView.IsServiceMode = false;
                        break;
                    case 2:
                        ModelView.IsWriteUst = true;
                        ModelView.IsWriteSystemUst = false;
                        ModelView.IsWriteCalibr = true;
                        ModelView.IsServiceMode = false;
                        break;

                    case 3:
                        ModelView.IsWriteUst = true;
                        ModelView.IsWriteSystemUst = true;
                        ModelView.IsWriteCalibr = true;
                        ModelView.IsServiceMode = true;
                        break;
                }                

            // Resumes the update loop only after the permissions are set, then loads the message
            // logs for the newly applied device.
            ModelView.IsPauseThreadUpdate1 = false;
            ModelView.GetMessageLogs();
        }

        
        /// <summary>
        /// Always returns true, because the private method it forwards to has no other outcome.
        /// </summary>
        public bool NewEvetsAuthorizationEvent()
        {
            return NewEvetsAuthorization();
        }

        private bool NewEvetsAuthorization()
        {
            return true;
        }

        public void GotoInfo()
        {
            // Reuses the click handler with null arguments; the handler ignores sender and e.
            // GotoJournal below works the same way.
            BtnInfoShow_Click(this, null);
        }


        public void GotoJournal()
        {
            BtnJournalShow_Click(this, null);
        }

        private void InfoTabButton_click(object sender, RoutedEventArgs e)
        {
            GotoInfo();
        }


        private void Matrix1_Click(object sender, RoutedEventArgs e)
        {
            // A new HeatMapControl is created on every click. The four matrix handlers differ only
            // in the third argument (0x4000, 0x5000, 0x6000 or 0x7000). Only Matrix2 checks
            // offline mode and writes a side file first.
            HeatMapControl heatMapControl = new HeatMapControl();
            heatMapControl.GetResultFloat0xX000(120, true, 0x4000);
        }
        

        private void Matrix2_Click(object sender, RoutedEventArgs e)
        {
            if (Global.isOfflineMode)
                return;
            HeatMapControl heatMapControl = new HeatMapControl();
            // The file in HeatMapControl.ModuleDirrectory is overwritten on each click, because
            // the writer is opened with append set to false.
            string tminTaFilePath = HeatMapControl.ModuleDirrectory + "termoshotTmin.txt";
            string str = "";

            try
            {
                // Element 0 is written as Tmin and element 1 as Ta. Exceptions other than the two
                // IO types filtered below, such as ones from the device read or from a shorter
                // array, are not caught and end the handler before the matrix read.
                float[] Tmin_Ta = Global.modbusClient.GetMemMap().GetTminTa();
                var tmin = Tmin_Ta[0];
                var ta = Tmin_Ta[1];
                using (StreamWriter sw = new StreamWriter(tminTaFilePath, false))
                {
                    str = "Tmin = " + Tmin_Ta[0].ToString();
                    sw.WriteLine(str);
                    str = "Ta = " + Tmin_Ta[1].ToString();
                    sw.WriteLine(str);
                    sw.Close();
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                // A locked, read-only or denied file is reported; the matrix read below runs
                // whether or not the file was written.
                System.Windows.MessageBox.Show("Файл защищен от записи");
            }
            heatMapControl.GetResultFloat0xX000(120, true, 0x5000);
        }

        private void Matrix3_Click(object sender, RoutedEventArgs e)
        {
            HeatMapControl heatMapControl = new HeatMapControl();
            heatMapControl.GetResultFloat0xX000(120, true, 0x6000);
        }

        private void Matrix4_Click(object sender, RoutedEventArgs e)
        {
            HeatMapControl heatMapControl = new HeatMapControl();
            heatMapControl.GetResultFloat0xX000(120, true, 0x7000);
        }

        /// <summary>
        /// Copies the device system logs into a fixed local Sys.txt and shows it in RTBSysLog. Does
        /// nothing offline.
        /// </summary>
        private void BtnSysLoad_Click(object sender, RoutedEventArgs e)
        {
            if (Global.isOfflineMode)
                return;

            // The dialog is never shown. Only its FileName property is used, to hold the fixed
            // target path in the Logs folder under the user's Documents.
            Microsoft.Win32.SaveFileDialog saveFileDialog = new Microsoft.Win32.SaveFileDialog();
            saveFileDialog.Filter = "text file (*.txt)|*.txt";

            string path2File = @"/s/slog0";
            // Reads the size of each device log through OpenFileInf with mode 0x02. A size of 0
            // drops that log from the download.
            var size1 = Global.modbusClient.GetMemMap().OpenFileInf(0x02, path2File).sizeFile;
            path2File = @"/s/slog1";
            var size2 = Global.modbusClient.GetMemMap().OpenFileInf(0x02, path2File).sizeFile;
            String PathLoadM0 = "";
            String PathLoadM1 = "";

            // The larger log is downloaded first. For example, slog0 at 1200 and slog1 at 800 give
            // M0 = slog0 and M1 = slog1. Equal sizes take the else branch and put slog1 first. If
            // both are 0, neither path is set and M0 stays empty.
            if (size1 != 0 & size2 != 0)
            {
                if (size1 > size2)
                {
                    PathLoadM0 = "/s/slog0";
                    PathLoadM1 = "/s/slog1";
                }
                else
                {
                    PathLoadM0 = "/s/slog1";
                    PathLoadM1 = "/s/slog0";
                }
            }
            else if (size1 != 0)
            {
                PathLoadM0 = "/s/slog0";
            }
            else if (size2 != 0)
            {
                PathLoadM0 = "/s/slog1";
            }

            saveFileDialog.FileName = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"/ZALSARIA/Logs/Sys.txt";

            // Device polling stays paused while the modal download dialogs run, and is cleared at
            // the end of this handler.
            Global.IsPauseDeviceThreadUpdate = true;
            // The first download passes true and the second passes false for the same local file.
            // This matches the truncate flags in BtnSysZipLoad_Click, where the second log is
            // added to the first log's file.
            WaitDownloadFile waitJournalsDownload = new WaitDownloadFile(0, 1, Path.GetDirectoryName(saveFileDialog.FileName),
                        Path.GetFileName(saveFileDialog.FileName), PathLoadM0, true);
            waitJournalsDownload.ShowDialog();
            if (PathLoadM1 != "")
            {
                waitJournalsDownload = new WaitDownloadFile(0, 1, Path.GetDirectoryName(saveFileDialog.FileName),
                    Path.GetFileName(saveFileDialog.FileName), PathLoadM1, false);
                waitJournalsDownload.ShowDialog();
            }

            string path = saveFileDialog.FileName;
            RTBSysLog.Document.LineHeight = 1;
            var textRange = new TextRange(RTBSysLog.Document.ContentStart, RTBSysLog.Document.ContentEnd);
            // OpenOrCreate means a failed download still produces a file to load, possibly an
            // empty one. Its text replaces the whole RichTextBox content.
            FileStream fileStream = new FileStream(path, FileMode.OpenOrCreate);
            textRange.Load(fileStream, DataFormats.Text);
            fileStream.Close();

            Global.IsPauseDeviceThreadUpdate = false;
        }

        private void JournalFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The combo index is stored as the journal filter mode. Index 5 is the only mode that
            // shows the two date pickers. The null checks cover a SelectionChanged event that
            // fires before the named pickers exist.
            Global.FilterMode = ((ComboBox)sender).SelectedIndex;
            if (Global.FilterMode == 5)
            {
                if (DPMin != null)
                    DPMin.Visibility = Visibility.Visible;
                if (DPMax != null)
                    DPMax.Visibility = Visibility.Visible;
            }
            else
            {
                if (DPMin != null)
                    DPMin.Visibility = Visibility.Collapsed;
                if (DPMax != null)
                    DPMax.Visibility = Visibility.Collapsed;
            }
            // Refreshing the shared view re-runs its filter with the new mode.
            Global.LevelsPeopleView.Refresh();
        }



        /// <summary>
        /// Leaves journal mode and restores the live layout. It shows the expanders, hides every
        /// full panel, resumes device polling and redraws the heat map from its cached result and
        /// cached markers.
        /// </summary>
        private void BtnSettingHide_Click(object sender, RoutedEventArgs e)
        {
            PanelExpanderSignalization.Visibility = Visibility.Visible;
            PanelExpanderSettings.Visibility = Visibility.Visible;

            //если не в режиме отладки, прячем вкладку "отладка"

            if ((Global.DebugMode as int? ?? 0) > 0)
            {
                PanelExpanderDebug.Visibility = Visibility.Visible;
            }
            else
            {
                PanelExpanderDebug.Visibility = Visibility.Collapsed;
            }
            PanelExpanderInfo.Visibility = Visibility.Visible;
            mainView.PnlCurrentOnline.Visibility = Visibility.Visible;
            mainView.PnlCurrentOffline.Visibility = Visibility.Collapsed;
            SettingsFull.Visibility = Visibility.Collapsed;
            JournalFull.Visibility = Visibility.Collapsed;
            FullJournalList.Visibility = Visibility.Collapsed;
            DebugFull.Visibility = Visibility.Collapsed;
            InfoFull.Visibility = Visibility.Collapsed;
            // With FlagFWUpper450, spSnapInfo2 is shown; otherwise spSnapInfo1 is shown.
            // spMaximetr is visible in both branches.
            if (Global.FlagFWUpper450)
            {
                mainView.spSnapInfo.Visibility = Visibility.Collapsed;
                mainView.spSnapInfo1.Visibility = Visibility.Collapsed;
                mainView.spSnapInfo2.Visibility = Visibility.Visible;
                mainView.spMaximetr.Visibility = Visibility.Visible;
            }
            else
            {
                mainView.spSnapInfo.Visibility = Visibility.Collapsed;
                mainView.spSnapInfo1.Visibility = Visibility.Visible;
                mainView.spSnapInfo2.Visibility = Visibility.Collapsed;
                mainView.spMaximetr.Visibility = Visibility.Visible;
            }
            mainView.ApplyDtFirmwareChrome(true);
            mainView.spKBack.Visibility = Visibility.Visible;
            mainView.spKBackEdit.Visibility = Visibility.Visible;
            mainView.spKBackView.Visibility = Visibility.Collapsed;

            Global.IsPauseDeviceThreadUpdate = false;
            Global.IsUnloaded = false;
            Bitmap bitmap = null;

            // initializing data
            double[] x_data = new double[321];
            double[] y_data = new double[241];

            for (int x = 0; x <= x_data.Length - 1; x++)
                x_data[x] = x;
            for (int x = 0; x <= y_data.Length - 1; x++)
                y_data[x] = x;

            // Rebuilds the picture from Heatmap.cashResult. The returned values are plotted later
            // on the dispatcher.
            var f_data = mainView.Heatmap.PrintTermoToScreen(ref bitmap, mainView.Heatmap.cashResult);
            // Restores the marker row, column and mark from their cached copies, so the marker
            // shown before journal mode comes back.
            mainView.Heatmap.markElement.MarkRow = mainView.Heatmap.markElement.cashMarkRow;
            mainView.Heatmap.markElement.MarkColumn = mainView.Heatmap.markElement.cashMarkColumn;
            mainView.Heatmap.markElement.Mark = mainView.Heatmap.markElement.cashMark;

            // renderComplete is reset before PlotData is queued. PlotData runs through
            // BeginInvoke, after this handler returns.
            mainView.Heatmap.renderComplete.Reset();
            Dispatcher.BeginInvoke(new Action(() => mainView.Heatmap.PlotData(f_data, x_data, y_data)));

            // Mode 3 with CurrSnap -1 is the live display state; BtnJournalShow_Click passes
            // through 3 and ends in mode 4.
            mainView.Heatmap.HeatMapMode = 3;
            mainView.Heatmap.CurrSnap = -1;
            Global.OverHeat = "-";
            Global.TempEnvariment = "-";
            // Collapsing and then showing the heat map produces two visibility changes, even when
            // it was already visible.
            mainView.Heatmap.Visibility = Visibility.Collapsed;
            mainView.Heatmap.Visibility = Visibility.Visible;

            if (!Global.IsUnloaded)
            {
                // IsUnloaded was set to false a few steps earlier, so this branch reapplies the
                // live layout and takes its values from the cached measures.
                mainView.zalsariaMainModelView.SettingBorderThickness = 1;
                if (Global.FlagFWUpper450)
                {
                    mainView.spSnapInfo.Visibility = Visibility.Collapsed;
                    mainView.spSnapInfo1.Visibility = Visibility.Collapsed;
                    mainView.spSnapInfo2.Visibility = Visibility.Visible;
                    mainView.spMaximetr.Visibility = Visibility.Visible;
                }
                else
                {
                    mainView.spSnapInfo.Visibility = Visibility.Collapsed;
                    mainView.spSnapInfo1.Visibility = Visibility.Visible;
                    mainView.spSnapInfo2.Visibility = Visibility.Collapsed;
                    mainView.spMaximetr.Visibility = Visibility.Visible;
                }
                mainView.ApplyDtFirmwareChrome(true);
                mainView.spKBack.Visibility = Visibility.Visible;
                mainView.spKBackEdit.Visibility = Visibility.Visible;
                mainView.spKBackView.Visibility = Visibility.Collapsed;
                mainView.zalsariaMainModelView.AOSColor = System.Windows.Media.Brushes.White;
                mainView.zalsariaMainModelView.SetJournalStageHighlight(false);
                if (mainView.zalsariaMainModelView.measures != null)
                {
                    // measures[0] is rounded to SignPosTemp decimals and formatted with the same
                    // count. For example, 23.456 with SignPosTemp 1 becomes "23.5".
                    mainView.zalsariaMainModelView.TempMin = Math.Round(System.Convert.ToDouble(mainView.zalsariaMainModelView.measures[0]),
                                                                      mainView.zalsariaMainModelView.SignPosTemp).ToString(
                                    string.Format("F{0}", mainView.zalsariaMainModelView.SignPosTemp)
                                    );
                    // measures[14] goes to OverHeat and measures[1] to TempEnvariment, both taken
                    // from the same cached array.
                    mainView.zalsariaMainModelView.OverHeat = mainView.zalsariaMainModelView.measures[14];
                    mainView.zalsariaMainModelView.TempEnvariment = mainView.zalsariaMainModelView.measures[1];
                }
            }
            else
            {
                // Journal-style blank values: no border, empty texts, the alarm colour and an
                // environment temperature of 0.
                mainView.zalsariaMainModelView.SettingBorderThickness = 0;
                mainView.zalsariaMainModelView.TempMin = "";
                mainView.zalsariaMainModelView.OverHeatStr = "";
                mainView.zalsariaMainModelView.AOSColor = ZalsariaMainModelView.StageValueAlarm;
                mainView.zalsariaMainModelView.SetJournalStageHighlight(false);
                mainView.zalsariaMainModelView.TempEnvariment = 0;
            }            
        }

        /// <summary>
        /// Like the info and debug handlers, this hides all four expanders, keeps the online panel,
        /// shows one full panel and marks the view as not unloaded.
        /// </summary>
        private void BtnSettingShow_Click(object sender, RoutedEventArgs e)
        {
            PanelExpanderSignalization.Visibility = Visibility.Collapsed;
            PanelExpanderSettings.Visibility = Visibility.Collapsed;
            PanelExpanderDebug.Visibility = Visibility.Collapsed;
            PanelExpanderInfo.Visibility = Visibility.Collapsed;
            mainView.PnlCurrentOnline.Visibility = Visibility.Visible;
            mainView.PnlCurrentOffline.Visibility = Visibility.Collapsed;
            SettingsFull.Visibility = Visibility.Visible;
            JournalFull.Visibility = Visibility.Collapsed;
            FullJournalList.Visibility = Visibility.Collapsed;
            DebugFull.Visibility = Visibility.Collapsed;
            InfoFull.Visibility = Visibility.Collapsed;
            Global.IsUnloaded = false;
        }

        /// <summary>
        /// Same pattern as the settings handler, with InfoFull as the only full panel shown.
        /// </summary>
        private void BtnInfoShow_Click(object sender, RoutedEventArgs e)
        {
            PanelExpanderSignalization.Visibility = Visibility.Collapsed;
            PanelExpanderSettings.Visibility = Visibility.Collapsed;
            PanelExpanderDebug.Visibility = Visibility.Collapsed;
            PanelExpanderInfo.Visibility = Visibility.Collapsed;
            mainView.PnlCurrentOnline.Visibility = Visibility.Visible;
            mainView.PnlCurrentOffline.Visibility = Visibility.Collapsed;
            SettingsFull.Visibility = Visibility.Collapsed;
            JournalFull.Visibility = Visibility.Collapsed;
            FullJournalList.Visibility = Visibility.Collapsed;
            DebugFull.Visibility = Visibility.Collapsed;
            InfoFull.Visibility = Visibility.Visible;
            Global.IsUnloaded = false;
        }

        /// <summary>
        /// Switches to journal (offline) mode. It shows the journal panels and the offline panel,
        /// puts "--" placeholders into the readings and sets IsUnloaded. Device polling is paused
        /// until BtnSettingHide_Click clears the flag.
        /// </summary>
        private void BtnJournalShow_Click(object sender, RoutedEventArgs e)
        {
            PanelExpanderSignalization.Visibility = Visibility.Collapsed;
            PanelExpanderSettings.Visibility = Visibility.Collapsed;
            PanelExpanderDebug.Visibility = Visibility.Collapsed;
            PanelExpanderInfo.Visibility = Visibility.Collapsed;
            SettingsFull.Visibility = Visibility.Collapsed;
            JournalFull.Visibility = Visibility.Visible;
            FullJournalList.Visibility = Visibility.Visible;
            DebugFull.Visibility = Visibility.Collapsed;
            InfoFull.Visibility = Visibility.Collapsed;
            Global.IsUnloaded = true;
            mainView.PnlCurrentOnline.Visibility = Visibility.Collapsed;
            mainView.PnlCurrentOffline.Visibility = Visibility.Visible;
            mainView.zalsariaMainModelView.SettingBorderThickness = 0;
            mainView.zalsariaMainModelView.TempMin = "--";
            mainView.zalsariaMainModelView.OverHeatStr = "--";
            // The two firmware branches differ only in spSnapInfo2, which is collapsed for the
            // newer firmware and visible otherwise.
            if (Global.FlagFWUpper450)
            {
                mainView.spSnapInfo.Visibility = Visibility.Visible;
                mainView.spSnapInfo1.Visibility = Visibility.Collapsed;
                mainView.spSnapInfo2.Visibility = Visibility.Collapsed;
                mainView.spMaximetr.Visibility = Visibility.Collapsed;
            }
            else
            {
                mainView.spSnapInfo.Visibility = Visibility.Visible;
                mainView.spSnapInfo1.Visibility = Visibility.Collapsed;
                mainView.spSnapInfo2.Visibility = Visibility.Visible;
                mainView.spMaximetr.Visibility = Visibility.Collapsed;
            }
            mainView.ApplyDtFirmwareChrome(false);
            mainView.spKBack.Visibility = Visibility.Visible;
            mainView.spKBackEdit.Visibility = Visibility.Collapsed;
            mainView.spKBackView.Visibility = Visibility.Visible;
            mainView.zalsariaMainModelView.AOSColor = ZalsariaMainModelView.StageValueAlarm;
            mainView.zalsariaMainModelView.SetJournalStageHighlight(false);
            mainView.zalsariaMainModelView.TempEnvariment = 0;
            // The heat map passes through mode 3, has its snapshot cleared to -1 and its
            // visibility toggled, then ends in mode 4.
            mainView.Heatmap.HeatMapMode = 3;
            mainView.Heatmap.CurrSnap = -1;
            Global.IsUnloaded = true;
            Global.OverHeat = "-";
            Global.TempEnvariment = "-";
            mainView.Heatmap.Visibility = Visibility.Collapsed;
            mainView.Heatmap.Visibility = Visibility.Visible;
            mainView.Heatmap.HeatMapMode = 4;
            Global.IsUnloaded = true;
            Global.IsPauseDeviceThreadUpdate = true;
        }

        /// <summary>
        /// Same pattern as the settings handler, with DebugFull as the only full panel shown.
        /// </summary>
        private void BtnDebugShow_Click(object sender, RoutedEventArgs e)
        {
            PanelExpanderSignalization.Visibility = Visibility.Collapsed;
            PanelExpanderSettings.Visibility = Visibility.Collapsed;
            PanelExpanderDebug.Visibility = Visibility.Collapsed;
            PanelExpanderInfo.Visibility = Visibility.Collapsed;
            mainView.PnlCurrentOnline.Visibility = Visibility.Visible;
            mainView.PnlCurrentOffline.Visibility = Visibility.Collapsed;
            SettingsFull.Visibility = Visibility.Collapsed;
            JournalFull.Visibility = Visibility.Collapsed;
            FullJournalList.Visibility = Visibility.Collapsed;
            DebugFull.Visibility = Visibility.Visible;
            InfoFull.Visibility = Visibility.Collapsed;
            Global.IsUnloaded = false;
        }

        /// <summary>
        /// Disables the button while the manual downloads to a local path. The callback ignores its
        /// success and exception arguments and hands off to the UI thread, where FinishManualOpen
        /// decides by whether the file exists. If either call throws synchronously, the catch
        /// re-enables the button.
        /// </summary>
        private void BtnManualOpen_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                manualPath = Zalsaria.Utilites.Utilites.GetZalsariaManualPath();
                BtnManualOpen.IsEnabled = false;
                Zalsaria.Utilites.Utilites.DownloadManualThen("https://downloads.example/wp-content/uploads/2022/12/Rukovodstvo-po-ekspluatatsii-Zalsaria.pdf", manualPath, 60000, (ok, ex) =>
                {
                    // The callback may run off the UI thread, so the button and the message box
                    // are touched only through the dispatcher.
                    Dispatcher.BeginInvoke(new Action(FinishManualOpen));
                });
            }
            catch
            {
                BtnManualOpen.IsEnabled = true;
            }
        }

        /// <summary>
        /// Re-enables the button, then opens any file at manualPath with the shell's associated
        /// program. A copy left from an earlier download opens even if this download failed. Errors
        /// from Process.Start are swallowed, and a missing file shows a message.
        /// </summary>
        private void FinishManualOpen()
        {
            BtnManualOpen.IsEnabled = true;
            if (System.IO.File.Exists(manualPath))
            {
                try { Process.Start(new ProcessStartInfo(manualPath) { UseShellExecute = true }); }
                catch { }
            }
            else System.Windows.MessageBox.Show("Отсутствует связь с сервером");
        }


        /// <summary>
        /// The device call runs on the thread pool so the click returns at once. Its result is not
        /// shown to the user. The unfreeze handler below works the same way.
        /// </summary>
        private void BtnFreezeMatrix_Click(object sender, RoutedEventArgs e)
        {
            bool res = false;
            Task.Run(() => res = Global.modbusClient.GetMemMap().FreezeMatrix());
        }

        private void BtnUnfreezeMatrix_Click(object sender, RoutedEventArgs e)
        {
            bool res = false;
            Task.Run(() => res = Global.modbusClient.GetMemMap().UnfreezeMatrix());
        }

        private void DPMin_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            // The date converted by ConvertDateTimeTo is the lower bound of the journal period
            // filter.
            // A cleared picker leaves the bound as it was.
            if (((DatePicker)sender).SelectedDate == null) return;
            Global.DPmin = (UInt64)(((DatePicker)sender).SelectedDate.Value).ConvertDateTimeTo();
            Global.LevelsPeopleView.Refresh();
        }

        private void DPMax_SelectedDateChanged(object sender, SelectionChangedEventArgs e)
        {
            if (((DatePicker)sender).SelectedDate == null) return;
            // Adds 60*60*24 = 86400 to the converted date. If the conversion yields seconds, this
            // moves the upper bound from the start to the end of the selected day, so that day is
            // included.
            Global.DPmax = (UInt64)((((DatePicker)sender).SelectedDate.Value).ConvertDateTimeTo() + 60 * 60 * 24);
            Global.LevelsPeopleView.Refresh();
        }

        /// <summary>
        /// Uploads a local text file to the device as /r/tcalib.txt. A null or zero access level
        /// first asks for authorization, and only an explicit false from startAuthorization stops
        /// the upload. If autorizationModelView is null, the expression is null rather than false,
        /// so the upload goes ahead.
        /// </summary>
        private void BtnCalibrationTableLoad_Click(object sender, RoutedEventArgs e)
        {
            string path2File = @"/r/tcalib.txt";
            byte? _AccessLevel = Global.modbusClient.GetMemMap().GetAccess();
            if (_AccessLevel == null || _AccessLevel <= 0)
            {
                if (autorizationModelView?.startAuthorization() == false)
                    return;
            }

            string FileLoadM = "";
            Microsoft.Win32.OpenFileDialog saveFileDialog = new Microsoft.Win32.OpenFileDialog();
            saveFileDialog.Filter = "Текстовый файл (*.txt)|*.txt";
            // Device polling is paused only once a file has been chosen; cancelling the picker
            // leaves polling untouched.
            if (saveFileDialog.ShowDialog() == true)
            {
                FileLoadM = saveFileDialog.FileName;
                Global.IsPauseDeviceThreadUpdate = true;

                var wdf = new WaitUploadFile(0, 1, FileLoadM, path2File, true);

                var dialogResult = wdf.ShowDialog();
                // A false result closes the remote file by the id the upload dialog reports, then
                // resumes polling. A true result only resumes polling. A null result matches
                // neither branch and leaves polling paused.
                if (dialogResult == false)
                {
                    Global.modbusClient.GetMemMap().CloseFile(wdf.fileInfomations.id);
                    Global.IsPauseDeviceThreadUpdate = false;
                }
                if (dialogResult == true)
                    Global.IsPauseDeviceThreadUpdate = false;
            }
        }

        /// <summary>
        /// Gathers the system logs, the settings values, the snapshot list and every snapshot in
        /// Global.PictureJournalsGlobal into the Logs folder under Documents. It then shows the
        /// combined log. BtnSysZipOpen_Click reads the list and settings formats back. Does nothing
        /// offline.
        /// </summary>
        private void BtnSysZipLoad_Click(object sender, RoutedEventArgs e)
        {
            if (Global.isOfflineMode)
                return;

            string path2File = @"/s/slog0";
            var size1 = Global.modbusClient.GetMemMap().OpenFileInf(0x02, path2File).sizeFile;
            path2File = @"/s/slog1";
            var size2 = Global.modbusClient.GetMemMap().OpenFileInf(0x02, path2File).sizeFile;
            String PathLoadM0 = "";
            String PathLoadM1 = "";

            // Same ordering as BtnSysLoad_Click: the larger log is downloaded first, and one empty
            // log leaves only the other.
            if (size1 != 0 & size2 != 0)
            {
                if (size1 > size2)
                {
                    PathLoadM0 = "/s/slog0";
                    PathLoadM1 = "/s/slog1";
                }
                else
                {
                    PathLoadM0 = "/s/slog1";
                    PathLoadM1 = "/s/slog0";
                }
            }
            else if (size1 != 0)
            {
                PathLoadM0 = "/s/slog0";
            }
            else if (size2 != 0)
            {
                PathLoadM0 = "/s/slog1";
            }

            string tempPath = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\ZALSARIA\Logs\";
            // CreateDirectory does nothing if the folder already exists.
            Directory.CreateDirectory(tempPath);

            // Загрузка бинарного файла settings.txt
            Global.IsPauseDeviceThreadUpdate = true;
            // Each setting is written as 4 bytes from BitConverter in the machine's byte order.
            // BtnSysZipOpen_Click reads the file back as UInt32 values in the same 4-byte steps.
            Global.allUstValue = Global.modbusClient.GetMemMap().GetSettings(false);
            using (FileStream fileStream = new FileStream(tempPath + @"\settings.txt", FileMode.OpenOrCreate))
            {
                foreach (var d in Global.allUstValue)
                {
                    byte[] buff = BitConverter.GetBytes((Int32)d);
                    fileStream.Write(buff, 0, buff.Length);
                }
                fileStream.Close();
            }


            // The value is one more than the number of fixed entries: 4 when both logs exist (two
            // logs plus the snapshot list), 3 otherwise.
            int countJournals = 0;
            if (PathLoadM1 != "")
                countJournals = 4;
            else
                countJournals = 3;

            string[] PathToSave = new string[countJournals + Global.PictureJournalsGlobal.Count];
            string[] PathToSaveLocal = new string[countJournals + Global.PictureJournalsGlobal.Count];
            bool[] truncate = new bool[countJournals + Global.PictureJournalsGlobal.Count];

            // Snapshots are placed right after the fixed entries. For example, with both logs and
            // 2 snapshots the arrays hold 6 slots, the snapshots fill indices 3 and 4, the fixed
            // entries fill 0 to 2, and i ends at 5, the count passed to WaitDownloadFile.
            int i = countJournals - 1;

            // Добавляем к списку загрузки снапшоты которые есть в Global.PictureJournalsGlobal
            foreach (var journalEntry in Global.PictureJournalsGlobal)
            {
                // The id is zero-padded to four digits. Id 7 gives remote /s/f/0007.i and local
                // 0007.i in the Logs folder.
                PathToSave[i] = path2File = @"/s/f/" + journalEntry.Id.ToString("0000") + ".i";
                PathToSaveLocal[i] = tempPath + journalEntry.Id.ToString("0000") + ".i";
                truncate[i] = true;
                i++;
            }

            if (PathLoadM1 != "")
            {
                PathToSave[0] = PathLoadM0;
                PathToSave[1] = PathLoadM1;
                PathToSave[2] = "/s/sni";
                PathToSaveLocal[0] = tempPath + "log.txt";
                // Both logs share log.txt. The second entry has truncate set to false so it
                // follows the first, while every other entry starts its file afresh.
                PathToSaveLocal[1] = tempPath + "log.txt";
                PathToSaveLocal[2] = tempPath + "snaplist.bin";
                truncate[0] = true;
                truncate[1] = false;
                truncate[2] = true;
            }
            else
            {
                PathToSave[0] = PathLoadM0;
                PathToSave[1] = "/s/sni";
                PathToSaveLocal[0] = tempPath + "log.txt";
                PathToSaveLocal[1] = tempPath + "snaplist.bin";
                truncate[0] = true;
                truncate[1] = true;
            }

            countJournals = i;
            WaitDownloadFile waitJournalsDownload = new WaitDownloadFile(0, countJournals, tempPath, PathToSaveLocal, PathToSave, truncate);

            // Polling resumes here on success and again unconditionally after the log is loaded
            // below.
            if (waitJournalsDownload.ShowDialog() == true)
            {
                Global.IsPauseDeviceThreadUpdate = false;
            }

            // log.txt is loaded into RTBSysLog as plain text; OpenOrCreate gives an empty document
            // if no log arrived.
            string path = tempPath + "log.txt";
            RTBSysLog.Document.LineHeight = 1;
            var textRange = new TextRange(RTBSysLog.Document.ContentStart, RTBSysLog.Document.ContentEnd);
            FileStream fileStream2 = new FileStream(path, FileMode.OpenOrCreate);
            textRange.Load(fileStream2, DataFormats.Text);
            fileStream2.Close();

            Global.IsPauseDeviceThreadUpdate = false;
        }

        /// <summary>
        /// Loads offline data in two independent picker steps. The first reads a .bin journal list
        /// into Global.offlineJournalEntries, and the second reads a settings file into
        /// Global.allUstValue. Cancelling the first picker still shows the second, and each step
        /// sets Global.offlinePath to its file's folder.
        /// </summary>
        private void BtnSysZipOpen_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();
            openFileDialog.Filter = "Бинарный файл (*.bin)|*.bin";
            if (openFileDialog.ShowDialog() == true)
            {
                String FileLoadM = openFileDialog.FileName;
                Global.offlinePath = System.IO.Path.GetDirectoryName(openFileDialog.FileName);

                FileStream fileStream = new FileStream(FileLoadM, FileMode.Open, FileAccess.Read);
                if (fileStream == null)
                    return;

                Int64 size = fileStream.Length;
                Byte[] buffTemp = new Byte[fileStream.Length];

                fileStream.Read(buffTemp, 0, (int)size);

                UInt16 idJournal = 0;
                UInt16 idUser = 0;
                UInt16 fileNom = 0;
                UInt16 stage = 0;
                UInt16 fileSize = 0;
                UInt32 unixTime = 0;

                // The header is a UInt32 version. Versions 5 to 31 mark the stage field as a mask.
                // A file shorter than 4 bytes gives version 0, and the size check below rejects it
                // anyway.
                UInt32 fileVersion = buffTemp.Length >= 4 ? BitConverter.ToUInt32(buffTemp, 0) : 0;
                bool stageIsMask = fileVersion >= 5 && fileVersion < 32;

                // 400 records of 20 bytes follow the header; a shorter file is refused.
                if (size < 400 * 20 + 4)
                {
                    System.Windows.MessageBox.Show("Неверный формат файла журнала");
                    return;
                }

                Global.offlineJournalEntries = new MemoryMapDevice.JournalListInformation.JournalEntryInfomations[400];
                for (Int32 index = 0; index < 400; index++)
                {
                    // Each journal record is 20 bytes after a 4-byte version header: entry 0
                    // starts at byte 4, entry 399 at byte 7984, so the file must hold at least
                    // 8004 bytes, as checked above.
                    Int32 startMassive = index * 20 + 4;

                    Byte[] buff32 = new Byte[4];
                    Array.Copy(buffTemp, startMassive, buff32, 0, 4);
                    unixTime = BitConverter.ToUInt32(buff32, 0);
                    startMassive += 4;
                    buff32 = new Byte[2];
                    Array.Copy(buffTemp, startMassive, buff32, 0, 2);
                    idJournal = BitConverter.ToUInt16(buff32, 0);
                    startMassive += 2;
                    buff32 = new Byte[2];
                    Array.Copy(buffTemp, startMassive, buff32, 0, 2);
                    idUser = BitConverter.ToUInt16(buff32, 0);
                    startMassive += 2;
                    buff32 = new Byte[4];
                    Array.Copy(buffTemp, startMassive, buff32, 0, 4);
                    fileSize = BitConverter.ToUInt16(buff32, 0);
                    startMassive += 4;
                    buff32 = new Byte[2];
                    Array.Copy(buffTemp, startMassive, buff32, 0, 2);
                    fileNom = BitConverter.ToUInt16(buff32, 0);
                    startMassive += 2;
                    buff32 = new Byte[2];
                    Array.Copy(buffTemp, startMassive, buff32, 0, 2);
                    startMassive += 2;
                    buff32 = new Byte[2];
                    Array.Copy(buffTemp, startMassive, buff32, 0, 2);
                    stage = BitConverter.ToUInt16(buff32, 0);
                    startMassive += 2;
                    buff32 = new Byte[2];
                    Array.Copy(buffTemp, startMassive, buff32, 0, 2);
                    startMassive += 2;

                    var ji = new MemoryMapDevice.JournalListInformation.JournalEntryInfomations(unixTime,
                        idJournal,
                        idUser,
                        fileSize,
                        fileNom);

                    // In mask mode only the low byte of stage is kept and the entry is flagged as
                    // a mask. Otherwise only stage values 0 and 1 are copied, and larger values
                    // leave the stage set by the constructor.
                    if (stageIsMask)
                    {
                        ji.stage = (Byte)(stage & 0x00FF);
                        ji.stageIsMask = true;
                    }
                    else if (stage <= 0x01)
                        ji.stage = (Byte)stage;

                    Global.offlineJournalEntries[index] = ji;
                }
            }

            openFileDialog = new Microsoft.Win32.OpenFileDialog();
            openFileDialog.Filter = "Текстовый файл (*.txt)|*.txt";
            if (openFileDialog.ShowDialog() == true)
            {
                String FileLoadM = openFileDialog.FileName;
                Global.offlinePath = System.IO.Path.GetDirectoryName(openFileDialog.FileName);
                FileStream fileStream = new FileStream(FileLoadM, FileMode.Open, FileAccess.Read);
                if (fileStream == null)
                    return;

                var size = fileStream.Length;
                Byte[] buffTemp = new Byte[fileStream.Length];
                fileStream.Read(buffTemp, 0, (int)size);

                Int64 dimension = size;
                int Massive_start = 0;
                Byte[] buff32 = new Byte[4];

                // One UInt32 per 4 bytes, in BitConverter's machine order, matching the writer in
                // BtnSysZipLoad_Click. A trailing remainder is dropped: a 10-byte file gives 2
                // values.
                Global.allUstValue = new uint[size / 4];

                while (dimension >= 4)
                {
                    Global.allUstValue[Massive_start] = BitConverter.ToUInt32(buffTemp, Massive_start * 4);
                    dimension -= 4;
                    Massive_start++;
                }
            }
        }
        /// <summary>
        /// Forwards to BtnApplyDate_Click, so both buttons only refresh the filtered journal view.
        /// </summary>
        private void BtnAppliDate_Click(object sender, RoutedEventArgs e)
        {
            BtnApplyDate_Click(sender, e);
        }

        private void BtnApplyDate_Click(object sender, RoutedEventArgs e)
        {
            Global.LevelsPeopleView.Refresh();
        }

        private void BtnWindowTest_Click(object sender, RoutedEventArgs e)
        {
            // Opens the test window without blocking; Show is not modal.
            new WindowTest().Show();
        }

        private void ComboBox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // The preview event fires before the click changes the selection, so this stores the
            // index in effect before the change. JournalFilter_SelectionChanged then stores the
            // new index.
            Global.FilterMode = ((ComboBox)sender).SelectedIndex;
        }
    }
}
