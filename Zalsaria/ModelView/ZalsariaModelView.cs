/*
 * Main view-model for a connected device. A background loop polls the device over Modbus and
 * mirrors its clock, access level, work hours and firmware revision into bindable properties, and
 * the event journal is kept in ElRecords. It also saves and loads settings files and exports the
 * journal to PDF. UpdateCurrentModelZalsaria calls UpdateSettings over and over, and a false
 * result marks a failed or paused pass. Much of the state lives in the static Global class: the
 * device clock, the pause and stop flags, the offline flag and the Modbus client. That state is
 * shared with other code rather than owned by this instance.
 */
using Zalsaria;
using Zalsaria.Command;
using Zalsaria.Dialogs;
using Zalsaria.Model;
using Modbus.MemoryMap.MemoryMapDevice;
using Modbus.ModbusClient;
using Transport;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Authentication.ExtendedProtection;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Serialization;
using Microsoft.Win32;
using ICommand = System.Windows.Input.ICommand;
using Application = System.Windows.Application;
using Binding = System.Windows.Data.Binding;
using System.Security.Cryptography;
using System.Timers;
using System.Windows.Documents;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Drawing;
using System.Printing;
using static System.Net.Mime.MediaTypeNames;
using System.Windows.Media.Animation;
using System.Diagnostics.Eventing.Reader;
using System.Reflection;

namespace Zalsaria.ModelView
{
    public class ZalsariaModelView : BaseModelView, IAutorizationModelView
    {
        #region Свойства

        /// <summary>
        /// Null until the device answers a work-hours read. The string form shows "-" while it is
        /// null.
        /// </summary>
        private uint? _deviceWorkHours;

        /// <summary>
        /// The getter formats the shared device clock from Global. The setter hands the raw string
        /// to Global.TimeDevice and leaves parsing to Global.
        /// </summary>
        public string TimeDeviceMain
        {
            get
            {
                return Global.GetTimeDevice().ToString("HH:mm:ss  |  dd.MM.yyyy");
            }
            set
            {
                Global.TimeDevice = value;
            }
        }
        public string TimeDeviceClock
        {
            get
            {
                return Global.GetTimeDevice().ToString("HH:mm:ss");
            }
        }
        public string DateDeviceMain
        {
            get
            {
                return Global.GetTimeDevice().ToString("dd.MM.yyyy");
            }
        }

        public uint? DeviceWorkHours
        {
            get => _deviceWorkHours;
            set
            {
                // DeviceWorkHoursString is derived from this value, so it is announced as well, or
                // its binding would keep the old text.
                SetProperty(ref _deviceWorkHours, value);
                NotifyPropertyChanged(nameof(DeviceWorkHoursString));
            }
        }

        public string DeviceWorkHoursString
        {
            get
            {
                if (_deviceWorkHours.HasValue)
                {

                    // Example: 21 gives "21 час", 3 gives "3 часа", 12 gives "12 часов". The word
                    // is picked by DeclensionGenerator.
                    return _deviceWorkHours.ToString() + " " + DeclensionGenerator.Generate((int)_deviceWorkHours.Value, "час", "часа", "часов");
                }
                return "-";
            }
        }


        /// <summary>
        /// Forwards to the shared Global flag. Pausing here also pauses every other reader of that
        /// flag, and UpdateSettings returns early while it is set.
        /// </summary>
        public bool IsPauseDeviceThreadUpdate { get => Global.IsPauseDeviceThreadUpdate; set { Global.IsPauseDeviceThreadUpdate = value; } }
        /// <summary>
        /// Set by InitValueUst and InitValueUstOffline. GetMessageLogs and the PDF export do
        /// nothing device-related while it is true.
        /// </summary>
        private bool isOffline = false;
        public int ActiveModel = 0;

        /// <summary>
        /// Raw flag for "a newer firmware file exists". Setting it also announces UpdateVersionPO
        /// and "TestBoolVar", so bindings on either name refresh.
        /// </summary>
        public bool mUpdateVersionPO
        {
            get => mupdateVersionPo_;
            set
            {
                SetProperty(ref mupdateVersionPo_, value);
                NotifyPropertyChanged(nameof(UpdateVersionPO));
                NotifyPropertyChanged("TestBoolVar");
            }
        }
        private bool mupdateVersionPo_ = false;
        public bool UpdateVersionPO
        {
            get
            {
                return mUpdateVersionPO;
            }
            // Goes through mUpdateVersionPO, which already notifies, and then raises
            // UpdateVersionPO again through both notification methods.
            set
            {
                mUpdateVersionPO = value;
                NotifyPropertyChanged(nameof(UpdateVersionPO));
                NotifyPropertyChangedNew(nameof(UpdateVersionPO));
            }
        }
        public delegate SostMessage dEventMessage();
        public dEventMessage eventsSoptMb;

