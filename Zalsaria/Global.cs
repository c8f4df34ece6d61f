/*
 * Holds the application-wide static state of a WPF app that talks to a Modbus device: the shared
 * client, the device version and clock, UI flags and offline snapshot data. Changes are published
 * through the NotifierStatic base so that bindings refresh. Version strings read from the device
 * feed cached decisions. RememberDeviceVersion, EnsureDeviceVersion and NoteFirmwareRevision parse
 * them to pick a firmware file prefix, to decide whether DT frames sit in device memory, and to
 * decide whether the activation flag must be read. Flags such as IsPauseDeviceThreadUpdate and
 * IsStopThreadUpdate coordinate serial access: TryReconnectSerialAfterRs485SettingsChange pauses
 * updates while it rebuilds the link, and BeginAppShutdown releases the COM port once.
 * BindingProxy is a small Freezable that carries a value into bindings.
 */
using static Zalsaria.Controls.HeatMapControl;
using Zalsaria.Model;
using Zalsaria.ModelView;
using Zalsaria.Properties;
using Zalsaria;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Threading;
using Transport;
using Modbus.ModbusClient;
using Modbus.MemoryMap;
using MemoryMapDevice = Modbus.MemoryMap.MemoryMapDevice;
using Modbus;
using NLog;

namespace Zalsaria
{
    public class Global : NotifierStatic
    {

        /// <summary>
        /// Firmware file name prefixes. GetExpectedFirmwarePrefix picks the V2 prefix only when the
        /// major version is exactly 2.
        /// </summary>
        public const string FwPrefixV1 = "ivisor";
        public const string FwPrefixV2 = "ivisorb";

        /// <summary>
        /// Backing field for DeviceVersionPo. It stays null until RememberDeviceVersion accepts a
        /// version whose major part is a positive integer.
        /// </summary>
        private static string _deviceVersionPo = null;

        /// <summary>Версия ПО из последнего успешного чтения заголовка (даже в офлайне).</summary>
        public static string DeviceVersionPo
        {
            get => _deviceVersionPo;
            set => SetProperty(ref _deviceVersionPo, value);
        }

        /// <summary>
        /// Сохранить версию из прочитанного ответа (в т.ч. для имени файла, когда CurrentDevice отличается).
        /// </summary>
        public static void RememberDeviceVersion(string version)
        {
            // Null, empty, non-numeric or non-positive major parts are ignored, so a failed header
            // read cannot clear the remembered version. For example, "0.1" and "abc" both return
            // here.
            if (GetDeviceMajorVersion(version) <= 0)
                return;
            // An unchanged version skips the setter, so a repeated read raises no change
            // notification.
            if (_deviceVersionPo == version)
                return;
            DeviceVersionPo = version;
        }

        public static string GetExpectedFirmwarePrefix(string versionPo)
        {
            return GetDeviceMajorVersion(versionPo) == 2 ? FwPrefixV2 : FwPrefixV1;
        }

        /// <summary>
        /// Tri-state cache. Null means not yet determined; true or false is the VersionHasDtPixMaps
        /// result for the version read by EnsureDeviceVersion.
        /// </summary>
        private static bool? _fwHasDtPixMaps = null;

        /// <summary>Сброс кэша после записи нового ПО или смены устройства.</summary>
        public static void InvalidateFwDtPixMaps()
        {
            _fwHasDtPixMaps = null;
        }

        /// <summary>Кадры ДТ есть в памяти устройства — без чтения архива.</summary>
        public static bool FwHasDtPixMaps => isOfflineMode || (_fwHasDtPixMaps == true);

        /// <summary>
        /// Определяет, поддерживает ли ПО прошивку кадров ДТ в памяти.
        /// В офлайне — всегда true.
        /// </summary>
        public static void EnsureDeviceVersion()
        {
            // Offline the answer is forced to true, and the notification fires only on the first
            // transition, so repeated calls stay silent.
            if (isOfflineMode)
            {
                if (_fwHasDtPixMaps == true) return;
                _fwHasDtPixMaps = true;
                NotifyPropertyChanged(nameof(FwHasDtPixMaps));
                return;
            }
            // Online, a cached value stops further device queries until InvalidateFwDtPixMaps
            // resets it to null.
            if (_fwHasDtPixMaps != null) return;
            string ver = null;
            try
            {
                if (modbusClient != null && modbusClient.GetMemMap() != null)
                    ver = modbusClient.GetMemMap().GetVersionPO();
            }
            catch { }
            // A failed or empty read leaves the cache null, so the next call queries the device
            // again.
            if (string.IsNullOrEmpty(ver)) return;
            _fwHasDtPixMaps = VersionHasDtPixMaps(ver);
            NotifyPropertyChanged(nameof(FwHasDtPixMaps));
        }

