using System;
using System.Text;

namespace Modbus.Utility
{
    /// <summary>
    /// Кодирование/декодирование текстовых полей в регистрах устройства.
    /// Кодировка — windows-1251 (Кириллица). Для английских текстов она
    /// ASCII-совместима.
    /// </summary>
    public static class DeviceStringCodec
    {
        /// <summary>
        /// Code page 1251. Characters outside it are replaced by the encoder.
        /// </summary>
        private static readonly Encoding Cp1251 = CodePagesEncodingProvider.Instance.GetEncoding(1251);

        /// <summary>
        /// Упаковать строку в буфер ровно maxBytes байт.
        /// </summary>
        public static byte[] Pack(string value, int maxBytes)
        {
            if (maxBytes <= 0)
                throw new ArgumentOutOfRangeException("maxBytes");


            // The buffer is zero-filled, so short strings are padded with zeros and null or empty
            // input gives all zeros.
            byte[] buf = new byte[maxBytes];
            if (string.IsNullOrEmpty(value))
                return buf;
            byte[] src = Cp1251.GetBytes(value);
            // Longer text is cut at maxBytes, with no terminating zero.
            int copyLen = src.Length < maxBytes ? src.Length : maxBytes;
            Array.Copy(src, buf, copyLen);
            return buf;
        }
        /// <summary>
        /// Упаковать строку по регистрам Modbus (2 байта в регистр).
        /// </summary>
        public static ushort[] PackToRegisters(string value, int maxBytes)
        {
            byte[] packed = Pack(value, maxBytes);
            // An odd maxBytes drops the last byte. For maxBytes=5, only 2 registers are produced.
            ushort[] regs = new ushort[maxBytes / 2];
            for (int i = 0; i < regs.Length; i++)
                regs[i] = Convert.GetWord(packed[i * 2 + 1], packed[i * 2]);
            return regs;
        }

        public static string Unpack(byte[] data)
        {
            if (data == null || data.Length == 0)
                return string.Empty;
            int len = 0;
            // The text ends at the first zero byte, or at the end of the array when there is none.
            while (len < data.Length && data[len] != 0x00)
                len++;
            if (len == 0)
                return string.Empty;

            return Cp1251.GetString(data, 0, len);
        }

        /// <summary>
        /// Собрать строку из N 32-битных регистров устройства.
        /// </summary>
        public static string UnpackFromDwords(params uint[] dwords)
        {
            if (dwords == null || dwords.Length == 0)
                return string.Empty;
            byte[] buf = new byte[dwords.Length * 4];
            for (int i = 0; i < dwords.Length; i++)
                Buffer.BlockCopy(BitConverter.GetBytes(dwords[i]), 0, buf, i * 4, 4);
            return Unpack(buf);
        }
    }
}
