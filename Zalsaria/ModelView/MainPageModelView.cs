/*
 * View model for the main page. It holds notifying properties for update state, versions,
 * background and the device list, and many of its properties read and write the static Global
 * state directly. Devices enter through the addDevicesData overloads, which keep CountDev in step
 * with DevicesData, and Clear resets both. Changes raised by NotifierStatic are forwarded as this
 * object's own notifications. Authorization is handed to whatever delegate is assigned to
 * EventAuthorization.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using Zalsaria.Model;
using Modbus;
using NLog;
using NLog.Layouts;
namespace Zalsaria.ModelView
{
    public class MainPageModelView: BaseModelView, IAutorizationModelView
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        #region Property
        private bool isNeedUpdate_;
        public bool IsNeedUpdate
        {
            get => isNeedUpdate_;
            // These setters raise a notification on every assignment, even when the new value
            // equals the old one.
            set { isNeedUpdate_ = value; NotifyPropertyChangedNew("IsNeedUpdate"); }
        }

        private bool IsStartDownUpdate_;
        public bool IsStartDownUpdate
        {
            get => IsStartDownUpdate_;
            set { IsStartDownUpdate_ = value; NotifyPropertyChangedNew("IsStartDownUpdate"); }
        }
        private SostUpdate sostUpdate_;
        public SostUpdate SUpdate
        {
            get => sostUpdate_;
            set { sostUpdate_ = value; NotifyPropertyChangedNew("SUpdate"); }
        }
        private int progressUpdate_;
        public int ProgressUpdate
        {
            get => progressUpdate_;
            set { progressUpdate_ = value; NotifyPropertyChangedNew("ProgressUpdate"); }
        }
        private string version_;
        public string Version
        {
            get => version_;
            set { version_ = value; NotifyPropertyChangedNew("Version"); }
        }
        private string version_1;
        public string Version1
        {
            get => version_1;
            set { version_1 = value; NotifyPropertyChangedNew("Version1"); }
        }
        private string new_version_;
        public string NewVersion
        {
            get => new_version_;
            set { new_version_ = value; NotifyPropertyChangedNew("NewVersion"); }
        }

        private System.Windows.Media.Brush backgroundColorMainWindow_;
        public System.Windows.Media.Brush BagroundColorMainWindow
        {
            get => backgroundColorMainWindow_;
            set
            {
                backgroundColorMainWindow_ = value;
                NotifyPropertyChangedNew("BagroundColorMainWindow");
            }
        }
        //записывать уставки?
        private bool isWriteUst_;
        public bool IsWriteUst
        {
            get => isWriteUst_;
            set
            {
                isWriteUst_ = value;
                NotifyPropertyChangedNew("IsWriteUst");
            }
        }
        private uint countDev_;
        /// <summary>
        /// Only the addDevicesData overloads and Clear change this value in this class.
        /// </summary>
        public uint CountDev
        {
            get => countDev_;
            set
            {
                countDev_ = value;
                NotifyPropertyChanged("CountDev");
            }
        }

        private ObservableCollection<DeviceModelView> selectedDevicesData_;
        public ObservableCollection<DeviceModelView> DevicesData
        {
            get => selectedDevicesData_;
            set
            {
                // Replacing the collection raises a notification, but CountDev is not recomputed
                // for the new content.
                selectedDevicesData_ = value;
                NotifyPropertyChanged("DevicesData");
            }
        }
        #endregion

        #region Constructor
        public MainPageModelView()
        {
            // Created before any add, so the addDevicesData overloads can call DevicesData.Add
            // without a null check.
            selectedDevicesData_ = new ObservableCollection<DeviceModelView>();
            // now select first port!

            if (SerialPort.GetPortNames().Length != 0)
            {
                // The first port name returned is preselected. With no ports present, selectedPort
                // stays null.
                selectedPort = SerialPort.GetPortNames().First();
            }

            // Every change reported by NotifierStatic is re-raised under the same property name,
            // so bindings to same-named properties here refresh.
            NotifierStatic.PropertyChanged += (s, e) => NotifyPropertyChanged(e.PropertyName);

            // Узнаем версию
            AssemblyInformationalVersionAttribute attribute = (AssemblyInformationalVersionAttribute)Assembly.GetExecutingAssembly()
                .GetCustomAttributes(typeof(AssemblyInformationalVersionAttribute), false).FirstOrDefault();

            // If the assembly has no informational version attribute, Version1 stays null.
            if (attribute != null)
            {
                Version1 = attribute.InformationalVersion;
            }
        }
        #endregion
        #region Public method

        //добавление объекта и его общая инициализация
        public void addDevicesData(string name, string objectName, int addrMb, string portName, int baudrate, int serialNum, IFastSettingsModelView FSet, bool bitOverheating, bool bitFailure, bool bitWarning, int stopBit = 1, int parity = 0, bool _isCanConnect = false, long mac = 0)
        {
            // The count is raised before the device is built, and each device receives the current
            // IdDevice value cast to uint.
            CountDev++;
            DeviceModelView device = new DeviceModelView(name, objectName, (uint)IdDevice, addrMb, portName, baudrate, serialNum, FSet, bitOverheating, bitFailure, bitWarning, stopBit, parity, _isCanConnect);
            // A nonzero mac marks a Bluetooth device: the port name becomes "BLE", IsNotBle is
            // cleared and connecting is allowed. A zero baud rate or stop bit is defaulted, so
            // baudrate 0 becomes 115200 and stop bit 0 becomes 1.
            if (mac != 0)
            {
                device.DeviceData.Mac = mac;
                device.DeviceData.PortName = "BLE";
                device.DeviceData.IsNotBle = false;
                device.DeviceData.IsCanConnect = true;
                if (device.DeviceData.Baudrate == 0){ device.DeviceData.Baudrate = 115200; }
                if (device.DeviceData.StopBit == 0) { device.DeviceData.StopBit = 1; }
            }
            DevicesData.Add(device);
            MainPageModelView.Logger.Info($"добавлен:{name},a:{addrMb},p:{device.DeviceData.PortName}");
        }
        /// <summary>
        /// Serial-port variant without object name or status bits; it never sets any Bluetooth
        /// fields.
        /// </summary>
        public void addDevicesData(string name, int addrMb, string portName, int baudrate, int serialNum, IFastSettingsModelView FSet, int stopBit = 1, int parity = 0)
        {
            CountDev++;
            DeviceModelView device = new DeviceModelView(name, (uint)IdDevice, addrMb, portName, baudrate, serialNum, FSet, stopBit, parity);
            DevicesData.Add(device);
            MainPageModelView.Logger.Info($"добавлен:{name},a:{addrMb},p:{portName}");
        }
        /// <summary>
        /// Bluetooth variant; the mac and bleName values are handed straight to the DeviceModelView
        /// constructor.
        /// </summary>
        public void addDevicesData(string name, int addrMb, int serialNum, long mac, string bleName, IFastSettingsModelView FSet)
        {
            CountDev++;
            DeviceModelView device = new DeviceModelView(name, (uint)IdDevice, addrMb, serialNum, mac, bleName, FSet);
            DevicesData.Add(device);
            MainPageModelView.Logger.Info($"добавлен:{name},a:{addrMb},bt:{bleName}");
        }

        public void Clear()
        {
            DevicesData.Clear();
            CountDev = 0;
        }

        //первая загрузка уставок для работы
        public bool InitValueUst()
        {
            // No loading is done; the method always reports success.
            return true;
        }

        #endregion

        public string SerialNumber
        {
            get { return Global.SerialNumber; }
            set { Global.SerialNumber = value; NotifyPropertyChanged("SerialNumber"); }
        }
        public string VersionPo
        {
            get { return Global.VersionPo; }
            set { Global.VersionPo = value; NotifyPropertyChanged("VersionPo"); }
        }

        public string DTProductionDevice
        {
            // A zero-tick date is treated as unset and shown as an empty string. Otherwise it is
            // formatted with a two-digit day and month, then a four-digit year, separated by dots.
            get { if (Global.TProductionDevice_.Ticks == 0) return "" ; else return Global.TProductionDevice_.ToString("dd.MM.yyyy"); }
            // The assigned value is ignored; the setter only raises refresh notifications for both
            // names.
            set { NotifyPropertyChanged("ProductionDateTime"); NotifyPropertyChanged("DTProductionDevice");  }
        }

        private bool _isAutoFindMode;
        public bool isAutoFindMode
        {
            get => _isAutoFindMode;
            set => SetProperty(ref _isAutoFindMode, value);
        }

        public delegate bool dEventAuthorization();
        /// <summary>
        /// Must be assigned before startAuthorization is called, because the delegate is invoked
        /// without a null check.
        /// </summary>
        public dEventAuthorization EventAuthorization;

        public bool startAuthorization()
        {
            return EventAuthorization();
        }

        public void NotifierRes()
        {
        }

        public bool IsInitDevice
        {
            get => Global.IsInitDevice;
            set
            {
                Global.IsInitDevice = value;
                NotifyPropertyChanged("IsInitDevice");
            }
        }

        public string current_ConnectionString
        {
            get
            {
                // If a resource key is missing, TryFindResource yields null. A null prefix then
                // leaves just the connection string after concatenation.
                string notActive = (string)Application.Current.TryFindResource("mStrNotActive");
                string prefix = (string)Application.Current.TryFindResource("mStrAddresse");

                // An empty connection string means no active connection, so the not-active text is
                // shown instead.
                if (Global.modbusClient.current_ConnectionString == "") return notActive;
                else return prefix + Global.modbusClient.current_ConnectionString;
            }
            set
            {
                // The value is ignored; assigning anything only makes bindings re-read the getter.
                NotifyPropertyChanged("current_ConnectionString");
            }
        }
        ushort IdDevice;

        public bool IsDeviceWindow
        {
            get => Global.IsDeviceWindow;
            // Writes go to Global without a change notification.
            set => Global.IsDeviceWindow = value;
        }

        public int UD
        {
            get => Global.UD;
            set { Global.UD = value; NotifyPropertyChangedNew("UD"); }
        }

        // мы можем записаывать уставки. СРС и установка даты
        public void RefreshAccessUi()
        {
            NotifyPropertyChangedNew("UD");
            // UD 0 turns writing off and UD 1 or more turns it on, so UD 2 gives true. A negative
            // UD leaves IsWriteUst unchanged.
            if(Global.UD == 0)
            {
                IsWriteUst = false;
            }
            else if (Global.UD >= 1)
            {
                IsWriteUst = true;
            }
        }
        #region property binding
        /// <summary>
        /// 0 - Предварительно (преактивация)
        /// 1 - Активирован
        /// </summary>
        public int ActivationStatus
        {
            get
            {
                return Global.ActivationStatus;
            }
            set
            {
                // No notification is raised here, and ActivationStatusVis is not refreshed by this
                // setter.
                Global.ActivationStatus = value;
            }
        }

        public Visibility ActivationStatusVis
        {
            get
            {
                // Status 0 (pre-activation) shows the element; any other value, such as 1,
                // collapses it.
                if (Global.ActivationStatus == 0) return Visibility.Visible;
                else return Visibility.Collapsed;
            }
        }

        public string TimeDevice
        {
            get => Global.TimeDevice;
            set => Global.TimeDevice = value;
        }

        public bool current_ConnectionIsBluetooth
        {
            get => Global.current_ConnectionIsBluetooth;
            set => Global.current_ConnectionIsBluetooth = value;
        }
        /// <summary>
        /// A new list is built on every read, so it reflects the ports present when the getter
        /// runs.
        /// </summary>
        public List<String> ListPort => new List<string>(SerialPort.GetPortNames());

        /// <summary>
        /// A plain auto-property, so bindings are not notified when it changes.
        /// </summary>
        public string selectedPort { get; set; }

        #endregion
    }
}
