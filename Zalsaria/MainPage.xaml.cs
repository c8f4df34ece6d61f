/*
 * Runs the device search and connect page. On construction it restores the saved serial settings
 * from the registry, starts a WMI watcher on device change events and launches an automatic
 * search. The automatic search runs on a worker task: each serial port is scanned on its own task
 * (address 248 first, then 1..N) while a Bluetooth LE advertisement scan probes candidate MACs,
 * and every device with id 0x1B is added to the view model's list on the UI thread. The flags
 * IsStartFindDevice, IsStopAutoFindDevice, IsStopManualFindDevice and IsStopBleFind are shared by
 * the UI thread and the worker tasks. IsStartFindDevice keeps searches and connects from
 * overlapping, and the stop flags are polled to end loops early. Connecting stops the watcher and
 * the search, binds a transport for the chosen row to Global.modbusClient and hands off to
 * MainWindow.GoToZalsariaPage.
 */
using InteractiveDataDisplay.WPF;
using Zalsaria.Controls;
using Zalsaria.ModelView;
using Modbus;
using Modbus.MemoryMap;
using Modbus.MemoryMap.MemoryMapDevice;
using Modbus.ModbusClient;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using Zalsaria.Dialogs;
using System.Management;
using System.Windows.Automation.Peers;
using System.Windows.Automation;
using Zalsaria;
using Transport;

using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using NLog;



namespace Zalsaria
{
    /// <summary>
    /// Логика взаимодействия для MainPage.xaml
    /// </summary>
    public partial class MainPage : Page
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Set once in the constructor from the page's DataContext and used by every method that
        /// fills or clears the device list.
        /// </summary>
        public ModelView.MainPageModelView MainPageModelView => mainPageModelView;//===1.0.1===

        /// <summary>
        /// Points at FindDevices; StartFindDevice invokes it on a thread-pool task.
        /// </summary>
        private DelegateFindDev delegateFindDev;
        /// <summary>
        /// True stops the BLE scan loop. StartFindDevice sets it false; cancelling, the end of
        /// FindDevices and a successful connect set it back to true.
        /// </summary>
        private bool IsStopBleFind = true; // флаг остановки поиска по BLE
        private AutoResetEvent mutex = new AutoResetEvent(true);
        /// <summary>
        /// Both stop flags start true, meaning nothing is running. StartFindDevice refuses to start
        /// unless IsStopAutoFindDevice is true.
        /// </summary>
        private bool IsStopAutoFindDevice = true;//==1.1.0.35==
        private bool IsStopManualFindDevice = true;//==1.1.0.35==
        ModelView.MainPageModelView mainPageModelView;//==1.1.0.35==

        /// <summary>
        /// Each device change event calls CheckForNewPorts on a WMI thread. ConnectAgave,
        /// ConnectAgaveDemo and CloseApp stop the watcher; StartMainPage starts it again.
        /// </summary>
        private ManagementEventWatcher _watcher;//===1.1.0.35==
        /// <summary>
        /// The handler is kept in a field so CloseApp can unsubscribe the same delegate instance it
        /// added.
        /// </summary>
        private EventArrivedEventHandler _watcherHandler;

        /// <summary>
        /// Number of serial ports seen at the last search. CheckForNewPorts compares the current
        /// count against it to decide whether a port was added.
        /// </summary>
        private static int countLastFindPort = 0;

        /// <summary>
        /// Backs Instance; a new page is built only when this field is null.
        /// </summary>
        protected static MainPage _model = new MainPage();//===1.1.0.35==
        public MainPage()
        {
            // GetDataReg writes to CB_BaudrateMB, TB_AddrModbus and CB_Ports, so it has to run
            // after InitializeComponent creates those controls.
            InitializeComponent();

            GetDataReg();

            delegateFindDev = FindDevices; //+++1.0.1 
            // The cast gives null when the DataContext is not a MainPageModelView, and the next
            // line would then throw.
            mainPageModelView =  DataContext as MainPageModelView;//===1.1.0.35==
            // Gives the view model the authorization routine as a callback, so it can ask for a
            // password without knowing about this page.
            mainPageModelView.EventAuthorization = NewEvetsAuthorization;
            mainPageModelView.isAutoFindMode = true;

            // SELECT * FROM Win32_DeviceChangeEvent
            var q = new WqlEventQuery("SELECT * FROM Win32_DeviceChangeEvent");
            // The query matches every Win32_DeviceChangeEvent, not only serial ports;
            // CheckForNewPorts filters them by comparing the port count.
            _watcher = new ManagementEventWatcher(q);
            _watcherHandler = (sender, eventArgs) => CheckForNewPorts(eventArgs);
            _watcher.EventArrived += _watcherHandler;
            _watcher.Start();

            // The search runs on a pool task, so UpdateListComPorts fills the port combo while the
            // scan is already in progress.
            StartFindDevice();
            UpdateListComPorts();

        }

        /// <summary>
        /// Refills CB_Ports from the system port list. When no port exists, the combo keeps its
        /// previous items and enabled state.
        /// </summary>
        public void UpdateListComPorts()//===1.1.0.35==
        { 
            // Получим доступные COM-порты
            String[] availablePorts = SerialPort.GetPortNames();

            // Проверяем, есть ли доступные COM-порты
            if (availablePorts.Length > 0)
            {
                // Заполняем ComboBox доступными COM-портами
                CB_Ports.Items.Clear();
                // Items were cleared just before, so repeated calls do not list a port twice.
                foreach (string port in availablePorts)
                {
                    CB_Ports.Items.Add(port);
                }

                CB_Ports.IsEnabled = true;
            }
        }

        public static MainPage Instance//++++++1.1.0.35
        {
            get { if (_model == null) _model = new MainPage(); return _model; }
        }

        /// <summary>
        /// Restarts the watcher after ConnectAgave or ConnectAgaveDemo has stopped it.
        /// </summary>
        public void StartMainPage()
        {
            _watcher.Start();
        }

