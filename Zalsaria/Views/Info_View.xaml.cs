/*
 * Shows device information and drives firmware updates over the Modbus memory map. When the
 * control becomes visible it applies the cached version and, unless offline, starts a cancellable
 * background refresh of the model; hiding the control cancels that refresh. Firmware can come from
 * a file picked with Ctrl+click or from the latest file recorded in Global. Both paths check the
 * access level, pick a slot from GetFirmWareSlot, rebuild the file name with that slot digit and
 * pass it to UploadFirmwareToDevice. That method writes the file in blocks of up to 235 bytes
 * under a modal progress dialog while Global.IsPauseDeviceThreadUpdate is set. A separate button
 * downloads the manual and opens it.
 */
using Zalsaria.Controls;
using Zalsaria.Dialogs;
using Zalsaria.ModelView;
using Zalsaria.Utilites;
using Modbus.MemoryMap;
using MemoryMapDevice = Modbus.MemoryMap.MemoryMapDevice;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using static System.Net.Mime.MediaTypeNames;
using IODir = System.IO.Directory;
using MessageBox = Zalsaria.Controls.MessageWindow;

namespace Zalsaria.Views
{
    /// <summary>
    /// Логика взаимодействия для Info_View.xaml
    /// </summary>
    public partial class Info_View : UserControl
    {
        int progressUpdate_ = 0;
        public int ProgressUpdate { get { return progressUpdate_; } set { progressUpdate_ = value; } }

        /// <summary>
        /// Set by BtnManualOpen_Click before the download starts and read by FinishManualOpen when
        /// it ends; being static, it is shared by every instance of the view.
        /// </summary>
        public static string manualPath;

        Task UpdateDataTask_;
        /// <summary>
        /// Replaced by a new source each time the control becomes visible and cancelled when it is
        /// hidden; the background refresh takes its token from it.
        /// </summary>
        CancellationTokenSource UpdateDataTask_CancelSource = new CancellationTokenSource();
        /// <summary>
        /// Read from MainPage.Instance when the field initializer runs, before the constructor
        /// body; the firmware paths call startAuthorization on it when the device reports no access
        /// level.
        /// </summary>
        private IAutorizationModelView autorizationModelView = MainPage.Instance.MainPageModelView;
        private string fileNameUploaded = "";

        ZalsariaInfoModelView modelView;

        public Info_View()
        {
            InitializeComponent();

            // Runs after InitializeComponent so that a DataContext assigned by the markup is
            // already present; a DataContext of another type fails this cast, and a null one fails
            // on the next line.
            modelView = (ZalsariaInfoModelView)DataContext;

            modelView.userControl = this;

            Unloaded += (s, e) =>
            {
                // The model is detached from the version cache on each unload; ApplyCachedVersion
                // runs again the next time the control becomes visible.
                modelView.DetachVersionCache();
            };

            IsVisibleChanged += (s, e) =>
            {
                if ((Boolean)e.NewValue)
                {
                    // The cached version is applied even in offline mode, so the view has values
                    // without a refresh.
                    modelView.ApplyCachedVersion();
                    if (Global.isOfflineMode) return;
                    // A fresh source is needed for each showing, because a source cancelled on the
                    // previous hide only hands out an already cancelled token.
                    UpdateDataTask_CancelSource = new CancellationTokenSource();

                    // The lambda reads the field's token when the task runs, not when the task is
                    // created.
                    UpdateDataTask_ = new Task(() =>
                    {
                        modelView.UpdateCurrentModelZalsaria(UpdateDataTask_CancelSource.Token);
                    });
                    UpdateDataTask_.Start();
                }
                else
                {
                    // Null until the first showing outside offline mode, so hiding before then
                    // cancels nothing.
                    if (UpdateDataTask_ != null)
                    {
                        UpdateDataTask_CancelSource.Cancel();
                    }
                }
            };
        }

        private void DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {

        }

        private void TextBlock_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // The firmware file picker opens only when either Ctrl key is held during the click; a
            // plain click does nothing here.
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                //  теперь обновление внешней прошивки
                var ofd = new System.Windows.Forms.OpenFileDialog();
                ofd.Filter = "All files (*.*)|*.*|Software (*.enc)|*.enc";
                // FilterIndex is 1-based, so 2 preselects the *.enc entry.
                ofd.FilterIndex = 2;
                ofd.RestoreDirectory = true;

                Global.modbusClient.GetMemMap().GetFirmWareSlot();