        public static bool VersionHasDtPixMaps(string versionPo)
        {
            if (string.IsNullOrEmpty(versionPo)) return false;
            string[] parts = versionPo.Split('.');
            // At least three numeric dot-separated parts are required, so "2.0" or "2.x.1" yield
            // false. A fourth part such as a revision is ignored.
            if (parts.Length < 3 || !int.TryParse(parts[0], out int major) || !int.TryParse(parts[1], out int minor) || !int.TryParse(parts[2], out int patch)) return false;
            if (major != 2) return major > 2;
            if (minor != 0) return minor > 0;
            return patch >= 1;
        }

        /// <summary>
        /// Строит строку версии из полной (например "2.0.0.310"), заменяя ревизию.
        /// </summary>
        public static string BuildVersionPoWithRevision(string versionPo, string newRevision)
        {
            if (!string.IsNullOrEmpty(versionPo))
            {
                int lastDot = versionPo.LastIndexOf('.');
                if (lastDot > 0)
                    return versionPo.Substring(0, lastDot + 1) + newRevision; // Заменяем ревизию
            }
            // Null or empty input, or input without a usable dot, produces "1.0.0." followed by
            // the new revision.
            return "1.0.0." + newRevision; // Формат по умолчанию
        }

        public static ListCollectionView LevelsPeopleView { get; set; }
        public static NtcUiState Ntc { get; } = new NtcUiState();
        public static ZalsariaJournalModelView journalModelView = null;
        public static int FilterMode { get; set; } = -1;
        public static ulong DPmin { get; set; } = 0;
        public static ulong DPmax { get; set; } = 0;

        public static int TimeZoneOffset = 0;

        public static short snapshotNum = -1;          // Текущий снимок
        public static bool isOfflineMode = false;      // Погружен ли снимок?

        public static bool FlagFWUpper500 = false;
        public static bool FlagFWUpper470 = true;
        public static bool FlagFWUpper450 = true;
        public static bool FlagFWUpper455 = true;
        public static string OverHeat { get; set; } = "-";
        public static ushort Stage { get; set; } = 0;
        public static string TempEnvariment { get; set; } = "--";  // Температура окружающей среды записанная в снимок

        public static bool[] GetNonResetPixBySnaps;
        public static bool[] GetActivePixBySnaps;
        public static bool[] GetSecondStagePixBySnaps;
        public static uint[] allUstValue;                          // Массив хранения доступных настроек

        public static string maxVersionFilePath = "";
        public static string maxVersionPrefixFileName = "";
        public static string maxVersionPostfixFileName = "";
        public static string maxVersionVerFileName = "";
        public static List<MatrixElement> _boardExt = null;

        public static object DebugMode;

        /// <summary>
        /// Устройство, с которым работает приложение (передается в GetMemMap)
        /// </summary>
        public static DeviceId DeviceNum = DeviceId.Current;

        public static MemoryMapDevice.JournalListInformation.JournalEntryInfomations[] offlineJournalEntries = null;

        public static string offlinePath = "";

        public static ObservableCollection<JournalModel> PictureJournalsGlobal { get; set; } = new ObservableCollection<JournalModel>();

        private static bool _isInitDevice = false;
        public static bool StageIsMask { get; set; } = false;
        private static bool _isUnloaded = false;
        /// <summary>
        /// Created eagerly, so modbusClient is non-null from startup unless a caller assigns null
        /// through its setter.
        /// </summary>
        private static ModbusClient _modbusClient = new ModbusClient();
        /// <summary>
        /// Holds default(DateTime) until SetTimeDevice or the TimeDevice setter stores a device
        /// clock value.
        /// </summary>
        private static DateTime TimeDevice_ = default(DateTime);

        private static bool IsDeviceWindow_ = false;

        public static DispatcherTimer timer;

        private static DeviceDataModel _deviceData;

        public static bool IsDisconnectDialogVisible = false; // Отображается ли окно выпадающего диалога сообщающего о потере соединения