        public void CloseApp() //++++1.0.1
        {
            // Setting both stop flags makes running search loops exit at their next check. The
            // watcher is then detached and stopped.
            IsStopAutoFindDevice = true;//==1.1.0.35==
            IsStopManualFindDevice = true;//==1.1.0.35==

            // Works on a local copy of the field. Each step has its own empty catch, so a failing
            // unsubscribe does not prevent the Stop call.
            ManagementEventWatcher watcherLocal = _watcher;
            if (watcherLocal == null)
            {
                return;
            }

            try
            {
                if (_watcherHandler != null)
                {
                    watcherLocal.EventArrived -= _watcherHandler;
                }
            }
            catch
            {
            }

            try
            {
                watcherLocal.Stop();
            }
            catch
            {
            }
        }
        

       /// <summary>
       /// Shows the activation dialog through a synchronous Dispatcher.Invoke, so a caller on any
       /// thread blocks until the dialog closes, and then reads the activation status from the
       /// memory map. Examples: status null gives activation 0 and false; status 0 gives false and
       /// sets IsWriteUst; status 3 gives true.
       /// </summary>
       public bool NewEvetsActivation()//===1.1.0.35==
        {                   
            bool res = true;
            this.Dispatcher.Invoke(() =>
            {                
                    Controls.ActivationWindow.ShowDialogActivation();

                    byte? newactive = Global.modbusClient.GetMemMap(ModbusClient.DeviceId).GetActivationStatus();
                    int activation = (int)(newactive ?? 0);

                    // A byte widened to int is never negative, so this test is true only for 0,
                    // and for null through the ?? 0 above.
                    if (activation <= 0)
                    {
                        res = false;
                    }

                    // Matches only an actual 0 read from the device, not null, so a failed read
                    // does not switch on IsWriteUst.
                    if (newactive == 0)
                    {
                        mainPageModelView.IsWriteUst = true;

                    }

            });

            return res;
        }

        /// <summary>
        /// Reads the current access level first and applies it without a dialog when it is above
        /// zero. Otherwise it shows the authorization dialog, reads the level again and returns
        /// false when the level is still null or 0.
        /// </summary>
        public bool NewEvetsAuthorization()//===1.1.0.35==
        {
            bool res = true;
            this.Dispatcher.Invoke(() =>
            {                

                // Starts at 0, so a missing client or memory map, or an exception during the read,
                // counts as no access.
                byte? currentAccess = 0;
                try
                {
                    if (Global.modbusClient != null &&
                        Global.modbusClient.GetMemMap(ModbusClient.DeviceId) != null)
                    {
                        currentAccess = Global.modbusClient.GetMemMap(ModbusClient.DeviceId).GetAccess();
                    }
                }
                catch
                {
                    currentAccess = 0;
                }

                // A lifted comparison on a null byte? is false, so a null level also falls through
                // to the dialog.
                if (currentAccess > 0)
                {
                    Global.ApplyAccessLevel(currentAccess.Value);
                    res = true;
                    return;
                }
                Controls.AuthorizationWindow.ShowDialogAuthorization();

                currentAccess = Global.modbusClient.GetMemMap(ModbusClient.DeviceId).GetAccess();
                if ((currentAccess ?? 0) == 0)
                {
                    res = false;
                    return;
                }
                Global.ApplyAccessLevel(currentAccess.Value);

            });
            return res;
        }

        /// <summary>
        /// Shows the access password change dialog, then reads the access level. The method returns
        /// false when the level is null or 0, and an actual 0 also sets IsWriteUst.
        /// </summary>
        public bool NewEvetsModifyAuthorization()//==1.1.0.35==
        {
            bool res = true;
            this.Dispatcher.Invoke(() =>
            {
                Controls.ModifyPassAccess.ShowDialogAuthorization();

                byte? newaccess = Global.modbusClient.GetMemMap(ModbusClient.DeviceId).GetAccess();

                if ((newaccess ?? 0) == 0)
                {
                    res = false;
                }

                if (newaccess == 0)
                {
                    mainPageModelView.IsWriteUst = true;

                }



            });

            return res;
        }



        /// <summary>
        /// True while FindDevices or the manual search worker runs. Other code either waits on it
        /// in a 10 ms poll (FindDevices, ConnectAgave, ManualDeviceFind) or refuses to start (the
        /// find buttons, StartFindDevice, CheckForNewPorts).
        /// </summary>
        private bool IsStartFindDevice;

        /// <summary>
        /// Tried first on every serial port, and the only address used over native BLE and
        /// Bluetooth COM ports.
        /// </summary>
        const int BtModbusAddress = 248;

        /// <summary>
        /// Старший байт BLE MAC у Кактуса — 0x22.
        /// </summary>
        private const ulong ZalsariaBleMacFirstByteMask = 0x220000000000uL;

        /// <summary>
        /// Keeps only MACs whose top byte of the 48-bit address is 0x22. Example: 0x22A1B2C3D4E5
        /// &amp; 0xFF0000000000 = 0x220000000000, which matches; 0x23A1B2C3D4E5 gives
        /// 0x230000000000, which does not. A zero address returns false.
        /// </summary>
        private static bool IsZalsariaBleCandidate(ulong mac)
        {
            if (mac == 0)
                return false;

            return (mac & 0xFF0000000000uL) == ZalsariaBleMacFirstByteMask;
        }

        /// <summary>
        /// Reads the DeviceAddress property, removes the colons and parses the rest as hex, so
        /// "22:A1:B2:C3:D4:E5" becomes 0x22A1B2C3D4E5. A missing property, a non-string value or
        /// unparsable text gives 0, because TryParse leaves 0 on failure.
        /// </summary>
        private static ulong MacFromDevice(DeviceInformation deviceInfo)
        {
            object deviceAddress = null;

            if (deviceInfo == null ||
                !deviceInfo.Properties.TryGetValue("System.Devices.Aep.DeviceAddress", out deviceAddress))
                return 0;

            string normalized = ((deviceAddress as string) ?? string.Empty).Replace(":", string.Empty);
            ulong mac;
            ulong.TryParse(normalized, System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out mac);
            return mac;
        }

        /// <summary>
        /// One advertisement hit, with its MAC and advertised local name, passed from the watcher's
        /// Received handler to the scan loop.
        /// </summary>
        private class NativeBleFound
        {
            public ulong Mac;
            public string Name;
        }

