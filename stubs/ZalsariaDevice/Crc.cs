// Stand-in for the Zalsaria field device (hardware, not rebuilt): the Modbus RTU CRC-16.
namespace ZalsariaStandIn
{
    /// <summary>
    /// Modbus RTU CRC-16: polynomial 0xA001 (reflected 0x8005), initial value 0xFFFF. On the wire
    /// it follows the frame low byte first.
    /// </summary>
    public static class Crc
    {
        public static ushort Compute(byte[] buf, int offset, int count)
        {
            ushort crc = 0xFFFF;
            for (int i = offset; i < offset + count; i++)
            {
                crc ^= buf[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    if ((crc & 1) != 0)
                    {
                        crc = (ushort)((crc >> 1) ^ 0xA001);
                    }
                    else
                    {
                        crc >>= 1;
                    }
                }
            }
            return crc;
        }

        /// <summary>
        /// True when the last two of the length bytes from offset are the CRC of the bytes before
        /// them, low byte first.
        /// </summary>
        public static bool Check(byte[] buf, int offset, int length)
        {
            if (length < 4)
            {
                return false;
            }
            ushort crc = Compute(buf, offset, length - 2);
            return buf[offset + length - 2] == (byte)(crc & 0xFF) && buf[offset + length - 1] == (byte)(crc >> 8);
        }

        /// <summary>
        /// Writes the CRC of the first count bytes into buf[count] and buf[count + 1].
        /// </summary>
        public static void Append(byte[] buf, int count)
        {
            ushort crc = Compute(buf, 0, count);
            buf[count] = (byte)(crc & 0xFF);
            buf[count + 1] = (byte)(crc >> 8);
        }
    }
}