        public delegate bool dEvent();
        public dEvent EventAuthorization;
        private Task UpdateDataThread_;
        private CancellationTokenSource UpdateDataTask_CancelSource;

        public ICommand ShowJournalMessageCommand { get; set; }
        private void ShowJournalMessageCommandExecuted(object param)
        {
            // The dialog is shown modeless, centred on the main window. It is created once with
            // the view-model and bound to it in the constructor.
            JournalMessageModalDialog.Owner = Application.Current.MainWindow;
            JournalMessageModalDialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            JournalMessageModalDialog.Show();
        }

        public JournalMessageModalDialog JournalMessageModalDialog { get; set; } = new JournalMessageModalDialog();

        /// <summary>
        /// Starts true. While it is true, a polling pass that gets past the reads pauses the shared
        /// device updates and returns false.
        /// </summary>
        public bool IsPauseThreadUpdate1 = true;
        /// <summary>
        /// Clamped to at most 3 inside UpdateSettings before it is compared with the retry counter.
        /// </summary>
        public int countTryUpdate = 3;
        /// <summary>
        /// Last parsed firmware revision. It stays 0 when the revision text does not parse, which
        /// keeps the journal features off.
        /// </summary>
        private int versionPORev = 0;
        private bool isJournalMessageDownloaded;

        private bool isNotLockTabItem_ = true;
        private bool isErrMessage_ = false;
        private bool isWriteUst_;
        private bool isWriteSystemUst_;
        private bool isViewRs485_;
        private bool isViewOscill_;
        private bool isWriteCalibr_;

        private bool isServiceMode_;
        private bool isViewDiDo_ = false;

        private Visual shadowVisual_;

        private DeviceDataModel selectedDevicesData_;
        private ObservableCollection<ElRecord> elRecords_ = new ObservableCollection<ElRecord>();

        /// <summary>
        /// Child view-models created with this one and exposed through the Agave* properties.
        /// </summary>
        ZalsariaMainModelView _agaveMainModelView = new ZalsariaMainModelView();
        ZalsariaSignalizationModelView _agaveSignalizationModelView = new ZalsariaSignalizationModelView();

        #endregion
        public ZalsariaModelView()
        {
            // Starts with an empty DeviceDataModel so bindings have an object before SetDeviceData
            // supplies the real one.
            selectedDevicesData_ = new DeviceDataModel();

            //При изменении даты и времени вызывается функция обновления
            NotifierStatic.PropertyChanged += (s, e) =>
            {
                // Every static property change is re-raised as an instance change with the same
                // name, so views bound here see Global updates.
                NotifyPropertyChanged(e.PropertyName);
                if (e.PropertyName == "TimeDeviceMain")
                    NotifyPropertyChanged("TimeDeviceClock");
            };

            // The one-second clock timer lives in Global and is created only by the first
            // instance. Later instances reuse it and add no second Tick handler.
            if (Global.timer == null)
            {
                #region Timer
                Global.timer = new System.Windows.Threading.DispatcherTimer();
                Global.timer.Interval = TimeSpan.FromSeconds(1);
                Global.timer.Start();

                //При срабатывании таймера добавляется одна секунда к дате и происходит ее обновление, если была введена корректная дата
                Global.timer.Tick += (s, a) =>
                {
                    // Years below 2000 mean the clock was never set from the device, so it is left
                    // alone instead of counting up from an invalid date. Between device reads this
                    // keeps the displayed time moving once per second.
                    DateTime dt = Global.GetTimeDevice();
                    if (dt.Year >= 2000)
                        Global.SetTimeDevice(dt.AddSeconds(1));
                };
                #endregion
            }

            // The journal dialog binds to this view-model, ElRecords included.
            JournalMessageModalDialog.DataContext = this;

            ExportToPDFCommand = new LambdaCommand(ExportToPdfCommandExecuted);
            ShowJournalMessageCommand = new LambdaCommand(ShowJournalMessageCommandExecuted);
        }

        ~ZalsariaModelView()
        {
            // The finalizer sets the shared stop flag, which is seen by any code polling
            // Global.IsStopThreadUpdate, not only this instance.
            CloseThreadUpdate();
        }

        /// <summary>
        /// Функция останавливает поток обновления данных
        /// </summary>
        public void CloseThreadUpdate()
        {
            // Only raises a shared flag. Code that checks it ends its own pass; nothing here waits
            // for a thread to finish.
            Global.IsStopThreadUpdate = true;
        }
        /// <summary>
        /// Функция обнуления данных 
        /// </summary>

