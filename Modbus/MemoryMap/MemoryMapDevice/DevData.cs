namespace Modbus.MemoryMap.MemoryMapDevice
{
    /// <summary>
    /// What a device search learns of one device: its identity, the link it answered on and its
    /// state flags.
    /// </summary>
    public class DevData
    {
        public uint Id { get; set; }
        public string Name { get; set; }
        public string PortName { get; set; }
        public int Baudrate { get; set; }
        public int Parity { get; set; }
        public int StopBit { get; set; } = 1;
        public long Mac { get; set; }
        public uint AddrMb { get; set; }
        public int SerialNum { get; set; }
        public string ObjectName { get; set; } = string.Empty;
        public uint ModeView { get; set; }
        public bool BitWarning { get; set; }
        public bool BitFailure { get; set; }
        public bool BitOverheating { get; set; }
    }

    /// <summary>
    /// DevData of an Iris device, with its rated currents from the fast settings.
    /// </summary>
    public class IrisDevData : DevData
    {
        public uint I1n { get; set; }
        public uint I2n { get; set; }
    }
}