        private static bool _isPauseDeviceThreadUpdate = false;
        public static bool IsStopThreadUpdate = false; // Переменная, передаваемая из основного потока в поток обновления данных (при переходе на обычное соединение из блютуз соединения необходимо остановить поток обновления данных)
        public static bool IsSerialReconnectInProgress = false;
        /// <summary>
        /// DateTime.MinValue means no suppression window is active. The RS485 reconnect routine
        /// moves this three seconds ahead when it finishes.
        /// </summary>
        public static DateTime SerialReconnectSuppressDisconnectUntilUtc = DateTime.MinValue;
        /// <summary>
        /// Indexed by the speed setting read from the device: index 0 is 9600 and index 6 is
        /// 115200. Out-of-range indices map to the last entry.
        /// </summary>
        private static readonly int[] ModbusBaudRatesBySpeedIndex = { 9600, 14400, 19200, 28800, 38400, 57600, 115200 };
        private static readonly Logger ReconnectLogger = LogManager.GetCurrentClassLogger();
        private static bool s_tempF = false;
        private static bool s_timeM = false;

        /// <summary>
        /// Indices into the settings array returned by GetSettings. IsRs485ConnectionSetting also
        /// compares them with KakIdUst values.
        /// </summary>
        private const int UstModbusAddress = 125;
        private const int UstModbusSpeed = 126;
        private const int UstModbusParity = 127;
        private const int UstModbusStopBits = 128;
        /// <summary>
        /// Number of CheckDevice tries after an RS485 parameter change, 250 ms apart.
        /// </summary>
        private const int ReconnectAttempts = 5;

        /// <summary>
        /// Starts at 1, which ActivationStatus documents as "not required", so nothing asks for
        /// activation until a device read says otherwise.
        /// </summary>
        private static int _activationStatus = 1;
        /// <summary>
        /// Set once the activation flag has been settled for the connected revision;
        /// ResetActivationCheck clears it.
        /// </summary>
        private static bool _activationCheckedForRevision = false;

        /// <summary>
        /// Ревизия ≥ 541: лицензия считается выполненной без чтения флага из устройства.
        /// Ниже 541: при подключении (один раз за ревизию) читается флаг активации из устройства.
        /// </summary>
        public const int FwRevisionWithoutActivation = 541;

        public static void ResetActivationCheck()
        {
            // Makes the next NoteFirmwareRevision call for a revision below 541 read the flag from
            // the device again.
            _activationCheckedForRevision = false;
        }

        public static void NoteFirmwareRevision(string version)
        {
            int rev = ParseFirmwareRevision(version);
            if (rev >= FwRevisionWithoutActivation)
            {
                if (ActivationStatus != 1)
                    ActivationStatus = 1;
                _activationCheckedForRevision = true;
                return;
            }
            // An unknown revision (0) or an already settled check skips the device read.
            if (rev <= 0 || _activationCheckedForRevision)
                return;

            byte? actStat = null;
            try
            {
                actStat = modbusClient?.GetMemMap()?.GetActivationStatus();
            }
            catch
            {
                // After a read error the check stays unsettled, so a later call retries.
                return;
            }
            if (actStat == null)
                return;
            // ACTSTAT в памяти может содержать другие биты (компенсация ДТ, прогрев и т.д.)
            ActivationStatus = actStat.Value & 1;
            // Marked only after a real value was read, so a null result leaves the next call free
            // to try again.
            _activationCheckedForRevision = true;
        }


        /// <summary>Старший номер ПО → major. "21.3.136" → 21, "21" → 21.</summary>
        public static int GetDeviceMajorVersion(string versionPo)
        {
            if (string.IsNullOrEmpty(versionPo))
                return 0;
            string[] parts = versionPo.Split('.');
            // Split always returns at least one part, so this fails only when the first part is
            // not an integer. For example, "v2.0" gives 0.
            if (parts.Length >= 1 && int.TryParse(parts[0], out int m))
                return m;
            return 0;
        }

        public static string SerialNumber
        {
            get => _serialNumber;
            set => SetProperty(ref _serialNumber, value);
        }
        private static string _serialNumber = null;

        public static string VersionPo { get => mversionPo_; set { mversionPo_ = value; NotifyPropertyChanged("VersionPo"); } }
        private static string mversionPo_ = "499";

