/*
 * Holds one found device for the device list in one of three forms: a serial Modbus device with
 * port settings, the same with alarm bits that set a search status, or a Bluetooth device
 * identified by MAC and name.
 */
using Zalsaria.Model;

namespace Zalsaria
{
    public class DeviceDataModel
    {
        public DeviceDataModel(string name, uint id, int addrMb, string portName, int baudrate, string imagename, int serialNum, int stopBit = 1, int parity = 0)
        {
            Name = name;
            Id = id;
            ObjectName = "";
            AddrMb = addrMb;
            PortName = portName;
            Baudrate = baudrate;
            SerialNum = serialNum;
            Parity = parity;
            StopBit = stopBit;
            // Serial devices are marked with IsNotBle set to true; only the Bluetooth constructor
            // sets it to false.
            IsNotBle = true;
        }
        public DeviceDataModel(string name, string objectName, uint id, int addrMb, string portName, int baudrate, string imagename, int serialNum,
            bool bitOverheating, bool bitFailure, bool bitWarning, int stopBit = 1, int parity = 0)
        {
            Name = name;
            Id = id;
            ObjectName = objectName;
            AddrMb = addrMb;
            PortName = portName;
            Baudrate = baudrate;
            SerialNum = serialNum;
            Parity = parity;
            StopBit = stopBit;
            IsNotBle = true;
            BitOverheating = bitOverheating;
            BitFailure = bitFailure;
            BitWarning = bitWarning;
            // Status is chosen by priority: failure first, then overheating (Alarm), then warning,
            // otherwise Ok. For example, with both bitOverheating and bitWarning set, the result
            // is Alarm.
            if (bitFailure)
                SearchStatus = DeviceSearchStatus.Failure;
            else if (bitOverheating)
                SearchStatus = DeviceSearchStatus.Alarm;
            else if (bitWarning)
                SearchStatus = DeviceSearchStatus.Warning;
            else
                SearchStatus = DeviceSearchStatus.Ok;
        }
        public DeviceDataModel(string name, uint id, int addrMb, int serialNum, long mac, string bleName)
        {
            Name = name;
            Id = id;
            ObjectName = "";
            AddrMb = addrMb;
            // Bluetooth devices get the fixed port name "BLE" instead of a serial port, and their
            // baud rate, parity and stop bits stay at the type defaults.
            PortName = "BLE";
            SerialNum = serialNum;
            Mac = mac;
            IsNotBle = false;
            BleName = bleName;
        }
        public DeviceDataModel()
        {
            // Matches the stop-bit default of 1 used by the serial constructors.
            StopBit = 1;
        }
        /// <summary>
        /// id прибора
        /// </summary>
        public uint Id { get; set; }
        public string ImageName { get; set; }
        /// <summary>
        /// текст отображаемый в списке 
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// адрес по протоколу модбас
        /// </summary>
        public int AddrMb { get; set; }
        /// <summary>
        /// имя порта прибора
        /// </summary>
        public string PortName { get; set; }
        /// <summary>
        /// скорость обмена
        /// </summary>
        public int Baudrate { get; set; }
        /// <summary>
        /// серийный номер прибора
        /// </summary>
        public int SerialNum { get; set; }
        /// <summary>
        /// Empty for the constructors that take no object name.
        /// </summary>
        public string ObjectName { get; set; }
        /// <summary>
        /// четность обмена
        /// </summary>
        public int Parity { get; set; }
        /// <summary>
        /// стоп биты
        /// </summary>
        public int StopBit { get; set; }
        /// <summary>
        /// MAC прибора для блютуза
        /// </summary>
        public long Mac { get; set; }
        /// <summary>
        /// прибор не блютуз или нет
        /// </summary>
        public bool IsNotBle { get; set; }
        public string BleName { get; set; }
        public bool IsCanConnect { get; set; }

        public bool BitOverheating { get; set; }
        public bool BitFailure { get; set; }
        public bool BitWarning { get; set; }
        /// <summary>
        /// Only the alarm-bit constructor assigns this; the others leave the enum's default value.
        /// </summary>
        public DeviceSearchStatus SearchStatus { get; set; }
    }
}