                if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    //  запускаем прошивку
                    UpdateFirmware(ofd.FileName);
                }
            }
        }

        private void BtnManualOpen_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                manualPath = Zalsaria.Utilites.Utilites.GetZalsariaManualPath();
                // Stays disabled until FinishManualOpen runs, so repeated clicks cannot start more
                // downloads.
                BtnManualOpen.IsEnabled = false;
                Utilites.Utilites.DownloadManualThen("https://vendor.example/wp-content/uploads/2022/12/Rukovodstvo-po-ekspluatatsii-Zalsaria.pdf", manualPath
                    ,60000, (re,err) =>
                {
                    // The callback's arguments are ignored, and FinishManualOpen judges success
                    // only by whether the file exists. It is posted to the dispatcher because it
                    // changes the button, which belongs to the UI thread.
                    Dispatcher.BeginInvoke(new Action(FinishManualOpen));

                });
            }

            catch
            {
                // Re-enables the button when GetZalsariaManualPath or the download call throws, so
                // the user can try again.
                BtnManualOpen.IsEnabled = true;
            }
        }

        private void FinishManualOpen()
        {
            BtnManualOpen.IsEnabled = true;
            if (File.Exists(manualPath))
                try
                {
                    // UseShellExecute opens the file with the application associated with its
                    // type; any failure to launch is swallowed.
                    Process.Start(new ProcessStartInfo(manualPath) { UseShellExecute = true });
                }
                catch { }
            else
                System.Windows.MessageBox.Show("Отсутствует связь с сервером");


        }

        private void UpdateFirmware(String file)
        {
            // Both firmware paths write to this same device path, whatever the local file is
            // called.
            string pathInDevice = "/u/ivisor.enc";
            // Authorization is requested only when the device reports no access level or zero. The
            // update stops only when startAuthorization returns false, so a null
            // autorizationModelView lets it continue.
            Utility.ModbusLogger.WriteLine("Updater_" + DateTime.Now.ToLongTimeString() + "." + DateTime.Now.Millisecond.ToString("000") + ": запрос текущего уровня доступа");
            //  запрашиваем в блютузе уровень доступа
            Byte? lavel = Global.modbusClient.GetMemMap().GetAccess();
            //  если уровень доступа не запрашивался, запрашиваем
            if ((lavel.HasValue == false) || (lavel <= 0))
                if (autorizationModelView?.startAuthorization() == false)
                {
                    Utility.ModbusLogger.WriteLine("Updater_" +
                        DateTime.Now.ToLongTimeString() + "." +
                        DateTime.Now.Millisecond.ToString("000") + ": не удалось установиить доступ");
                    return;
                }

            string normalized = "";
            string filename = Path.GetFileNameWithoutExtension(file);
            string nameWithExtension = Path.GetFileName(file);
            // A name with no ".enc", or with ".enc" at index 0, stops the update without a
            // message.
            if (nameWithExtension.IndexOf(".enc") <= 0)
                return;
            string version = "0";
            // Everything after the first "_v" is the version text; if "_v" is missing or at the
            // start of the name, the update stops at the check below.
            if (filename.IndexOf("_v") > 0)
                version = filename.Substring(
                    filename.IndexOf("_v") + 2,
                    filename.Length - filename.IndexOf("_v") - 2);
            int versionNum = 0;
            Int32.TryParse(version, out versionNum);
            if (filename.IndexOf("_v") <= 0)
                return;
            string directory = Path.GetDirectoryName(file);
            // Worked example: file "abc0_v512.enc" gives filename "abc0_v512", where "_v" is at
            // index 4. latest is "512", prefix is "abc" (the single character before "_v" is
            // dropped), and postfix is ".enc".
            string latest = filename.Substring(
                filename.IndexOf("_v") + 2,
                filename.Length - filename.IndexOf("_v") - 2);
            // The length is the "_v" index minus one, so the character just before "_v" is left
            // out and replaced by the chosen slot digit when the path is rebuilt.
            string prefix = filename.Substring(0,
                filename.IndexOf("_v") + 2 - 3);
            // Starts after "_v" and the version text in the full name and runs to its end; in the
            // example above that is start 9 and length 4 of the 13-character name.
            string postfix = nameWithExtension.Substring(
                (filename.IndexOf("_v") + 2) + latest.Length,
                nameWithExtension.Length - filename.IndexOf("_v") - 2 - latest.Length);

            Utility.ModbusLogger.WriteLine("Updater_" + DateTime.Now.ToLongTimeString() + "." + DateTime.Now.Millisecond.ToString("000") + ": проверка слота для прошивания");

            var slots = Global.modbusClient.GetMemMap().GetFirmWareSlot();
            // Slot 1 is chosen only when the first two returned values are both zero; any other
            // pair selects slot 0.
            if ((slots[0] == 0) && (slots[1] == 0))
            {
                Utility.ModbusLogger.WriteLine("Updater_" + DateTime.Now.ToLongTimeString() + "." + DateTime.Now.Millisecond.ToString("000") + ": выбран слот 1");
                Byte slot = 1;
                if (latest == "")
                    return;
                // For the example file and slot 1 this gives directory + "\abc1_v512.enc". The
                // file uploaded is therefore the sibling that carries the chosen slot digit, which
                // can differ from the file picked in the dialog.
                normalized = directory + "\\" + prefix + slot + "_v" + latest + postfix;
            }
            else
            {
                Utility.ModbusLogger.WriteLine("Updater_" + DateTime.Now.ToLongTimeString() + "." + DateTime.Now.Millisecond.ToString("000") + ": выбран слот 0");
                Byte slot = 0;
                if (latest == "")
                    return;
                normalized = directory + "\\" + prefix + slot + "_v" + latest + postfix;
            }

            UploadFirmwareToDevice(normalized, pathInDevice);
        }

        private void BtnUpdateFirmWareOk_Click(object sender, RoutedEventArgs e)
        {
            string pathInDevice = "/u/ivisor.enc";
            // As in UpdateFirmware, authorization is requested only for a missing or zero access
            // level, and a null autorizationModelView lets the update continue.
            Utility.ModbusLogger.WriteLine("Updater_" + DateTime.Now.ToLongTimeString() + "." + DateTime.Now.Millisecond.ToString("000") + ": запрос текущего уровня доступа");
            //  запрашиваем в блютузе уровень доступа
            Byte? lavel = Global.modbusClient.GetMemMap().GetAccess();
            //  если уровень доступа не запрашивался, запрашиваем
            if ((lavel.HasValue == false) || (lavel <= 0))
                if (autorizationModelView?.startAuthorization() == false)
                {
                    Utility.ModbusLogger.WriteLine("Updater_" +
                        DateTime.Now.ToLongTimeString() + "." +
                        DateTime.Now.Millisecond.ToString("000") + ": не удалось установиить доступ");
                    return;
                }
            // The device's firmware version string decides which file-name prefix family is
            // acceptable.
            var deviceVersionRaw = Global.modbusClient.GetMemMap().GetVersionPO();
            // When Global holds no prefix, the family check below is skipped; otherwise the
            // comparison ignores letter case.
            var expectedPrefix = Global.GetExpectedFirmwarePrefix(deviceVersionRaw);
            // если МаксВерсия содержит префикс, отличный от того, что хранится на устройстве, то
            // отправляем предупреждение об этом. Если версия таких и прошивается, возможные проблемы не на нашей совести
            if (!string.IsNullOrEmpty(Global.maxVersionPrefixFileName) &&
                !string.Equals(Global.maxVersionPrefixFileName, expectedPrefix, StringComparison.OrdinalIgnoreCase))
            {
                Utility.ModbusLogger.WriteLine("Updater_" +
                    DateTime.Now.ToLongTimeString() + "." +
                    DateTime.Now.Millisecond.ToString("000") +
                    ": прошивка '" + Global.maxVersionPrefixFileName + "_v*' " +
                    "не соответствует версии устройства '" + deviceVersionRaw +
                    "' (ожидался '" + expectedPrefix + "_v*')");
                MessageBox.ShowDialogMessage("Найденная прошивка не подходит для текущей версии устройства (" +
                    deviceVersionRaw + ").\nОжидается семейство '" + expectedPrefix + "_v*'.", "Обновление прошивки");
                return;
            }

            string normalized = "";

            Utility.ModbusLogger.WriteLine("Updater_" + DateTime.Now.ToLongTimeString() + "." + DateTime.Now.Millisecond.ToString("000") + ": проверка слота для прошивания");

            var slots = Global.modbusClient.GetMemMap().GetFirmWareSlot();
            if ((slots[0] == 0) && (slots[1] == 0))
            {
                Utility.ModbusLogger.WriteLine("Updater_" + DateTime.Now.ToLongTimeString() + "." + DateTime.Now.Millisecond.ToString("000") + ": выбран слот 1");
                Byte slot = 1;
                // An empty version in Global stops the update silently. Here the slot digit goes
                // directly after Global.maxVersionPrefixFileName, with no character removed.
                if (Global.maxVersionVerFileName == "") return;
                normalized = Global.maxVersionFilePath + "\\" + Global.maxVersionPrefixFileName + slot + "_v" + Global.maxVersionVerFileName + Global.maxVersionPostfixFileName;
            }
            else
            {
                Utility.ModbusLogger.WriteLine("Updater_" + DateTime.Now.ToLongTimeString() + "." + DateTime.Now.Millisecond.ToString("000") + ": выбран слот 0");
                Byte slot = 0;
                if (Global.maxVersionVerFileName == "") return;
                normalized = Global.maxVersionFilePath + "\\" + Global.maxVersionPrefixFileName + slot + "_v" + Global.maxVersionVerFileName + Global.maxVersionPostfixFileName;
            }

            UploadFirmwareToDevice(normalized, pathInDevice);
        }

        private void UploadFirmwareToDevice(string pathFileName, string pathInDevice)
        {
            // Set before the dialog opens and cleared once it returns, so the flag covers the
            // whole upload.
            Global.IsPauseDeviceThreadUpdate = true;
            // Holds the device file id while the file is open so the catch block can close it;
            // every path that closes the file resets it to null.
            Byte? openFileId = null;
            // Filled from holding register 0x220 only when a block fails three times, and shown in
            // the failure message after the dialog.
            int fault = 0;

            // The lambda returns 0 when the whole file is written, -1 after cancellation and -2 on
            // any failure. The result is read from progressResult only after ShowProgressDialog returns, so the
            // code after it runs once the upload has ended.
            ProgressWindowError progressResult = DownloadingModalDialog.ShowProgressDialog("Обновление прошивки", "Загрузка микропрограммы на устройство...", (updateProgress, isCancellationRequested) =>
            {
                try
                {
                    using (FileStream fs = new FileStream(pathFileName, FileMode.Open, FileAccess.Read))
                    {
                        string normalized = pathInDevice.Replace('/', '\\');
                        string pathInDeviceLui = Path.GetDirectoryName(normalized) + "\\" + Path.GetFileNameWithoutExtension(normalized) + System.IO.Path.GetExtension(normalized);
                        pathInDeviceLui = pathInDeviceLui.Replace('\\', '/');

                        //  Открыть
                        Utility.ModbusLogger.WriteLine("Updater_" + DateTime.Now.ToLongTimeString() + "." + DateTime.Now.Millisecond.ToString("000") + ": открываю файл");
                        MemoryMapDevice.FileInfomations fileInfo = Global.modbusClient.GetMemMap().OpenFileInf(0, pathInDeviceLui);
                        // A null result ends the upload as a failure before anything is written.
                        if (fileInfo == null)
                        {
                            Utility.ModbusLogger.WriteLine("Updater_" + DateTime.Now.ToLongTimeString() + "." + DateTime.Now.Millisecond.ToString("000") + ": не удалось открыть файл");
                            return -2;
                        }
                        openFileId = fileInfo.id;
                        Utility.ModbusLogger.WriteLine("Updater_" + DateTime.Now.ToLongTimeString() + "." + DateTime.Now.Millisecond.ToString("000") + ": файл успешно открыт");

                        //  IN / Чтение файла
                        Byte[] buffer = new Byte[235];
                        // The loop runs until bytesRead reaches the file length, so an empty file
                        // writes nothing and goes straight to the close.
                        long bytes = fs.Length;
                        int bytesRead = 0;
                        fault = 0;
                        while (bytesRead < bytes)
                        {
                            // Cancellation is checked once per block, before that block is read,
                            // and the device file is closed before returning -1.
                            if (isCancellationRequested())
                            {
                                Utility.ModbusLogger.WriteLine("Updater_" + DateTime.Now.ToLongTimeString() + "." + DateTime.Now.Millisecond.ToString("000") + ": отменено. закрываю файл");
                                Global.modbusClient.GetMemMap().CloseFile(fileInfo.id);
                                openFileId = null;
                                return -1;
                            }
                            // Full 235-byte blocks are sent while at least that much remains, then
                            // the remainder: a 500-byte file goes as 235, 235 and 30. The
                            // remainder is never zero here, because the loop has already stopped
                            // once bytesRead equals the length.
                            Byte chunkLength = ((bytes - bytesRead) / 235) > 0 ? (Byte)235 : (Byte)((bytes - bytesRead) % 235);

                            int trys = 3;
                            // The block is read once and the same buffer is resent on each retry,
                            // with bytesRead as the offset in the device file.
                            fs.Read(buffer, 0, chunkLength);

                            // Allows up to three write attempts, and a non-null result from
                            // SetBlockFile counts as success.
                            for (int i = 1; i <= trys; i++)
                            {
                                //  OUT / Запись файла
                                if (Global.modbusClient.GetMemMap().SetBlockFile(fileInfo.id, bytesRead, buffer, chunkLength) != null) break;
                                Utility.ModbusLogger.WriteLine("Updater_" + DateTime.Now.ToLongTimeString() + "." + DateTime.Now.Millisecond.ToString("000") + ": ошибка записи блока " + i.ToString());
                                if (i == trys)
                                {
                                    Utility.ModbusLogger.WriteLine("Updater_" + DateTime.Now.ToLongTimeString() + "." + DateTime.Now.Millisecond.ToString("000") + ": количество попыток превышено");
                                    fault = Global.modbusClient.GetMemMap().GetHoldingReg(0x220);
                                    Global.modbusClient.GetMemMap().CloseFile(fileInfo.id);
                                    openFileId = null;
                                    return -2;
                                }
                            }
                            bytesRead += chunkLength;
                            updateProgress((uint)bytesRead, (uint)bytes);
                        }
                        // Reported again after the loop, so the dialog gets a final bytes-of-bytes
                        // update even for an empty file, where the loop never ran.
                        updateProgress((uint)bytes, (uint)bytes);

                        Utility.ModbusLogger.WriteLine("Updater_" + DateTime.Now.ToLongTimeString() + "." + DateTime.Now.Millisecond.ToString("000") + ": закрываю файл");
                        //  FLUSH / Закрытие файла
                        Global.modbusClient.GetMemMap().CloseFile(fileInfo.id);
                        openFileId = null;
                        return 0;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception, including one from opening the local file, is logged; if a
                    // device file is open, it is closed before returning -2.
                    Utility.ModbusLogger.WriteLine("Updater: ошибка загрузки прошивки: " + ex.Message);
                    if (openFileId.HasValue)
                    {
                        Global.modbusClient.GetMemMap().CloseFile(openFileId.Value);
                        openFileId = null;
                    }
                    return -2;
                }
            });

            Global.IsPauseDeviceThreadUpdate = false;

            // Global.maxVersionVerFileName is read here even when the upload came from a file
            // picked through UpdateFirmware.
            if (progressResult.Error == ProgressWindowErrorCode.Success)
            {
                //  Если нужно переключить на блютуз через прошивку
                short maxVersionFileShort;
                // The name is cleared only when the uploaded version parses as a short of at least
                // 499 and the current Bluetooth name contains "zalsaria" in any letter case.
                if (short.TryParse(Global.maxVersionVerFileName, out maxVersionFileShort) &&
                    maxVersionFileShort >= 499 &&
                    Global.modbusClient.GetMemMap().GetBluetothName().ToLower().Contains("zalsaria"))
                    Global.modbusClient.GetMemMap().SetBluetothName("");

                MessageBox.ShowDialogMessage("Загрузка микропрограммы завершена. Для завершения обновления перезапустите устройство", "Предупреждение");
                return;
            }
            // Only Success and Failure produce a message; other result codes end here without one.
            if (progressResult.Error == ProgressWindowErrorCode.Failure)
            {
                // Text carried by the dialog result takes priority over the fault code, and fault
                // stays 0 unless the retry limit was reached.
                if (!string.IsNullOrEmpty(progressResult.ErrorStr))
                {
                    MessageBox.ShowDialogMessage(progressResult.ErrorStr, "Ошибка");
                    return;
                }
                MessageBox.ShowDialogMessage("Запись файлов прервана. Код  " + fault.ToString(), "Информация");
            }
        }

        private void BtnUpdateFirmWareCancel_Click(object sender, RoutedEventArgs e)
        {
            // Hidden, unlike Collapsed, keeps the space the panel takes in the layout.
            UpdateFirmWarePnl.Visibility = Visibility.Hidden;
        }
    }
}