        /// <summary>
        /// An instance property over a static backing field. The getter returns "" for an unset
        /// date (Ticks 0) and a dd.MM.yyyy string otherwise.
        /// </summary>
        public string DTProductionDevice
        {
            get
            {
                if (dTProductionDevice_.Ticks == 0)
                    return "";
                else
                    return dTProductionDevice_.ToString("dd.MM.yyyy");
            }
            set
            {
                // The setter expects "yyyy-MM-dd HH:mm" in the invariant culture. On failure
                // TryParseExact writes default(DateTime) into the out field, so the getter then
                // returns "".
                if (DateTime.TryParseExact(value, "yyyy-MM-dd HH:mm",
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out dTProductionDevice_))
                {
                    NotifyPropertyChanged("ProductionDateTime");
                }

                // This notification is raised whether or not parsing succeeded.
                NotifyPropertyChanged("DTProductionDevice");
            }
        }
        public static DateTime TProductionDevice_ { get => dTProductionDevice_; set { dTProductionDevice_ = value; NotifyPropertyChanged("ProductionDateTime"); NotifyPropertyChanged("DTProductionDevice"); } }
        private static DateTime dTProductionDevice_ = new DateTime();

        public static int UD
        {
            get => uD_;
            set => SetProperty(ref uD_, value);
        }
        private static int uD_ = 0;

        /// <summary>Обновить права доступа на UI вкладок.</summary>
        public static void ApplyAccessLevel(int access)
        {
            // UD is set synchronously, so readers see the new level at once; the tab refresh below
            // runs later on the UI thread.
            UD = access;
            Application app = Application.Current;
            // With no application, no dispatcher, or a dispatcher that is shutting down, only UD
            // is updated.
            if (app?.Dispatcher == null || app.Dispatcher.HasShutdownStarted)
                return;
            // BeginInvoke queues the refresh without waiting, so this can be called from any
            // thread. It does nothing when the main window's DataContext is not a
            // MainPageModelView.
            app.Dispatcher.BeginInvoke(new Action(() =>
            {
                (app.MainWindow?.DataContext as MainPageModelView)?.RefreshAccessUi();
            }));
        }

        public static string TimeDevice
        {
            // Formats the time on the first line and the date on the second.
            get => TimeDevice_.ToString("HH:mm:ss\ndd.MM.yyyy");
            // Input must match the same two-line format exactly. Otherwise ParseExact throws
            // FormatException and nothing is stored.
            set => SetProperty(ref TimeDevice_, DateTime.ParseExact(value, "HH:mm:ss\ndd.MM.yyyy", System.Globalization.CultureInfo.InvariantCulture));
        }

        public static DateTime TimeDeviceDT
        {
            get => TimeDevice_;
        }

        /// <summary>
        /// Stores the value without SetProperty, then raises notifications for TimeDevice and three
        /// other property names bound to the same clock value.
        /// </summary>
        public static void SetTimeDevice(DateTime dateTime)
        {
            TimeDevice_ = dateTime;
            NotifyPropertyChanged("TimeDevice");
            NotifyPropertyChanged("TimeDeviceSet");
            NotifyPropertyChanged("TimeDeviceMain");
            NotifyPropertyChanged("DateDeviceMain");
        }

        public static DateTime GetTimeDevice()
        {
            return TimeDevice_;
        }

       

        public static DeviceDataModel DeviceData
        {
            get => _deviceData;
            set => SetProperty(ref _deviceData, value);
        }

        public static string current_ConnectionString // Строка подключения в главном окне
        {
            get
            {
                // Resource strings are looked up on every read, so a language switch shows on the
                // next notification.
                string notActiveText = (string)Application.Current.TryFindResource("mStrNotActive");
                string addressText = (string)Application.Current.TryFindResource("mStrAddresse");
                
                if (Global.modbusClient.current_ConnectionString == "")
                    return notActiveText;
                return addressText + Global.modbusClient.current_ConnectionString;
            }
            set
            {
                // The assigned value is ignored. Any assignment only raises the notification, so
                // bindings re-read the getter.
                NotifyPropertyChanged("current_ConnectionString");
            }
        }
        public static bool current_ConnectionIsBluetooth // Если true отображается иконка блютуз подключения
        {
            get
            {
                bool flg = false;
                // True only when the active serial port reports type "BTHENUM". A null transport
                // or port yields false.
                if (modbusClient?.GetMemMap().modbusTransport?.SerialPortActive?.getPortType() == "BTHENUM")
                    flg = true;
                return flg;
            }
            // As with the connection string, the value is discarded and only a notification is
            // raised.
            set { NotifyPropertyChanged("current_ConnectionIsBluetooth"); }
        }

