using System.IO.Ports;
using Modbus.MemoryMap;
using Modbus.MemoryMap.MemoryMapDevice;
using NLog;
using Transport;

namespace Modbus.ModbusClient
{
    /// <summary>
    /// Which device a call means. The app works with one device at a time, so every id gives the
    /// map of the connected device.
    /// </summary>
    public enum DeviceId
    {
        NOTHING = -1,
        BROADCAST = 0,
        None,
        Current,
        Selected,
        MasterDevice,
        v9,
        ID_VEPRJ
    }

    /// <summary>
    /// The app's way to the device: it opens links, checks that a device answers, and hands out the
    /// memory map of the device on the link in use.
    /// </summary>
    public class ModbusClient
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The device the app works with, as passed to GetMemMap. SelectMemMap sets it.
        /// </summary>
        public static DeviceId DeviceId { get; set; } = DeviceId.Current;

        /// <summary>
        /// Not null: before a link is set it is a Zalsaria map whose requests return null.
        /// </summary>
        private MMBaseDevice memMap = new MMZalsaria();

        public MMBaseDevice GetMemMap()
        {
            return memMap;
        }

        public MMBaseDevice GetMemMap(DeviceId id)
        {
            return memMap;
        }

        public void SelectMemMap(DeviceId id)
        {
            DeviceId = id;
        }

        /// <summary>
        /// The link in use as text, or "" when none is open.
        /// </summary>
        public string current_ConnectionString
        {
            get { return memMap.modbusTransport.SerialIsOpen() ? memMap.modbusTransport.ToString() : ""; }
        }

        /// <summary>
        /// A serial link with the given settings, or for "BLE" (or no port name) with a MAC, a
        /// Bluetooth LE link. The link is not opened here.
        /// </summary>
        public static ITransport GetTrasport(string portName, int baudrate = 115200, int stopBits = 1, int parity = 0, long mac = 0)
        {
            if ((portName == null || portName == "BLE") && mac != 0)
            {
                return new BleTransport((ulong)mac);
            }
            if (string.IsNullOrEmpty(portName))
            {
                return null;
            }
            SerialPort port = new SerialPort(portName, baudrate, (Parity)parity, 8, (StopBits)stopBits);
            port.ReadTimeout = 1000;
            port.WriteTimeout = 1000;
            return new SerialTransport(port);
        }

        /// <summary>
        /// Opens the link if needed and reads the device id at addr; true when a device answers.
        /// The link is closed again when nothing answers.
        /// </summary>
        public bool CheckDevice(int addr, ref ITransport transport)
        {
            bool found = ReadId(addr, transport) != null;
            if (!found)
            {
                transport?.Disconnect();
            }
            return found;
        }

        public bool CheckDevice(string portName, int addr, int baudrate, int stopBits, int parity)
        {
            ITransport transport = GetTrasport(portName, baudrate, stopBits, parity);
            bool found = CheckDevice(addr, ref transport);
            transport?.Disconnect();
            return found;
        }

        /// <summary>
        /// The data of the device at addr, or null when nothing answers or its kind is unknown.
        /// The link stays as it is.
        /// </summary>
        public DevData CheckDeviceAndGetData(ITransport transport, byte addr)
        {
            MMBaseDevice map = MapFor(ReadId(addr, transport));
            if (map == null)
            {
                return null;
            }
            Bind(map, addr, transport);
            return map.GetDeviceData();
        }

        public DevData CheckDeviceAndGetData(string portName, int addr, int baudrate, int stopBits, int parity)
        {
            ITransport transport = GetTrasport(portName, baudrate, stopBits, parity);
            DevData dev = CheckDeviceAndGetData(transport, (byte)addr);
            transport?.Disconnect();
            return dev;
        }

        /// <summary>
        /// Makes the link and address the ones GetMemMap's map talks to. The map follows the kind
        /// of device that answers; with no answer the current kind stays.
        /// </summary>
        public void SetHandlePort(int addr, ref ITransport transport)
        {
            MMBaseDevice map = MapFor(ReadId(addr, transport)) ?? memMap;
            Bind(map, addr, transport);
            memMap = map;
            Logger.Info("Подключение: " + current_ConnectionString);
        }

        public void SetHandlePort(string portName, int addr, int baudrate, int stopBits, int parity, long mac)
        {
            ITransport transport = GetTrasport(portName, baudrate, stopBits, parity, mac);
            SetHandlePort(addr, ref transport);
        }

        /// <summary>
        /// One exchange with the connected device.
        /// </summary>
        public byte[] SendRequest(MB_Functions function, ushort addr, int count, ushort[] val)
        {
            return memMap.modbusTransport.SendRequest(function, addr, count, val);
        }

        private static ushort? ReadId(int addr, ITransport transport)
        {
            if (transport == null || (!transport.IsConnected() && !transport.Connect()))
            {
                return null;
            }
            return MMBaseDevice.GetId(transport, (uint)addr);
        }

        private static MMBaseDevice MapFor(ushort? id)
        {
            MMBaseDevice[] maps = { new MMZalsaria(), new MMIris(), new MMLutik() };
            foreach (MMBaseDevice map in maps)
            {
                if (id.HasValue && map.IdDevice == id.Value)
                {
                    return map;
                }
            }
            return null;
        }

        private static void Bind(MMBaseDevice map, int addr, ITransport transport)
        {
            map.modbusTransport.SetSerial(transport, (uint)addr);
            map.modbusTransport.IsExchange = transport != null && transport.IsConnected();
        }
    }
}
