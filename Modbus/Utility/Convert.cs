using System;

namespace Modbus.Utility
{
    /// <summary>
    /// Byte and word orders of the device. A register is big-endian on the wire; a 32-bit value
    /// in registers has its low register first. The device's own records (journal, files,
    /// function 65 parameters) are little-endian ("Ind").
    /// </summary>
    public static class Convert
    {
        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static ushort GetWord(byte hi, byte lo)
        {
            return (ushort)((hi << 8) | lo);
        }

        public static ushort GetWord(byte[] buf, int offset)
        {
            return GetWord(buf[offset], buf[offset + 1]);
        }

        /// <summary>
        /// Two registers, low register first. A buffer with one register gives its word; null
        /// gives 0.
        /// </summary>
        public static int GetDWord(byte[] buf, int offset)
        {
            return (int)GetWord32(buf, offset);
        }

        public static uint GetWord32(byte[] buf, int offset)
        {
            if (buf == null || buf.Length < offset + 2)
                return 0;
            uint lo = GetWord(buf, offset);
            uint hi = buf.Length >= offset + 4 ? GetWord(buf, offset + 2) : 0u;
            return (hi << 16) | lo;
        }

        /// <summary>
        /// The registers of a 32-bit value: { low word, high word }.
        /// </summary>
        public static ushort[] GetWords(uint val)
        {
            return new ushort[] { (ushort)(val & 0xFFFF), (ushort)(val >> 16) };
        }

        public static ushort[] GetDWord(uint val)
        {
            return GetWords(val);
        }

        public static ushort[] GetDWord(float val)
        {
            return GetWords(BitConverter.SingleToUInt32Bits(val));
        }

        public static float GetFloat(byte[] buf, int offset)
        {
            return BitConverter.UInt32BitsToSingle(GetWord32(buf, offset));
        }

        /// <summary>
        /// Eight bytes as four registers, low register first.
        /// </summary>
        public static ulong GetDDWord(byte[] buf, int offset)
        {
            return ((ulong)GetWord32(buf, offset + 4) << 32) | GetWord32(buf, offset);
        }

        public static byte[] GetByte(int val)
        {
            return BitConverter.GetBytes(val);
        }

        public static byte[] GetByte(uint val)
        {
            return BitConverter.GetBytes(val);
        }

        public static byte[] GetByte(ushort val)
        {
            return BitConverter.GetBytes(val);
        }

        /// <summary>
        /// Swaps the bytes of each register, so that bit n of the registers is bit n%8 of byte n/8.
        /// </summary>
        public static byte[] GetByteModbus(byte[] buf)
        {
            byte[] res = new byte[buf.Length];
            for (int i = 0; i + 1 < buf.Length; i += 2)
            {
                res[i] = buf[i + 1];
                res[i + 1] = buf[i];
            }
            if (buf.Length % 2 != 0)
                res[buf.Length - 1] = buf[buf.Length - 1];
            return res;
        }

        /// <summary>
        /// Reverses the whole buffer: registers that hold a value high register first become a
        /// little-endian value.
        /// </summary>
        public static byte[] GetByteModbusInvert(byte[] buf)
        {
            byte[] res = (byte[])buf.Clone();
            Array.Reverse(res);
            return res;
        }

        public static byte[] GetInt16(short val)
        {
            return new byte[] { (byte)(val >> 8), (byte)val };
        }

        public static short GetInt16(byte[] buf, int offset)
        {
            return (short)GetWord(buf, offset);
        }

        public static int GetDWordInd(byte[] buf, int offset)
        {
            return BitConverter.ToInt32(buf, offset);
        }

        public static long GetDDWordInd(byte[] buf, int offset)
        {
            return BitConverter.ToInt64(buf, offset);
        }

        public static long GetInt64(byte[] buf, int offset)
        {
            return BitConverter.ToInt64(buf, offset);
        }

        public static short getInt16(byte[] buf, int offset)
        {
            return BitConverter.ToInt16(buf, offset);
        }

        public static ushort getUint16(byte[] buf, int offset)
        {
            return BitConverter.ToUInt16(buf, offset);
        }

        public static int getInt32(byte[] buf, int offset)
        {
            return BitConverter.ToInt32(buf, offset);
        }

        public static DateTime FromUnixTime(long milliseconds)
        {
            return UnixEpoch.AddMilliseconds(milliseconds);
        }

        public static DateTime FromUnixTimeSec(long seconds)
        {
            return UnixEpoch.AddSeconds(seconds);
        }

        public static DateTime FromUnixTimeSec(ulong seconds)
        {
            return UnixEpoch.AddSeconds(seconds);
        }
    }
}