        /// <summary>
        /// Модуль работы с устройством "кактус"
        /// </summary>
        public static ModbusClient modbusClient
        {
            get => _modbusClient;
            set => SetProperty(ref _modbusClient, value);
        }

        /// <summary>
        /// Временное отключение потока обновления
        /// </summary>
        public static bool IsPauseDeviceThreadUpdate
        {
            get => _isPauseDeviceThreadUpdate;
            set => SetProperty(ref _isPauseDeviceThreadUpdate, value);
        }

        /// <summary>
        /// Не показывать диалог потери связи во время и сразу после переподключения COM-порта.
        /// </summary>
        public static bool ShouldSuppressDisconnectDialog
        {
            // True during a reconnect and for three seconds after it ends, because the reconnect's
            // finally block pushes this deadline forward.
            get => IsSerialReconnectInProgress || DateTime.UtcNow < SerialReconnectSuppressDisconnectUntilUtc;
        }

        public static int BaudRateFromModbusSpeedIndex(int speedIndex)
        {
            // Negative or too large indices fall back to the last rate: index 9 gives 115200,
            // while index 2 gives 19200.
            if (speedIndex < 0 || speedIndex >= ModbusBaudRatesBySpeedIndex.Length)
                return ModbusBaudRatesBySpeedIndex[ModbusBaudRatesBySpeedIndex.Length - 1];
            return ModbusBaudRatesBySpeedIndex[speedIndex];
        }

        public static bool IsRs485ConnectionSetting(MemoryMapDevice.KakIdUst idUst)
        {
            // Converts the enum to its numeric value and matches it against the four RS485 setting
            // indices 125 to 128.
            int id = (int)idUst;
            return id == UstModbusAddress || id == UstModbusSpeed || id == UstModbusParity || id == UstModbusStopBits;
        }

        /// <summary>
        /// Переподключение COM-порта с новыми параметрами RS485, прочитанными из настроек устройства.
        /// </summary>
        public static bool TryReconnectSerialAfterRs485SettingsChange(int? modbusAddressOverride = null)
        {
            // Runs only for a live, non-BLE serial connection with device data. Offline mode or a
            // BLE device returns false without touching the port.
            if (isOfflineMode || DeviceData == null || !DeviceData.IsNotBle)
                return false;
            var memMap = modbusClient?.GetMemMap();
            if (memMap?.modbusTransport == null)
                return false;
            // A null settings array aborts before any flag or DeviceData field changes.
            uint[] settings = memMap.GetSettings(false);
            if (settings == null)
                return false;

            // The override lets a caller connect at an address that is not yet in the settings
            // array.
            int address = modbusAddressOverride ?? (int)settings[UstModbusAddress];
            int speedIndex = (int)settings[UstModbusSpeed];
            int parity = (int)settings[UstModbusParity];
            int stopBits = (int)settings[UstModbusStopBits];
            // A stop-bit value of 0 is treated as 1.
            if (stopBits == 0)
                stopBits = 1;
            int baudRate = BaudRateFromModbusSpeedIndex(speedIndex);
            string portName = DeviceData.PortName;
            // The current pause state is saved so the finally block restores it rather than
            // unpausing unconditionally.
            bool wasPaused = IsPauseDeviceThreadUpdate;

            // Both flags are raised before the port is touched: the disconnect dialog is
            // suppressed and IsPauseDeviceThreadUpdate is set while the link is rebuilt.
            IsSerialReconnectInProgress = true;
            IsPauseDeviceThreadUpdate = true;
            try
            {
                ReconnectLogger.Info(string.Format("RS485: переподключение {0}, адрес {1}, {2}, parity {3}, stop {4}", portName, address, baudRate, parity, stopBits));
                // The new parameters go into DeviceData before the first attempt and stay there
                // even if every attempt fails.
                DeviceData.AddrMb = address;
                DeviceData.Baudrate = baudRate;
                DeviceData.Parity = parity;
                DeviceData.StopBit = stopBits;
                // The old serial link is reset and given 150 ms before the first new transport is
                // opened.
                memMap.modbusTransport.ResetSerial();
                Thread.Sleep(150);
                for (int attempt = 1; attempt <= ReconnectAttempts; attempt++)
                {
                    // Each attempt builds a fresh transport. In the worst case, five attempts with
                    // four 250 ms pauses add 1 s of waiting after the initial 150 ms.
                    ITransport transport = ModbusClient.GetTrasport(portName, baudRate, stopBits, parity, DeviceData.Mac);
                    if (modbusClient.CheckDevice(address, ref transport))
                    {
                        modbusClient.SetHandlePort(address, ref transport);
                        // Marking the exchange active and notifying current_ConnectionString
                        // refreshes the address text bound to it.
                        memMap.modbusTransport.IsExchange = true;
                        NotifyPropertyChanged("current_ConnectionString");
                        ReconnectLogger.Info(string.Format("RS485: подключено с попытки {0}, адрес {1}", attempt, address));
                        return true;
                    }
                    try
                    {
                        // A transport that failed the check is closed before the next attempt;
                        // errors while closing are ignored.
                        if (transport != null && transport.IsConnected())
                            transport.Disconnect();
                    }
                    catch (Exception)
                    {
                    }
                    if (attempt < ReconnectAttempts)
                    {
                        ReconnectLogger.Debug(string.Format("RS485: попытка {0}/{1} не удалась, адрес {2}, повтор через 250 мс", attempt, ReconnectAttempts, address));
                        Thread.Sleep(250);
                    }
                }
                ReconnectLogger.Warn(string.Format("RS485: не удалось проверить устройство после смены параметров ({0}, адрес {1})", portName, address));
                return false;
            }
            catch (Exception ex)
            {
                // Exceptions are logged and reported as false, and the finally block still
                // restores the flags.
                ReconnectLogger.Error(ex, string.Format("RS485: ошибка переподключения COM-порта, адрес {0}", address));
                return false;
            }
            finally
            {
                // Restores the caller's pause state, clears the in-progress flag and opens a
                // three-second window in which ShouldSuppressDisconnectDialog stays true.
                IsPauseDeviceThreadUpdate = wasPaused;
                IsSerialReconnectInProgress = false;
                SerialReconnectSuppressDisconnectUntilUtc = DateTime.UtcNow.AddSeconds(3);
            }
        }

