/*
 * Runs over the first len bytes of buf one bit at a time, with no lookup table; len 0 returns
 * 0xFFFF, and len must not exceed buf.Length.
 */
namespace Modbus.Utility
{
    /// <summary>
    /// Modbus RTU CRC-16 (polynomial 0xA001, initial value 0xFFFF).
    /// </summary>
    public class Crc
    {
        public ushort crc16(byte[] buf, uint len)
        {
            ushort crc = 0xFFFF;
            for (uint i = 0; i < len; i++)
            {
                // Each byte is folded into the low byte of crc, then eight right shifts follow,
                // and the reversed polynomial is applied whenever a 1 bit falls out.
                crc ^= buf[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    if ((crc & 1) != 0)
                        crc = (ushort)((crc >> 1) ^ 0xA001);
                    else
                        crc >>= 1;
                }
            }
            return crc;
        }
    }
}
