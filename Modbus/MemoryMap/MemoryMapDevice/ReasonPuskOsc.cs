namespace Modbus.MemoryMap.MemoryMapDevice
{
    /// <summary>
    /// Причина пуска осциллограммы, как её пишет устройство (один байт записи).
    /// </summary>
    public enum ReasonPuskOsc
    {
        REASON_manual_start,
        REASON_max_i,
        REASON_min_i,
        REASON_max_3i0,
        REASON_max_u,
        REASON_min_u,
        REASON_max_3u0,
        REASON_do
    }
}
