using System;
using System.Collections.Generic;
using Convert = Modbus.Utility.Convert;

namespace Modbus.MemoryMap.MemoryMapDevice
{
    /// <summary>
    /// Header record of one oscillogram, 21 bytes: 8 date, 4 duration, 4 size, 1 reason, 2 number,
    /// plus 2 bytes the parser does not read.
    /// </summary>
    public class OscillInfomations
    {
        /// <summary>
        /// Размер в байтах записи-заголовка осциллограммы
        /// </summary>
        public const uint CountByteOscillograms = 21;


        /// <summary>
        /// Размер осциллограммы
        /// </summary>
        public uint sizeFile;

        /// <summary>
        /// Время осциллограммы
        /// </summary>
        public uint durationOsc;

        /// <summary>
        /// Дата осциллограммы
        /// </summary>
        public System.DateTime dateTimeFile;

        /// <summary>
        /// Номер осциллограммы
        /// </summary>
        public ushort oscNum;

        /// <summary>
        /// Причина осциллограммы
        /// </summary>
        private ReasonPuskOsc reason;
        
        /// <summary>
        /// Описание причины осциллограммы
        /// </summary>
        public string reasonStr;

        /// <summary>
        /// Сопоставление причины и её описания
        /// </summary>
        private Dictionary<ReasonPuskOsc, string> ReasonList = new Dictionary<ReasonPuskOsc, string> 
        {
            { ReasonPuskOsc.REASON_manual_start, "Ручной пуск " },
            { ReasonPuskOsc.REASON_max_i, "Пусковой орган MAX_I_OSC " },
            { ReasonPuskOsc.REASON_min_i, "Пусковой орган MIN_I_OSC " },
            { ReasonPuskOsc.REASON_max_3i0, "Пусковой орган MAX_3I0_OSC " },
            { ReasonPuskOsc.REASON_max_u, "Пусковой орган MAX_U_OSC " },
            { ReasonPuskOsc.REASON_min_u, "Пусковой орган MIN_U_OSC " },
            { ReasonPuskOsc.REASON_max_3u0, "Пусковой орган MAX_3U0_OSC" },
            { ReasonPuskOsc.REASON_do, "Дискретный выход" },
        };

        public OscillInfomations()
        { }

        /// <summary>
        /// Разбор записи-заголовка осциллограммы
        /// </summary>
        /// <param name="data"></param>
        /// <param name="offset"></param>
        public OscillInfomations(byte[] data, int offset)
        {
            // The length check ignores offset, so a non-zero offset near the end of a 21-byte
            // buffer can still read past the array.
            if (data.Length >= CountByteOscillograms)
            {
                long date = Convert.GetDDWordInd(data, offset);
                dateTimeFile = Convert.FromUnixTime(date);
                offset += 8; // sizeof(uint64_t);

                durationOsc = (uint)Convert.GetDWordInd(data, offset);
                offset += 4; //  sizeof(uint32_t);

                sizeFile = (uint)Convert.GetDWordInd(data, offset);
                offset += 4; //  sizeof(uint32_t);

                // A reason byte that is not a key in ReasonList leaves reasonStr null.
                reason = (ReasonPuskOsc)(uint)data[offset];
                ReasonList.TryGetValue(reason, out reasonStr);
                offset += 1; // sizeof(uint8_t);

                // Number is read at offset 17, so the record uses 19 of the 21 bytes counted by
                // CountByteOscillograms.
                oscNum = Convert.GetWord(data, offset);
                offset += 2; // sizeof(uint16_t);
            }
        }

        public OscillInfomations(uint sizeFile, uint durationOsc, System.DateTime dateTimeFile)
        {
            this.sizeFile = sizeFile;
            this.durationOsc = durationOsc;
            this.dateTimeFile = dateTimeFile;
        }
    }
}
