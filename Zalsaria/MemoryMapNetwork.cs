using Modbus.ModbusClient;

namespace Zalsaria
{
    /// <summary>
    /// Идентификаторы карт памяти для GetMemMap
    /// </summary>
    public static class MemoryMapNetwork
    {
        public static readonly DeviceId broadcastID = DeviceId.BROADCAST;
    }
}