        public static bool IsDeviceWindow
        {
            get => IsDeviceWindow_;
            set
            {
                IsDeviceWindow_ = value;
                NotifyPropertyChanged("IsDeviceWindow");
            }
        }

        public static bool isExchange
        {
            // Reads the exchange flag of the client's current transport on every access.
            get => modbusClient.GetMemMap().modbusTransport.IsExchange;
        }

        public static bool IsNeedAuthorization
        {
            get { return IsNeedAuthorization_; }
            set
            {
                // SetProperty notifies through the base class, and the extra call also raises the
                // StaticPropertyChanged event declared below, so both kinds of listener see the
                // change.
                SetProperty(ref IsNeedAuthorization_, value);
                NotifyStaticPropertyChanged("IsNeedAuthorization");
            }
        }


        private static bool IsNeedAuthorization_ = false;


        /// <summary>
        /// Статус активации по ПО устройства (ACTSTAT, бит 0: 1 = не требуется, 0 = требуется)
        /// </summary>
        public static int ActivationStatus
        {
            get => _activationStatus;
            set
            {
                // Also notifies the name ActivationStatusVis, so bindings on it re-evaluate.
                SetProperty(ref _activationStatus, value);
                NotifyPropertyChanged("ActivationStatusVis");
            }
        }

        /// <summary>Ревизия из строки версии (MVER[3]).</summary>
        public static int ParseFirmwareRevision(string version)
        {
            if (string.IsNullOrWhiteSpace(version))
                return 0;
            string[] parts = version.Split('.');
            if (parts.Length >= 4 && int.TryParse(parts[parts.Length - 1], out int rev))
                return rev;
            // A bare number counts as the revision itself, so "499" gives 499.
            if (parts.Length == 1 && int.TryParse(parts[0], out int single))
                return single;
            // Two or three parts, or non-numeric text, give 0.
            return 0;
        }