        public void ResetAllModelView()
        {
        }

        /// <summary>
        /// The journal-message view is enabled only for firmware revisions of 488 and above, the
        /// only ones whose journal is loaded; revision 0 from a failed parse counts as below.
        /// </summary>
        public bool IsJournalMessageEnabled => versionPORev >= 488;

        //не трожь, все работает
        protected override bool UpdateSettings(CancellationToken cancellationToken)
        {
            // A true result lets the polling loop sleep and go again. A false result hands the
            // decision to CheckConnectAndMessage in UpdateCurrentModelZalsaria.
            byte[] dataByte = null;
            int trysCntRealPO = 0;
            int trysCntTimeSost = 0;

            System.DateTime deviceTime;
            // A paused or offline session counts as a successful pass, so the loop keeps idling
            // without touching the port.
            if (Global.IsPauseDeviceThreadUpdate
                )
                return true;

            if (Global.isOfflineMode)
                return true;

            // проверка доступности связи с устройством (устройство подано на питание и кабеля не сломаны)
            if (!Global.modbusClient.GetMemMap(DeviceId.BROADCAST).modbusTransport.SerialIsOpen())
                return false;
            else
            {
                // Work hours double as a liveness probe: if the read returns no value, the pass
                // fails before any other register is read.
                DeviceWorkHours = Global.modbusClient.GetMemMap(DeviceId.BROADCAST).GetDeviceWorkHours();
                if (!DeviceWorkHours.HasValue)
                    return false;
            }

            // A pending stop request ends the pass as a failure. The flag stays set.
            if (Global.IsStopThreadUpdate)
            {
                Global.IsStopThreadUpdate = true;
                return false;
            }

            try
            {
                bool isShow = true;

                if (trysCntTimeSost == 2)
                {
                    if (IsPauseThreadUpdate1 == false)
                    {
                        trysCntTimeSost = 0;
                        IsPauseDeviceThreadUpdate = false;
                    }
                }
                // Чтение самых быстроменяющихся данных из устройства (мгновенные измерения, аппаратная дата-время и флаги состояния))
                // Таким образом, набор параметров 1 - это состояние и измерения формируемые устройством в реальном времени; набор параметров 2 - это настройки
                var Access = Global.modbusClient.GetMemMap(DeviceId.BROADCAST).GetAccess();
                // Short gap after the access read before the next Modbus requests.
                System.Threading.Thread.Sleep(10);
                //Если пришел ответ, 
                if (Access.HasValue)
                {
                    // Access level 0 withdraws the right to write settings, and levels 0 and 1
                    // withdraw calibration writes. The matching flags are cleared before the level
                    // is applied globally.
                    if ((int)Access == 0 && IsWriteUst)
                    {
                        IsWriteUst = false;
                    }
                    if ((int)Access <= 1 && IsWriteCalibr)
                    {
                        IsWriteCalibr = false;
                    }
                    Global.ApplyAccessLevel((byte)Access);

                }
                else
                {

                    // No access reply means no answer from the device, so the rest of the reads
                    // are skipped.
                    return false;
                }


                var productionDateDevice = Global.modbusClient.GetMemMap(DeviceId.BROADCAST).GetDateTimeProductionDevice();
                var productionDatePo = Global.modbusClient.GetMemMap(DeviceId.BROADCAST).GetDateTimeProductionPO();

                var versionPO = Global.modbusClient.GetMemMap(DeviceId.BROADCAST).GetVersionPO();
                // The version is stored in Global before the firmware scan, which uses it to work
                // out the expected file prefix.
                Global.RememberDeviceVersion(versionPO);
                var versionPORevTemp = Global.modbusClient.GetMemMap(DeviceId.BROADCAST).GetVersionPORev();

                var serialNum = Global.DeviceData?.SerialNum.ToString();

                var DeviceWorkHours = Global.modbusClient.GetMemMap(DeviceId.BROADCAST).GetDeviceWorkHours();
                // Looks for a "firmware" folder next to the running assembly. If it is missing,
                // the update flag keeps its previous value.
                var firmwareDir = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), @"firmware");
                var maxVersionFW = "0";