        /// <summary>
        /// Any of the three flags ends BLE work. IsStopAutoFindDevice is included, so cancelling
        /// the automatic search also stops the BLE probes.
        /// </summary>
        private bool IsBleSearchStopped()
        {
            return IsStopBleFind || IsStopAutoFindDevice || Global.IsAppClosing;
        }

        /// <summary>
        /// Probes one BLE MAC with a fresh ModbusClient rather than Global.modbusClient, querying
        /// address 248. Only id 0x1B is added to the list. Mac and PortName "BLE" are stamped on
        /// the result so ConnectAgave later takes its BLE branch. Exceptions are logged, not
        /// thrown, so one failing MAC does not end the scan, and the finally block disconnects the
        /// transport in every case.
        /// </summary>
        private void TryConnectNativeBle(NativeBleFound found)
        {
            ModbusClient modbusClient = new ModbusClient();
            ITransport transport = null;

            try
            {
                Logger.Info(string.Format(
                    "BLE: подключение {0:X12} «{1}», MB-адрес {2}",
                    found.Mac, found.Name, BtModbusAddress));

                transport = ModbusClient.GetTrasport("BLE", 115200, 1, 0, (long)found.Mac);

                if (transport == null)
                {
                    Logger.Info(string.Format("BLE: GetTrasport вернул null для {0:X12}", found.Mac));
                    return;
                }

                DevData dev = modbusClient.CheckDeviceAndGetData(transport, (byte)BtModbusAddress);

                // The query can take a long time. A reply that arrives after the search was
                // cancelled is dropped instead of being added to the list.
                if (IsBleSearchStopped())
                {
                    Logger.Info(string.Format("BLE: опрос {0:X12} отменён после ответа", found.Mac));
                    return;
                }

                if (dev == null)
                {
                    // Logs the active profile and the last connect error when the transport is a
                    // BleTransport, and "-" otherwise.
                    BleTransport bleT = transport as BleTransport;
                    Logger.Info(string.Format(
                        "BLE: {0:X12} не ответил как устройство / не ZALSARIA, профиль {1}, {2}",
                        found.Mac,
                        bleT != null ? bleT.ActiveProfile ?? "-" : "-",
                        bleT != null ? bleT.LastConnectError ?? "-" : "-"));
                    return;
                }

                if (dev.Id != 0x1B)
                {
                    Logger.Info(string.Format(
                        "BLE: {0:X12} id=0x{1:X} — не Кактус, пропуск",
                        found.Mac, dev.Id));
                    return;
                }

                dev.Mac = (long)found.Mac;
                dev.PortName = "BLE";
                Logger.Info(string.Format("BLE: Кактус найден {0:X12}, S/N {1}, MB {2}",
                    found.Mac, dev.SerialNum, dev.AddrMb));
                addDeviceToList(dev);
            }
            catch (Exception exc)
            {
                Logger.Error(string.Format("BLE: ошибка опроса {0:X12}: {1}", found.Mac, exc.Message));
            }
            finally
            {
                // Disconnects only an open transport, and swallows errors so a failed disconnect
                // cannot replace an exception already being handled.
                try
                {
                    if (transport != null && transport.IsConnected())
                        transport.Disconnect();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Время прослушивания рекламы BLE за один поиск.
        /// </summary>
        private const int BleScanSeconds = 10;

        /// <summary>
        /// Поиск по Bluetooth LE: слушает рекламу и по очереди опрашивает каждый новый MAC,
        /// похожий на Кактус, пока поиск не остановлен или не истекло время.
        /// </summary>
        private void FindBleDevices()
        {
            // Decouples the Received handler, which runs off this loop's thread, from the loop
            // that probes candidates one at a time in arrival order.
            var candidates = new System.Collections.Concurrent.BlockingCollection<NativeBleFound>();
            // Ensures each MAC is probed at most once per search. The lock is needed because
            // Received runs on threads other than this loop's.
            var seen = new HashSet<ulong>();
            // Active scanning also requests scan response packets in addition to plain
            // advertisements.
            var watcher = new BluetoothLEAdvertisementWatcher { ScanningMode = BluetoothLEScanningMode.Active };
            watcher.Received += (s, args) =>
            {
                if (!IsZalsariaBleCandidate(args.BluetoothAddress))
                    return;
                lock (seen)
                {
                    if (!seen.Add(args.BluetoothAddress))
                        return;
                }
                candidates.Add(new NativeBleFound { Mac = args.BluetoothAddress, Name = args.Advertisement.LocalName });
            };

            try
            {
                watcher.Start();
                // The deadline is 10 s after the scan starts. Time spent in TryConnectNativeBle
                // counts toward it, but a probe that is running at the deadline finishes first: a
                // probe started at 9.8 s that takes 4 s ends the search at about 13.8 s.
                DateTime end = DateTime.Now.AddSeconds(BleScanSeconds);
                while (!IsBleSearchStopped() && DateTime.Now < end)
                {
                    // The 200 ms timeout makes the loop recheck the stop flags and the deadline at
                    // least that often while no candidate arrives.
                    if (candidates.TryTake(out NativeBleFound found, 200))
                        TryConnectNativeBle(found);
                }
            }
            catch (Exception exc)
            {
                Logger.Error("BLE: ошибка поиска: " + exc.Message);
            }
            finally
            {
                try
                {
                    // Stopped in finally so scanning ends even after an exception. Candidates
                    // still queued at that point are never probed.
                    watcher.Stop();
                }
                catch
                {
                }
            }
        }

        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        #region поиск устройств
        /// <summary>
        /// Unchecking the toggle sets the stop flags and switches the wait text to the cancel
        /// message; the worker hides the spinner when it finishes. Checking while any search is
        /// running is refused by unchecking the button again.
        /// </summary>
        private void AutoFindButton_Click(object sender, RoutedEventArgs e)
        {
            if (AutoFindButton.IsChecked == false)
            {
                IsStopAutoFindDevice = true; // флаг остановки поиска
                IsStopBleFind = true;

                var current = Application.Current.MainWindow as MainWindow;
                if (current != null)
                {
                    current.waitPoisk.textWaitAnim = (string)Application.Current.TryFindResource("mStrCancelOperation");//===1.1.0.35==
                }

                return;
            }

            if (IsStartFindDevice == true)
            {
                AutoFindButton.IsChecked = false;
                return;
            }

            AutoFindButton.IsChecked = true;
            StartFindDevice();
        }

        private void StartFindDevice()
        {
            // Two guards: a search that is running, and an earlier automatic search not yet marked
            // stopped. IsStartFindDevice is set by the worker only once it starts, so until then
            // the second guard blocks a repeated call.
            if (IsStartFindDevice == true) return;
            if (!IsStopAutoFindDevice) return;

            //==1.1.0.35==
            IsStopAutoFindDevice = false;
            IsStopBleFind = false;
            AutoFindButton.IsChecked = true;
            MainWindow current = Application.Current.MainWindow as MainWindow;
            if (current != null)
            {
                current.waitPoisk.Visibility = Visibility.Visible;
                current.waitPoisk.textWaitAnim = (string)Application.Current.TryFindResource("mStrScaning");
            }

            Task.Run(() => delegateFindDev());//+++++1.0.1
        }

        public void ClearListDevices()//===1.1.0.35==
        {
            mainPageModelView.Clear();

        }

        /// <summary>
        /// Инициализация формы
        /// </summary>
        private void FindDevices()
        {
            // Waits until no other search runs, then claims IsStartFindDevice. It reads the search
            // settings on the UI thread, starts the BLE scan and one task per serial port side by
            // side, waits for all of them, and finally resets the flags and the UI on the UI
            // thread.
            Logger.Info("Начата процедура авто поиска");

            // A 10 ms poll; the check and the assignment below are separate steps, not one atomic
            // operation.
            while (IsStartFindDevice)
            {
                Thread.Sleep(10);
            }
 
            IsStartFindDevice = true;

            // Получаем доступные COM-порты            
            String[] availablePorts = SerialPort.GetPortNames();
            // Snapshot for CheckForNewPorts, which then reacts only to ports added after this
            // search began.
            countLastFindPort = availablePorts.Length;

            // Defaults used when a combo has no selection: baud 0, one stop bit, parity 0.
            int baudrate = 0, stopBit = 1, parity = 0;
            short CountAddrMBFor = 0;
            // Controls can only be read on the UI thread; Invoke blocks this worker until the
            // values are copied.
            this.Dispatcher.Invoke(() =>
            {
                // An empty or non-numeric field counts as the stored default, 1.
                CountAddrMBFor = short.TryParse(TB_AddrModbus.Text, out short countMb) ? countMb : (short)1;
                mainPageModelView.Clear();//+++++4.0.0.14
                // скорость используемая для поиска на портах
                ComboBoxItem item = (ComboBoxItem)CB_BaudrateMB.SelectedValue;
                // The settings are saved to the registry only when a baud item is selected; the
                // address count and port are saved with it.
                if (item != null)
                {
                    string txt = item.Content.ToString();
                    // Convert.ToInt32 throws on non-numeric content, so the combo items must hold
                    // plain numbers such as "9600".
                    baudrate = Convert.ToInt32(txt);
                    SetDataToReg(CB_BaudrateMB.SelectedIndex, CountAddrMBFor, MainPageModelView.selectedPort);
                }

                // контроль четности
                parity = CB_Parity.SelectedIndex;
                // кол-во стоп битов
                ComboBoxItem stopBitItem = (ComboBoxItem)CB_StopBit.SelectedValue;
                if (stopBitItem != null)
                {
                    string txt = stopBitItem.Content.ToString();
                    stopBit = Convert.ToInt32(txt);
                }
            });

            List<Task> tasks = new List<Task>();

            // The BLE scan runs alongside the serial port scans and is awaited after them.
            Task bleSearch = Task.Run(() => FindBleDevices());

            foreach (var portName in availablePorts)
            {
                Logger.Info($"Автопоиск: порт {portName}, тип {Transport.SerialTransport.GetPortTypeByName(portName)}");
            }

            foreach (var portName in availablePorts)
            {
                // Cancelling stops new port tasks from being launched; tasks already running check
                // the flag themselves.
                if (IsStopAutoFindDevice)
                    break;

                // Staggers the launches by 50 ms: with four ports the tasks start at about 0, 50,
                // 100 and 150 ms.
                Thread.Sleep(50);

                tasks.Add(Task.Run(() =>
                    ScanPortForDevices(portName, baudrate, stopBit, parity, CountAddrMBFor)));
            }

            // Blocks until every port task has ended, which takes as long as the slowest port.
            if (tasks.Count > 0)
                System.Threading.Tasks.Task.WaitAll(tasks.ToArray());

            try
            {
                // Waits for the BLE scan, which ends at its 10 s deadline or on the stop flags.
                // Exceptions from the wait are logged, not thrown.
                bleSearch.Wait();
            }
            catch (Exception exc)
            {
                Logger.Error("Ошибка ожидания поиска Bluetooth LE: " + exc.Message);
            }



            // IsStartFindDevice is cleared last, so code waiting on it continues only after the
            // flags and the UI are reset.
            this.Dispatcher.Invoke(() =>
            {
                IsStopAutoFindDevice = true;//==1.1.0.35==
                IsStopBleFind = true;
                AutoFindButton.IsChecked = false;//==1.1.0.35==
                MainWindow current = Application.Current.MainWindow as MainWindow;
                if (current != null) current.waitPoisk.Visibility = Visibility.Hidden;
                LBDevicesList.IsEnabled = true;
                IsStartFindDevice = false;
            });
            Logger.Info("Окончена процедура поиска");
        }

        /// <summary>
        /// Сначала адрес 248, затем 1..N. На Bluetooth COM — только адрес 248.
        /// </summary>
        private void ScanPortForDevices(string portName, int baudrate, int stopBit, int parity, short countAddrMBFor)
        {
            // Example with a count of 3 on an ordinary COM port: addresses 248, 1, 2 and 3 are
            // tried, and the port is left after 248 if a device answers there. A Bluetooth COM
            // port tries only 248. With a count of 300, 248 is skipped in the loop because it was
            // already tried.
            if (IsStopAutoFindDevice || Global.IsAppClosing)
                return;

            string portType = Transport.SerialTransport.GetPortTypeByName(portName);

            // BTHENUM is the port type string that GetPortTypeByName returns for Bluetooth serial
            // ports.
            bool isBleComPort = portType == "BTHENUM";
            if (isBleComPort)
                Logger.Info($"Сканирование {portName} ({portType}): только адрес {BtModbusAddress}, открытие не дольше 5000 мс");
            else
                Logger.Info($"Сканирование {portName} ({portType}): сначала адрес {BtModbusAddress}, затем 1..{countAddrMBFor}");

            if (TryFindAndAddOnPort(portName, baudrate, stopBit, parity, BtModbusAddress))
            {
                Logger.Info($"На {portName} найдено устройство по адресу {BtModbusAddress}, опрос порта завершён");
                return;
            }

            if (isBleComPort)
            {
                Logger.Info($"На {portName} по адресу {BtModbusAddress} устройство не найдено, адреса 1..{countAddrMBFor} на Bluetooth COM не опрашиваются");
                return;
            }

            Logger.Info($"На {portName} по адресу {BtModbusAddress} устройство не найдено, опрос адресов 1..{countAddrMBFor}");

            // Cancellation and app shutdown are rechecked for every address. The loop continues
            // after a hit, so several devices on one bus can all be found.
            for (short addrMB = 1; addrMB <= countAddrMBFor && !IsStopAutoFindDevice && !Global.IsAppClosing; addrMB++)
            {
                if (addrMB == BtModbusAddress)
                    continue;

                TryFindAndAddOnPort(portName, baudrate, stopBit, parity, addrMB);
            }
        }

        /// <summary>
        /// Returns true only for a reply with id 0x1B. A stop bit of 0 is sent as 1. Exceptions are
        /// logged and give false, so the scan goes on with the next address.
        /// </summary>
        private bool TryFindAndAddOnPort(string portName, int baudrate, int stopBit, int parity, int modbusAddress)
        {
            if (IsStopAutoFindDevice)
                return false;

            try
            {
                DevData dev = Global.modbusClient.CheckDeviceAndGetData(
                    portName, modbusAddress, baudrate, stopBit == 0 ? 1 : stopBit, parity);

                if (dev != null && dev.Id == 0x1B)
                {
                    addDeviceToList(dev);
                    return true;
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Ошибка поиска на {portName}, адрес {modbusAddress}: {ex}");
            }

            return false;
        }

        /// <summary>
        /// Called from worker tasks. The fast settings model is built on the calling thread, and
        /// the row is added to the list through Dispatcher.Invoke. Null replies and ids other than
        /// 0x1B are ignored.
        /// </summary>
        private void addDeviceToList(DevData dev)//===1.1.0.35==
        {
            if (dev == null) return;
            // Если это bootloader, пропускаем его (bootloader - это 0x1A)
            if (dev.Id == 0x1A) return;//===2.10.9==
            if (dev.Id != 0x1B) return;//zalsaria
            
            ZalsariaFastSettingsModelView fastSettings = new ZalsariaFastSettingsModelView();
            // The fast settings model is seeded with the device's ModeView value and linked back
            // to the page's view model.
            fastSettings.ModeView.Value = dev.ModeView;
            fastSettings.ModeView.SetMvCommon(mainPageModelView);

            //===2.11.8===
            this.Dispatcher.Invoke(new System.Threading.ThreadStart(delegate
            {
                string deviceType = (string)Application.Current.TryFindResource("mStrZalsaria");
                mainPageModelView.addDevicesData(
                    deviceType,
                    dev.ObjectName,
                    (int)dev.AddrMb,
                    dev.PortName,
                    dev.Baudrate,
                    dev.SerialNum,
                    fastSettings,
                    dev.BitOverheating,
                    dev.BitFailure,
                    dev.BitWarning,
                    dev.StopBit,
                    dev.Parity,
                    true,
                    dev.Mac
                );
            }));

        }

        /// <summary>
        /// Writes the search settings under HKCU\MT\ZALSARIA, opening or creating each key level
        /// with write access. Errors are swallowed, so a registry failure does not stop the search.
        /// </summary>
        private void SetDataToReg(int idxSpeed, int countMb, string port)
        {
            try
            {
                RegistryKey r = Registry.CurrentUser;
                RegistryKey MT = r.OpenSubKey("MT", true);
                if (MT == null)
                {
                    MT = r.CreateSubKey("MT", true);
                }
                RegistryKey Zalsaria = MT.OpenSubKey("ZALSARIA", true);
                if (Zalsaria == null)
                {
                    Zalsaria = MT.CreateSubKey("ZALSARIA", true);
                }
                // Speed is stored under IdxSpeed_ver2, the value GetDataReg checks first.
                Zalsaria.SetValue("IdxSpeed_ver2", idxSpeed);
                Zalsaria.SetValue("CountMb", countMb);
                Zalsaria.SetValue("Port", port);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Restores the search settings. The speed index comes from IdxSpeed_ver2 as stored;
        /// failing that, from the older IdxSpeed plus 3, which is then saved as IdxSpeed_ver2 (a
        /// stored 2 becomes index 5); failing that, index 6. A missing MT or ZALSARIA key makes
        /// every read null, so the defaults apply. Any exception is swallowed, and the controls not
        /// yet set keep their XAML values.
        /// </summary>
        private void GetDataReg()//++++2.0.0.24
        {
            try
            {
                RegistryKey registryKey = Registry.CurrentUser;
                RegistryKey Zalsaria = (RegistryKey)registryKey.OpenSubKey("MT")?.OpenSubKey("ZALSARIA", true);

                // IdxSpeed - по умолчанию шел КЕ и в нем была своя разрядность скоростей. В КС все начинается с 115200 и указатели выбранного элемента сдвигается на 3 а то и на 4. имеет смысл сначала найти за текущий период, если нету
                object resIndex = Zalsaria?.GetValue("IdxSpeed");
                object resIndex_v2 = Zalsaria?.GetValue("IdxSpeed_ver2");
                if (resIndex_v2 != null)
                {
                    int indexValue;
                    CB_BaudrateMB.SelectedIndex = int.TryParse(resIndex_v2.ToString(), out indexValue) ? indexValue : 6; //по умолчанию 9600
                }
                else
                {
                    if (resIndex != null)
                    {
                        int indexValue;
                        CB_BaudrateMB.SelectedIndex = int.TryParse(resIndex.ToString(), out indexValue) ? indexValue + 3 : 6; //по умолчанию 9600
                        // Reached only when IdxSpeed was read, which means the key exists and was
                        // opened writable.
                        Zalsaria.SetValue("IdxSpeed_ver2", CB_BaudrateMB.SelectedIndex);
                    }
                    else //если параметра вообще нет
                    {
                        CB_BaudrateMB.SelectedIndex = 6; //по умолчанию 9600
                    }

                }

                object resCountMb = Zalsaria?.GetValue("CountMb");
                if (resCountMb != null)
                {
                    TB_AddrModbus.Text = resCountMb.ToString();
                }
                else //если параметра вообще нет
                {
                    // The automatic search reads this field as the highest address to try, the
                    // manual search as the single address to probe.
                    TB_AddrModbus.Text = "1";
                }

                object resPort = Zalsaria?.GetValue("Port");
                if (resPort != null)
                {
                    // In the constructor this runs before UpdateListComPorts fills CB_Ports, and
                    // that method clears the items afterwards.
                    CB_Ports.SelectedValue = resPort.ToString();
                }

                object resModeUpdate = Zalsaria?.GetValue("Debug");
                // Stores the raw registry object, which is null when the Debug value is absent.
                Global.DebugMode = resModeUpdate;
            }
            catch (Exception ex)
            {
            }

        }
        #endregion

        private void LBDevicesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {

        }

        /// <summary>
        /// Acts only when the sender is a Button. ConnectAgave returns as soon as it has launched
        /// its task, so the button is enabled again straight away.
        /// </summary>
        private void LBDevicesList_MouseDoubleClick(object sender, MouseButtonEventArgs e)//===1.0.1
        {
            Button button = sender as Button;
            if (button == null) return;

            button.IsEnabled = false;//===1.1.0.35==

            ConnectAgave(sender);//===1.1.0.35==

            button.IsEnabled = true;//===1.1.0.35==
        }

        private void Grid_TextChanged(object sender, TextChangedEventArgs e)//++++2.0.0.0
        {

        }       

        /// <summary>
        /// The button is enabled again by the finally block of ConnectAgave on the UI thread.
        /// </summary>
        private void ConnectAgave_Click(object sender, RoutedEventArgs e)//===1.1.0.35==
        {
            (sender as Button).IsEnabled = false;

            ConnectAgave(sender);//===1.1.0.35==
        }

        /// <summary>
        /// Stops the watcher and both searches, then connects on a pool task. The task shows the
        /// wait modal, waits for any running search to end, resets the current transport, builds a
        /// transport for the row, and binds it to Global.modbusClient when the device answers. It
        /// then navigates through MainWindow.GoToZalsariaPage.
        /// </summary>
        private void ConnectAgave(object sender)//===1.1.0.35==
        {
            Global.IsDisconnectDialogVisible = false;
            // Without this, a device change event during the connect could start a new automatic
            // search.
            _watcher.Stop(); // выключаем фоновый опрос устройств

            IsStopAutoFindDevice = true ;
            IsStopManualFindDevice = true ;
            // The sender must be a Button whose parent has a DeviceModelView DataContext; anything
            // else throws a NullReferenceException on the UI thread.
            DeviceDataModel item = ((((sender as Button).Parent as FrameworkElement).DataContext as DeviceModelView).DeviceData);

            Task.Run(() =>
            {
                WaitModal waitModal = null;

                try
                {
                    // BeginInvoke is used because ShowDialog blocks the UI thread; the modal is
                    // handed on to GoToZalsariaPage in finally, which is expected to close it.
                    Dispatcher.BeginInvoke(new System.Threading.ThreadStart(delegate
                    {
                        MainWindow current = Application.Current.MainWindow as MainWindow;
                        if (current != null)
                        {
                            current.waitPoisk.Visibility = Visibility.Hidden;
                        }
                        waitModal = new Dialogs.WaitModal("Идет подключение");//+++++1.1.0.34
                        Global.isOfflineMode = false;
                        waitModal.ShowDialog();
                    }));

                    // The stop flags set above make a running search end, and this poll waits
                    // until it has cleared IsStartFindDevice.
                    while (IsStartFindDevice) 
                    {
                        Thread.Sleep(10);
                    }

                  

                    if (Global.modbusClient.GetMemMap(ModbusClient.DeviceId).modbusTransport != null)
                        Global.modbusClient.GetMemMap(ModbusClient.DeviceId).modbusTransport.ResetSerial();

                    // A row with stop bit 0 connects with 1, and a row with baud 0 connects at
                    // 115200.
                    int stopB = (item.StopBit == 0) ? 1 : item.StopBit;
                    int baud = (item.Baudrate == 0) ? 115200 : item.Baudrate;

                    ITransport transport;
                    // Rows from TryConnectNativeBle carry PortName "BLE" and only the MAC is used
                    // for them.
                    if (item.PortName != "BLE")
                    {
                        transport = ModbusClient.GetTrasport(item.PortName, baud, stopB, item.Parity, item.Mac);
                    }
                    else
                    {
                        transport = ModbusClient.GetTrasport(null, 0, 0, 0, item.Mac);
                    }
                    // CheckDevice gets the transport by ref. Only when it succeeds is the
                    // transport bound, the row saved in Global.DeviceData and the device clock
                    // offset read into Global.TimeZoneOffset.
                    if (Global.modbusClient.CheckDevice(item.AddrMb, ref transport))
                    {
                        Global.modbusClient.SetHandlePort(item.AddrMb, ref transport);
                        IsStopBleFind = true;

                        // Сохраняем данные подключенного устройства в глобальную переменную
                        Global.DeviceData = item;
                        Global.modbusClient.GetMemMap(ModbusClient.DeviceId).GetDateTime(ref Global.TimeZoneOffset);
                    }
                }
                finally
                {
                    // Runs whether or not the device answered or threw, so navigation to
                    // GoToZalsariaPage happens in both cases, with the same row.
                    Dispatcher.Invoke(new System.Threading.ThreadStart(delegate
                    {
                        MainWindow current = Application.Current.MainWindow as MainWindow;
                        if (current != null)
                        {
                            current.waitPoisk.Visibility = Visibility.Hidden;
                            (sender as Button).IsEnabled = true;
                            current.GoToZalsariaPage(item, false, waitModal);//++++++++1.1.0.34
                        }
                    }));
                }
            });
        }

        /// <summary>
        /// Enters offline mode: no transport is opened, and GoToZalsariaPage gets no device and
        /// true.
        /// </summary>
        private void ConnectAgaveDemo()
        {
            Global.IsDisconnectDialogVisible = false;
            _watcher.Stop(); // выключаем фоновый опрос устройств

            IsStopAutoFindDevice = true ;
            IsStopManualFindDevice = true;

            Task.Run(() =>
            {
                WaitModal waitModal = null;

                try
                {
                    Dispatcher.BeginInvoke(new System.Threading.ThreadStart(delegate
                    {
                        MainWindow current = Application.Current.MainWindow as MainWindow;
                        if (current != null)
                        {
                            current.waitPoisk.Visibility = Visibility.Hidden;
                        }
                        waitModal = new Dialogs.WaitModal("Идет подключение");
                        waitModal.ShowDialog();
                    }));
                }
                finally
                {
                    Dispatcher.Invoke(new System.Threading.ThreadStart(delegate
                    {
                        MainWindow current = Application.Current.MainWindow as MainWindow;
                        if (current != null)
                        {
                            Global.isOfflineMode = true;
                            current.GoToZalsariaPage(null, true, waitModal);
                        }
                    }));
                }
            });
        }

        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // On Enter, rebinds Global.modbusClient to the row's settings. Unlike ConnectAgave, a
            // stop bit or baud of 0 is passed on unchanged.
            if (e.Key != Key.Return) return;

            
            DeviceDataModel item = (((sender as TextBox).Parent as StackPanel).DataContext as DeviceModelView).DeviceData;

            ITransport transport;
            if (item.PortName != "BLE")
            {
                transport = ModbusClient.GetTrasport(item.PortName, item.Baudrate, item.StopBit, item.Parity, item.Mac);
            }
            else
            {
                transport = ModbusClient.GetTrasport(null, 0, 0, 0, item.Mac);
            }

            if (Global.modbusClient.CheckDevice(item.AddrMb, ref transport))
                {
                    Global.modbusClient.SetHandlePort(item.AddrMb, ref transport);
                }
          
           }

        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Rows with PortName "BLE" let the selection event bubble. Other rows, and any
                // failed cast, mark it handled.
                if ((((sender as ComboBox).Parent as StackPanel).DataContext as DeviceModelView).DeviceData.PortName == "BLE")
                {
                    return;
                }
            }
            catch
            {
            }
            e.Handled = true;
        }
        private void ComboBox_KeyDown(object sender, KeyEventArgs e)
        {
            // On Enter, checks the device with the row's settings; on success binds the port and
            // moves focus to the next control.
            if (e.Key != Key.Return) return;
            DeviceDataModel item = (((sender as ComboBox).Parent as StackPanel).DataContext as DeviceModelView).DeviceData;

            if (Global.modbusClient.CheckDevice(item.PortName, item.AddrMb, item.Baudrate, item.StopBit, item.Parity))
            {
                Global.modbusClient.SetHandlePort(item.PortName, item.AddrMb, item.Baudrate, item.StopBit, item.Parity, 0);
                (e.OriginalSource as Control).MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }

        }

        /// <summary>
        /// Unchecked switches to manual mode: the list is cleared, the port grid and demo panel are
        /// shown and the automatic search is stopped. Checked stops the manual search and hides
        /// them. In both cases the address label is swapped and the wait text set to the cancel
        /// message.
        /// </summary>
        private void AutoFindMode_Checked(object sender, RoutedEventArgs e)//===4.0.0.30==
        {
            CheckBox cb = sender as CheckBox;
            if (cb != null)
            {
                string labelAddr = (string)this.TryFindResource("m_StrLabelAddr");//==1.12.1=
                if (cb.IsChecked == false)
                {
                    //==1.1.0.35==
                    labelAddr = (string)this.TryFindResource("m_StrLabelAddr1");
                    ClearListDevices();

                    gridPorts.Visibility = Visibility.Visible;
                    DemoPnl.Visibility = Visibility.Visible;

                    IsStopAutoFindDevice = true;
                }
                else
                {
                    //==1.1.0.35==
                    IsStopManualFindDevice = true;
                    gridPorts.Visibility = Visibility.Hidden;
                    DemoPnl.Visibility = Visibility.Hidden;
                }

                LabelMbAddress.Text = labelAddr;//==1.12.1=

                var current = Application.Current.MainWindow as MainWindow;
                if (current != null)
                {
                    current.waitPoisk.textWaitAnim = (string) Application.Current.TryFindResource("mStrCancelOperation");//===1.1.0.35==
                }

            }
        }

        /// <summary>
        /// Like NewEvetsAuthorization, but it applies access level 0 before showing the dialog and
        /// reports success from Global.UD being above zero afterwards.
        /// </summary>
        public bool checkedPass()
        {

            byte? currentAccess = 0;
            try
            {
                if (Global.modbusClient != null &&
                    Global.modbusClient.GetMemMap(ModbusClient.DeviceId) != null)
                {
                    currentAccess = Global.modbusClient.GetMemMap(ModbusClient.DeviceId).GetAccess();
                }
            }
            catch
            {
                currentAccess = 0;
            }

            if (currentAccess > 0)
            {
                Global.ApplyAccessLevel(currentAccess.Value);
                return true;
            }

            Global.ApplyAccessLevel(0);

            if (!NewEvetsAuthorization())
                return false;

            return Global.UD > 0;

        }


        private void ManualFindButton_Click(object sender, RoutedEventArgs e)//===1.1.0.35==
        {
            // Mirrors AutoFindButton_Click for the single-address manual search.
            if (ManualFindButton.IsChecked == false)
            {
                IsStopManualFindDevice = true; // флаг остановки поиска

                var current = Application.Current.MainWindow as MainWindow;
                if (current != null)
                {
                    current.waitPoisk.textWaitAnim = (string)Application.Current.TryFindResource("mStrCancelOperation");//===1.1.0.35==
                }

                return;
            }

            if (IsStartFindDevice == true)
            {
                ManualFindButton.IsChecked = false;
                return;
            }

            ManualFindButton.IsChecked = true;
            ManualDeviceFind();
        }

        /// <summary>
        /// Reads the settings directly on the UI thread, because it is called from a click handler.
        /// Setting IsStopAutoFindDevice makes a running automatic search wind down; the worker then
        /// waits for it to finish and probes one port and one address with Global.modbusClient.
        /// </summary>
        private void ManualDeviceFind()//===1.1.0.35==
        {
            if (IsStartFindDevice == true) return;
            
            IsStopManualFindDevice = false;
            IsStopAutoFindDevice = true;


            // Here TB_AddrModbus holds a single Modbus address, not a count of addresses as in the
            // automatic search. An empty or non-numeric field counts as the stored default, 1.
            short addrMBFor = short.TryParse(TB_AddrModbus.Text, out short addrMb) ? addrMb : (short)1;

            // Baud and stop bit stay 0 and the port stays empty when nothing is selected, and
            // these values are passed on as they are.
            int baudrate = 0, stopbit = 0;
            string port = string.Empty;
            int parity = -1;

            // Получаем доступные COM-порты            
            String[] availablePorts = SerialPort.GetPortNames();
            countLastFindPort = availablePorts.Length;

            // скорость используемая для поиска на портах
            ComboBoxItem item = (ComboBoxItem)CB_BaudrateMB.SelectedValue;
            if (item != null)
            {
                string txt = item.Content.ToString();
                baudrate = Convert.ToInt32(txt);
            }

            // порт используемый для поиска
            if (CB_Ports.SelectedIndex >= 0)
            {
                // Reads the port by index from the items, not from SelectedValue.
                port = (string)CB_Ports.Items[CB_Ports.SelectedIndex];
            }

            // контроль четности
            parity = CB_Parity.SelectedIndex;
            // кол-во стоп битов
            ComboBoxItem stopBitItem = (ComboBoxItem)CB_StopBit.SelectedValue;
            if (stopBitItem != null)
            {
                string txt = stopBitItem.Content.ToString();
                stopbit = Convert.ToInt32(txt);
            }


            mainPageModelView.Clear();

            Task.Run(() =>
            {
                while (IsStartFindDevice)
                {
                    Thread.Sleep(10);
                }
                IsStartFindDevice = true;
                this.Dispatcher.Invoke(() =>
                {
                    MainWindow current = Application.Current.MainWindow as MainWindow;
                    if (current != null)
                    {
                        current.waitPoisk.Visibility = Visibility.Visible;
                        current.waitPoisk.textWaitAnim = (string)Application.Current.TryFindResource("mStrScaning");//===1.1.0.35==

                    }
                });

                // The cleanup runs even when the device check throws, so the flag and the spinner
                // are reset and later searches and connects do not wait on them.
                try
                {
                    // The current transport is reset before the probe, as in ConnectAgave.
                    if (Global.modbusClient.GetMemMap(ModbusClient.DeviceId).modbusTransport != null)
                    {
                        Global.modbusClient.GetMemMap(ModbusClient.DeviceId).modbusTransport.ResetSerial();
                    }

                    DevData dev = Global.modbusClient.CheckDeviceAndGetData(port, addrMBFor, baudrate, stopbit, parity);

                    addDeviceToList(dev);
                }
                finally
                {
                    this.Dispatcher.Invoke(() =>
                    {
                        MainWindow current = Application.Current.MainWindow as MainWindow;
                        if (current != null)
                        {
                            current.waitPoisk.Visibility = Visibility.Hidden;
                        }
                        ManualFindButton.IsChecked = false;
                        IsStopManualFindDevice = false;
                        IsStartFindDevice = false;
                    });
                }
            });
        }

        /// <summary>
        /// Delegate type for delegateFindDev.
        /// </summary>
        private delegate void DelegateFindDev();//+++++++1.0.1
         private void CB_Ports_DropDownOpened(object sender, EventArgs e)
        {
        }

        private void ConnectAgaveDemo_Click(object sender, RoutedEventArgs e)//===1.1.0.35==
        {
            ConnectAgaveDemo();//===1.1.0.35==
        }

        /// <summary>
        /// Runs on a WMI thread and does nothing during shutdown or while a search runs. When there
        /// are more ports than in the last snapshot, it queues StartFindDevice on the UI thread
        /// after a 500 ms sleep there. Otherwise it lowers the snapshot: with a snapshot of 3, four
        /// ports start a search; two ports set the snapshot to 2, so a later third port starts a
        /// search.
        /// </summary>
        private void CheckForNewPorts(EventArrivedEventArgs args)//===1.0.1
        {
            if (Global.IsAppClosing)
            {
                return;
            }

            if (Application.Current == null || Application.Current.Dispatcher.HasShutdownStarted)
            {
                return;
            }

            if (IsStartFindDevice) return;

            //=====1.0.0.5====
            if (countLastFindPort < SerialPort.GetPortNames().Length)
            {
                this.Dispatcher.BeginInvoke(new System.Threading.ThreadStart(delegate
                {
                    // Checked again before and after the sleep, because shutdown may begin while
                    // the work item waits in the dispatcher queue.
                    if (Global.IsAppClosing)
                    {
                        return;
                    }

                    Thread.Sleep(500);

                    if (Global.IsAppClosing)
                    {
                        return;
                    }

                    StartFindDevice();
                }));
            }
            else
            {
                countLastFindPort = SerialPort.GetPortNames().Length;
            }
        }

    }
}