        public static void BeginAppShutdown()
        {
            // The closing flags are set on every call, before the one-time guard.
            SignalAppClosing();
            // Interlocked.Exchange lets only the first caller, on any thread, release the port.
            // The flag is set before the transport check, so a later call does not retry even when
            // no transport existed.
            if (Interlocked.Exchange(ref _serialReleasedOnShutdown, 1) != 0)
                return;
            try
            {
                var trans = modbusClient?.GetMemMap()?.modbusTransport;
                if (trans == null)
                    return;
                // Сначала флаг остановки, затем таймауты — читатель отпустит порт.
                trans.setStopFlag(() => true);
                // Exchange is switched off after the stop flag is set and before the timeouts are
                // shortened, following the order described above.
                trans.IsExchange = false;
                try
                {
                    // Short timeouts let a blocked read return quickly. Failures here are ignored
                    // so that ResetSerial still runs.
                    trans.SerialPortActive?.setTimeouts(50, 50);
                }
                catch
                {
                }
                trans.ResetSerial();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Stays 0 until BeginAppShutdown runs, then holds 1 for the rest of the process.
        /// </summary>
        private static int _serialReleasedOnShutdown;

        public static bool IsUnloaded
        {
            get => _isUnloaded;
            set => SetProperty(ref _isUnloaded, value);
        }

        /// <summary>Сразу при X — до длинного закрытия окон, чтобы COM не держался пользовательским потоком.</summary>
        public static bool IsAppClosing { get; set; }

        public static void SignalAppClosing()
        {
            IsAppClosing = true;
            IsUnloaded = true;
            IsDeviceWindow = false;
            IsPauseDeviceThreadUpdate = true;
            IsStopThreadUpdate = true;
            // Assigning false runs IsInitDevice's SetProperty callback, which fires the connection
            // string and Bluetooth notifications.
            IsInitDevice = false;
            // Turns off WMI queries in the serial transport for the rest of shutdown.
            Transport.SerialTransport.SuppressWmiQueries = true;
        }

        public static bool IsInitDevice
        {
            get => _isInitDevice;
            // The callback assigns the two connection properties only to fire their notifications;
            // their setters discard the values.
            set => SetProperty(ref _isInitDevice, value, "IsInitDevice", () =>
            {
                current_ConnectionString = "";
                current_ConnectionIsBluetooth = !current_ConnectionIsBluetooth;
            });
        }

        public static bool TempF
        {
            get => s_tempF;
            set {
                // Raises notifications for each temperature-dependent display name, so bindings on
                // them re-evaluate with the new flag.
                s_tempF = value;
                NotifyPropertyChanged("UIntActualValueTempF");
                NotifyPropertyChanged("UIntActualValue");
                NotifyPropertyChanged("TempEnvarimentStr");
                NotifyPropertyChanged("OverHeatStr");
                NotifyPropertyChanged("MaximetrTemperature");
                NotifyPropertyChanged("MaximetrTemperatureStr");
                NotifyPropertyChanged("MaxTempOverheat");
            }
        }

        public static bool TimeM {
            get => s_timeM;
            set { 
                // Raises notifications for the time-dependent display names and for TimeM itself.
                s_timeM = value;
                NotifyPropertyChanged("TimeEnvarimentStr");
                NotifyPropertyChanged("TimeM");
                NotifyPropertyChanged("UIntActualValueTSrab");
            }
        }

        public static string Language
        {
            // Reads and writes go straight to App; the setter then notifies "Language".
            get => App.Language;
            set
            {
                App.Language = value;
                Global.NotifyPropertyChanged("Language");
            }
        }

        public static List<string> Languages
        {
            get => App.Languages;
        }

        private static void NotifyStaticPropertyChanged(string propertyName)
        {
            // The sender is null because every property raising this event is static.
            StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(propertyName));
        }

        public static event EventHandler<PropertyChangedEventArgs> StaticPropertyChanged;
    }

    /// <summary>
    /// A Freezable with one Data dependency property. Declared as a resource, an instance can hold
    /// a bound value and pass it to elements that bind to the proxy.
    /// </summary>
    public class BindingProxy : Freezable
    {
        #region Overrides of Freezable

        /// <summary>
        /// Freezable requires this factory to create new instances, for example when copying.
        /// </summary>
        protected override Freezable CreateInstanceCore()
        {
            return new BindingProxy();
        }
        #endregion

        public object Data
        {
            get { return GetValue(DataProperty); }
            set { SetValue(DataProperty, value); }
        }

        /// <summary>
        /// Пробросить параметр в контекст привязки
        /// </summary>
        public static readonly DependencyProperty DataProperty =
            DependencyProperty.Register("Data", typeof(object), typeof(BindingProxy), new UIPropertyMetadata(null));
    }
}