                // The chosen-file parts are cleared on every pass, so a file that was removed from
                // the folder is no longer offered.
                Global.maxVersionPostfixFileName = "";
                Global.maxVersionPrefixFileName = "";
                Global.maxVersionFilePath = "";
                Global.maxVersionVerFileName = "";
                string msgVersion;
                int intVersionFW = 0;
                int intVersionPO = 0;
                string expectedPrefix = Global.GetExpectedFirmwarePrefix(versionPO);
                if (System.IO.Directory.Exists(firmwareDir))
                {
                    foreach (var filesPath in System.IO.Directory.GetFiles(firmwareDir))
                    {
                        var subFilePath = System.IO.Path.GetFileNameWithoutExtension(filesPath);
                        var subFileWithExtPath = System.IO.Path.GetFileName(filesPath);
                        // Only names containing ".enc" after the first character are candidates.
                        if (subFileWithExtPath.IndexOf(".enc") > 0)
                        {
                            var indexVersion = subFilePath.IndexOf("_v");
                            // A candidate needs "_v" after a digit, and the text before that digit
                            // must match the expected prefix, ignoring case. Example: "X1_v12.enc"
                            // has "_v" at index 2, the digit '1' at index 1, prefix "X" and
                            // version "12".
                            if (indexVersion > 0 &&
                                char.IsDigit(subFilePath[indexVersion - 1]) &&
                                String.Equals(subFilePath.Substring(0, indexVersion - 1), expectedPrefix, StringComparison.OrdinalIgnoreCase))
                            {
                                msgVersion = subFilePath.Substring(indexVersion + 2, subFilePath.Length - indexVersion - 2);
                                // Version text that does not parse gives 0, so such a file never
                                // beats the current best. The best starts at "0", so only versions
                                // above 0 are taken.
                                int.TryParse(msgVersion, out intVersionPO);
                                int.TryParse(maxVersionFW, out intVersionFW);
                                if (intVersionPO > intVersionFW)
                                {
                                    maxVersionFW = msgVersion;
                                    Global.maxVersionFilePath = System.IO.Path.GetDirectoryName(filesPath);
                                    Global.maxVersionVerFileName = subFilePath.Substring(indexVersion + 2, subFilePath.Length - indexVersion - 2);
                                    Global.maxVersionPrefixFileName = subFilePath.Substring(0, indexVersion - 1);
                                    // The postfix is whatever follows the version in the full
                                    // name. For "X1_v12.enc" that is the substring from index 6,
                                    // i.e. ".enc".
                                    Global.maxVersionPostfixFileName = subFileWithExtPath.Substring(indexVersion + 2 + Global.maxVersionVerFileName.Length, subFileWithExtPath.Length - indexVersion - 2 - Global.maxVersionVerFileName.Length);
                                    mUpdateVersionPO = false;
                                }
                            }
                        }
                    }
                    if (Global.maxVersionVerFileName != "")
                    {
                        int.TryParse(maxVersionFW, out intVersionFW);
                        int.TryParse(versionPORevTemp, out intVersionPO);
                        // An update is offered only when the best file version is above the
                        // device's revision and that revision parsed to a positive number.
                        // Example: file 500 and device 488 sets the flag; device text that fails
                        // to parse gives 0 and clears it.
                        if (intVersionFW > intVersionPO & intVersionPO > 0)
                        {
                            mUpdateVersionPO = true;
                        }
                        else
                        {
                            mUpdateVersionPO = false;
                        }
                    }
                }

                // The revision is parsed again outside the folder check so that
                // IsJournalMessageEnabled stays current even when no firmware folder exists.
                int.TryParse(versionPORevTemp, out int revision);
                versionPORev = revision;
                Global.NoteFirmwareRevision(versionPO);
                NotifyPropertyChanged(nameof(IsJournalMessageEnabled));


                // Incremental journal refresh. It runs only once a full journal has been loaded
                // into ElRecords (see GetMessageLogs), whose first entry is the newest known
                // record.
                if (revision >= 488 && ElRecords != null && ElRecords.Count > 0)
                {
                    uint lastTimeFile = Global.modbusClient.GetMemMap(DeviceId.BROADCAST).GetLastTimeFileJournal();
                    // UInt32.MaxValue is treated as "no file time" and skips the refresh. Equal
                    // times mean nothing new was written.
                    if (lastTimeFile != UInt32.MaxValue)
                    {
                        if (ElRecords[0].DateTimeSec != lastTimeFile)
                        {
                            var newestRecord = ElRecords[0];
                            var fetchedRecord = new ElRecord();
                            var records = new ObservableCollection<ElRecord>();
                            int i = 1;
                            // Records are read from index 1 upward until the one right after the
                            // newest known record number is reached. The loop also stops on a
                            // failed read, a reply that is not 32 bytes long or the newest known
                            // record itself.
                            do
                            {
                                // The read fills dataByte for record index i. A failed read leaves
                                // the loop, keeping what has been fetched so far.
                                if (Global.modbusClient.GetMemMap(DeviceId.BROADCAST).GetNewElRecords(out dataByte, i))
                                {
                                    if (dataByte.Length == 32)
                                    {
                                        // Each pass fills a new fetchedRecord; records keeps them oldest
                                        // first, so the inserts below leave the newest on top.
                                        fetchedRecord = new ElRecord();
                                        fetchedRecord.FromByteArray(dataByte, 0);
                                        if (newestRecord.RecordNum != fetchedRecord.RecordNum)
                                        {
                                            records.Insert(0, fetchedRecord);
                                            i++;
                                        }
                                        else
                                            break;
                                    }
                                    else
                                        break;
                                }
                                else
                                    break;
                            } while (newestRecord.RecordNum != (fetchedRecord.RecordNum - 1));

                            // ElRecords is bound to the UI, so each insert runs synchronously on
                            // the dispatcher thread rather than on this polling thread.
                            foreach (var el in records)
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    ElRecords.Insert(0, el);
                                });
                        }
                    }
                }


                {
                    // Global.TimeZoneOffset is updated in place by the read. A device time before
                    // 2000 is ignored so the running clock keeps its value.
                    deviceTime = Global.modbusClient.GetMemMap(DeviceId.BROADCAST).GetDateTime(ref Global.TimeZoneOffset);
                    if (deviceTime.Year >= 2000)
                        Global.SetTimeDevice(deviceTime);
                }
                if (!isShow)
                {
                    trysCntTimeSost++;
                    if (trysCntTimeSost == 5)
                    {
                        Global.IsStopThreadUpdate = true;
                    }
                    return false;
                }

                // The time-and-state counter is reset after a good pass. The port is reset below
                // only when this counter has reached countTryUpdate.
                trysCntTimeSost = 0;
                if (countTryUpdate > 3)
                    countTryUpdate = 3;

                if (trysCntTimeSost >= countTryUpdate)
                {
                    // Переоткрытие порта
                    Global.modbusClient.GetMemMap(DeviceId.BROADCAST).modbusTransport.ResetSerial();
                    if (!Global.modbusClient.GetMemMap(DeviceId.BROADCAST).modbusTransport.SerialIsOpen())
                    {
                        ITransport Transport = ModbusClient.GetTrasport(DeviceData.PortName, DeviceData.Baudrate,DeviceData.StopBit, DeviceData.Parity, DeviceData.Mac);
                        if (Global.modbusClient.CheckDevice(DeviceData.AddrMb, ref Transport))
                            Global.modbusClient.SetHandlePort(DeviceData.AddrMb, ref Transport);
                        else
                            return false;
                    }
                    trysCntTimeSost = 0;
                }

                // With the pause flag set, later passes return true at the pause check until
                // something clears Global.IsPauseDeviceThreadUpdate. That clearing happens in
                // InitValueUst, for example.
                if (IsPauseThreadUpdate1)
                {
                    trysCntTimeSost = 2;
                    IsPauseDeviceThreadUpdate = true;
                    return false;
                }

                // Together with the 8-second sleep in UpdateCurrentModelZalsaria, one full pass
                // lasts at least 18 seconds plus the Modbus traffic.
                System.Threading.Thread.Sleep(10000);
            }

            catch
            {
                // Any exception in the pass raises the shared stop flag and reports failure.
                Global.IsStopThreadUpdate = true;
                return false;
            }
            return true;
        }
        public bool IsJournalMessageDownloaded { get => isJournalMessageDownloaded; set { isJournalMessageDownloaded = value; NotifyPropertyChanged(nameof(IsJournalMessageDownloaded)); } }

        public override void UpdateCurrentModelZalsaria(CancellationToken cancellationToken)
        {
            // Runs on the caller's thread until cancellation. Offline mode, or a failed pass that
            // CheckConnectAndMessage does not approve, ends the loop at once.
            while (cancellationToken.IsCancellationRequested == false)
            {
                if (Global.isOfflineMode)
                    return;
                if (!UpdateSettings(cancellationToken) && !CheckConnectAndMessage())
                    return;

                System.Threading.Thread.Sleep(8000);
            }
        }

        /// <summary>
        /// Метод для старта окна авторизации
        /// </summary>
        public bool startAuthorization()
        {
            // Returns false when no authorization handler is attached, as well as when the handler
            // itself returns false.
            return EventAuthorization?.Invoke() ?? false;
        }
        private void Mes()
        {

        }

        #region ПРОВЕРКА ЗАКРЫВАЕТСЯ ЛИ ТАСК ИЛИ НЕТ
        public void NotifierRes()
        {
            // Raises "DurationOscill" through the second notification path. No such property is
            // declared in this class.
            NotifyPropertyChangedNew("DurationOscill");
        }


        #endregion
        #region INOTW
        public int UD
        {
            // Backed by Global.UD, so the value is shared and only changes made through this
            // setter are announced.
            get => Global.UD;
            set
            {
                Global.UD = value;
                NotifyPropertyChangedNew(nameof(UD));
            }
        }
        public bool IsErrMessage
        {
            get => isErrMessage_;
            set
            {
                isErrMessage_ = value;
                NotifyPropertyChangedNew(nameof(IsErrMessage));
            }
        }
        public bool IsNotLockTabItem
        {
            get => isNotLockTabItem_;
            set
            {
                isNotLockTabItem_ = value;
                NotifyPropertyChangedNew(nameof(IsNotLockTabItem));
            }
        }
        public bool IsWriteUst
        {
            get => isWriteUst_;
            set
            {
                isWriteUst_ = value;
                NotifyPropertyChangedNew(nameof(IsWriteUst));
            }
        }
        public bool IsWriteSystemUst
        {
            get => isWriteSystemUst_;
            set
            {
                isWriteSystemUst_ = value;
                NotifyPropertyChangedNew(nameof(IsWriteSystemUst));
            }
        }
        public bool IsViewRs485
        {
            get => isViewRs485_;
            set
            {
                isViewRs485_ = value;
                NotifyPropertyChangedNew(nameof(IsViewRs485));
            }
        }
        public bool IsViewOscill
        {
            get => isViewOscill_;
            set
            {
                isViewOscill_ = value;
                NotifyPropertyChangedNew(nameof(IsViewOscill));
            }
        }
        public bool IsWriteCalibr
        {
            get => isWriteCalibr_;
            set
            {
                isWriteCalibr_ = value;
                NotifyPropertyChangedNew(nameof(IsWriteCalibr));
            }
        }
        public bool IsServiceMode
        {
            get => isServiceMode_;
            set
            {
                isServiceMode_ = value;
                NotifyPropertyChangedNew(nameof(IsServiceMode));
            }
        }

        public bool IsOfflineMode
        {
            // Read-only view of the shared offline flag. It raises no change notification of its
            // own; the constructor's forwarding of Global's static notifications is what updates
            // bindings.
            get => Global.isOfflineMode;
        }

        public bool IsViewDiDo
        {
            get => isViewDiDo_;
            set
            {
                isViewDiDo_ = value;
                NotifyPropertyChangedNew(nameof(IsViewDiDo));
            }
        }
        public Visual ShadowVisual
        {
            get => shadowVisual_;
            set
            {
                shadowVisual_ = value;
                NotifyPropertyChanged(nameof(ShadowVisual));
            }
        }
        #endregion

        public DeviceDataModel DeviceData
        {
            get => selectedDevicesData_;
            set
            {
                selectedDevicesData_ = value;
                NotifyPropertyChanged(nameof(DeviceData));
            }
        }

        public ObservableCollection<ElRecord> ElRecords
        {
            get => elRecords_;
            set
            {
                elRecords_ = value;
                NotifyPropertyChanged(nameof(ElRecords));
            }
        }

        public void SetDeviceData(DeviceDataModel deviceDataModel)
        {
            // Replaces the model and raises DeviceData. UpdateSettings reads port, baud rate, stop
            // bit, parity, mac and Modbus address from it when it rebuilds the transport.
            DeviceData = deviceDataModel;
        }

        public ZalsariaMainModelView AgaveMainModelView
        {
            get => _agaveMainModelView;
            set => SetProperty(ref _agaveMainModelView, value);
        }

        public ZalsariaSignalizationModelView AgaveSignalizationModelView
        {
            get => _agaveSignalizationModelView;
            set => SetProperty(ref _agaveSignalizationModelView, value);
        }



        /// <summary>
        /// Метод для заполнения вкладки УСТАНОВКИ пришедшими значениями данных
        /// </summary>
        /// <returns></returns>
        public bool InitValueUstOffline()
        {
            // Offline counterpart of InitValueUst. It reads nothing from the device and only turns
            // on the oscillogram, RS-485 and DI/DO views.
            isOffline = true;
            IsViewOscill = true;
            IsViewRs485 = true;
            IsViewDiDo = true;

            return true;
        }
        public bool InitValueUst()
        {
            isOffline = false;
            // Polling is paused for the duration of the full settings read so the background loop
            // does not use the port at the same time.
            IsPauseDeviceThreadUpdate = true;

            if (Global.modbusClient.GetMemMap(DeviceId.BROADCAST).GetSettings(true) == null)
            {
                // On a failed read, polling stays paused and the caller gets false.
                IsPauseDeviceThreadUpdate = true;
                return false;
            }

            IsPauseDeviceThreadUpdate = false;

            return true;
        }

        /// <summary>
        /// Метод для Сохрания установок
        /// </summary>
        /// <param name="initialDirectory"></param>
        /// <returns></returns>
        public bool SaveSettingsToPK(string initialDirectory = null)
        {
            // Values come from the device when online, or from the cached Global.allUstValue
            // offline. Their metadata (address, divider, limits, step) comes from IvaUst in both
            // cases.
            uint[] allUstValue;
            //получаем установки 
            if (!Global.isOfflineMode)
                allUstValue = Global.modbusClient.GetMemMap(DeviceId.BROADCAST).GetSettings(false);
            else
                allUstValue = Global.allUstValue;

            Modbus.MemoryMap.MemoryMapDevice.Settings[] settings = Global.modbusClient.GetMemMap(DeviceId.BROADCAST).IvaUst.GetSettings();
            string pathToWrite = "Settings";
            //если установки не нулл то начинаем диалоговое окно для записи файла установок
            if (allUstValue == null)
            {
                // Without values nothing is written and the result is false. A cancelled dialog,
                // by contrast, returns true.
                return false;
            }
            #region Диалоговое окно сохранения
            System.Windows.Forms.SaveFileDialog saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
            saveFileDialog1.InitialDirectory = initialDirectory == null ? @"c:\" : initialDirectory;
            saveFileDialog1.Filter = "All files (*.*)|*.*|Iris Settings (*.iris)|*.iris";
            saveFileDialog1.FilterIndex = 2;
            saveFileDialog1.RestoreDirectory = true;

            if (saveFileDialog1.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                pathToWrite = saveFileDialog1.FileName;
            }
            else
            {
                return true;
            }
            #endregion
            #region Процесс записи установок в файл
            // Запись установок в xml
            var xmlDoc = new System.Xml.XmlDocument();
            var rootNode = xmlDoc.CreateElement("SettingsIris");
            xmlDoc.AppendChild(rootNode);
            // FileMode.Create overwrites any existing file at the chosen path.
            using (var fs = new System.IO.FileStream(pathToWrite, System.IO.FileMode.Create))
            {
                // One Setting element per metadata entry, in order. allUstValue must have at least
                // as many entries as settings, otherwise indexing it throws.
                for (int i = 0; i < settings.Count(); i++)
                {
                    var el = xmlDoc.CreateElement("Setting");
                    if (settings[i] != null)
                    {
                        var addr = settings[i].AddrMb;
                    }
                    if (settings[i] != null)
                    {
                        el.SetAttribute("Addr", settings[i].AddrMb.ToString());
                        el.SetAttribute("Divider", settings[i].Divider.ToString());
                        el.SetAttribute("Min", settings[i].Min.ToString());
                        el.SetAttribute("Max", settings[i].Max.ToString());
                        el.SetAttribute("Step", settings[i].Step.ToString());
                    }
                    else
                    {
                        // A missing metadata entry is written with all-zero attributes, so
                        // positions in the file still match positions in allUstValue.
                        el.SetAttribute("Addr", "0");
                        el.SetAttribute("Divider", "0");
                        el.SetAttribute("Min", "0");
                        el.SetAttribute("Max", "0");
                        el.SetAttribute("Step", "0");
                    }
                    el.SetAttribute("Value", allUstValue[i].ToString());


                    rootNode.AppendChild(el);
                }
                xmlDoc.Save(fs);
            }
            #endregion

            return true;
        }

        /// <summary>
        /// Загрузка установок
        /// </summary>
        /// <param name="initialDirectory"></param>
        /// <returns></returns>
        public uint[] LoadSettings(string initialDirectory = null)
        {
            // Reads back only the Value attributes of Setting elements, in document order.
            // Addresses and limits in the file are ignored, so the result follows the position
            // order SaveSettingsToPK wrote.
            string pathToSettings = "Settings";
            XmlSerializer xmlSerializer = new XmlSerializer(typeof(uint[]));
            #region Диалоговое окно загрузки
            System.Windows.Forms.OpenFileDialog openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            openFileDialog1.InitialDirectory = initialDirectory == null ? @"c:\" : initialDirectory;
            openFileDialog1.Filter = "All files (*.*)|*.*|Iris Settings (*.iris)|*.iris";
            openFileDialog1.FilterIndex = 2;
            openFileDialog1.RestoreDirectory = true;
            if (openFileDialog1.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                pathToSettings = openFileDialog1.FileName;
            }
            else
            {
                // A cancelled dialog and a missing file both return null, so the caller cannot
                // tell them apart.
                return null;
            }

            #region РАБОЧИЙ КОД
            var xmlDoc = new System.Xml.XmlDocument();

            if (System.IO.File.Exists(pathToSettings))
            {

                xmlDoc.Load(pathToSettings);
                var root = xmlDoc.GetElementsByTagName("SettingsIris");
                var settingElements = xmlDoc.GetElementsByTagName("Setting");
                uint[] readIris = new uint[settingElements.Count];
                for (int i = 0; i < settingElements.Count; i++)
                {
                    var node = settingElements.Item(i);
                    // UInt32.Parse throws when a Setting lacks Value or holds a non-numeric or
                    // negative number. Nothing here catches it.
                    readIris[i] = UInt32.Parse(node.Attributes.GetNamedItem("Value").Value);
                }
                return readIris;
            }
            #endregion
            #endregion

            return null;
        }

        /// <summary>
        /// Метод для получения логов
        /// </summary>
        public void GetMessageLogs()
        {
            // The journal is cleared first. Offline, or on firmware revisions below 488, it stays
            // empty.
            byte[] logBytes = null;
            ElRecords.Clear();
            if (!isOffline)
            {
                int.TryParse(Global.modbusClient.GetMemMap(DeviceId.BROADCAST).GetVersionPORev(), out int versionPORev);

                if (versionPORev >= 488)
                {
                    Global.modbusClient.GetMemMap(DeviceId.BROADCAST).GetFileJournalMessage(out logBytes);
                    if (logBytes != null && logBytes.Length > 0)
                    {
                        // The first 8 bytes are skipped and each 32 bytes after that are one
                        // record. Example: a 72-byte buffer yields records at offsets 8 and 40,
                        // with the last one ending up at index 0.
                        int i = 8;
                        while (i < logBytes.Length)
                        {
                            var el = new ElRecord();
                            el.FromByteArray(logBytes, i);
                            i += 32;
                            // Inserting at the front puts the newest record first. The incremental
                            // refresh in UpdateSettings depends on that, because it compares
                            // against ElRecords[0].
                            ElRecords.Insert(0, el);
                        }
                    }
                }
            }

        }

        #region PDF
        public ICommand ExportToPDFCommand { get; set; }

        public void ExportToPdfCommandExecuted(object param)
        {
            // Export is skipped in offline mode.
            if (isOffline)
                return;
            try
            {
                ///настраиваем диалоговое окно
                System.Windows.Forms.SaveFileDialog saveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
                saveFileDialog1.Filter = "All files (*.*)|*.*|EventsLog (*.pdf)|*.pdf";
                saveFileDialog1.FilterIndex = 2;
                saveFileDialog1.RestoreDirectory = true;
                // The same timestamp is used in the default file name and the title date. The
                // title's time part reads the clock a second time.
                var date = DateTime.Now;
                //назначаем имя файла по умолчанию
                saveFileDialog1.FileName = @"Журнал_событий_Кактус__" + date.ToString("yyyyMMdd_HHmmss");
                if (saveFileDialog1.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                    return;

                //создаем документ
                System.Windows.Documents.FlowDocument document = new System.Windows.Documents.FlowDocument();
                document.FontFamily = new System.Windows.Media.FontFamily("pack://application:,,,/Resources/Fonts/OpenSans-Regular.ttf#Open Sans");
                document.PagePadding = new Thickness(50);
                document.ColumnGap = 0;
                document.ColumnWidth = 956;
                document.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run("Журнал событий\nКАКТУС № \n" + date.ToString("yyyy.MM.dd") + " " + DateTime.Now.ToString("HH:mm.ss")))
                {
                    TextAlignment = TextAlignment.Center,
                    LineStackingStrategy = LineStackingStrategy.BlockLineHeight
                });
                // Records are written in ElRecords order, newest first, one paragraph per record's
                // Event text.
                foreach (var el in ElRecords)
                {
                    document.Blocks.Add(new System.Windows.Documents.Paragraph(new System.Windows.Documents.Run(el.Event)));
                }
                // Any exception during layout or saving is swallowed, so a failed export ends
                // silently.
                ReportHelper.SaveFlowDocumentAsPdf(document, saveFileDialog1.FileName);
            }
            catch (Exception)
            {
            }
        }
        #endregion

        public class DeclensionGenerator
        {
            public static string Generate(int number, string nominativ, string genetiv, string plural)
            {
                var titles = new[] { nominativ, genetiv, plural };
                var cases = new[] { 2, 0, 1, 1, 1, 2 };
                // Picks the word form from the last two digits. Endings 5 to 19 always take
                // plural. Otherwise the last digit decides: 1 gives nominative, 2 to 4 give
                // genitive, 0 and 5 to 9 give plural. Example: 21 → index 1 → nominative; 25 →
                // index 5 → plural; 12 → plural.
                return titles[number % 100 > 4 && number % 100 < 20 ? 2 : cases[number % 10 < 5 ? number % 10 : 5]];
            }
        }
    }
}
