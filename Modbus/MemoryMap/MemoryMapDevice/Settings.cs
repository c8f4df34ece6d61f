/*
 * Describes one device setting: its Modbus address, the range Min to Max, Step and Divider, plus
 * group, byte width and access levels. The IIvaUst lookups return it.
 */
namespace Modbus.MemoryMap.MemoryMapDevice
{
    public class Settings
    {
        /// <summary>
        /// Starts at 0xFFFF; the constructor never sets it.
        /// </summary>
        public uint groupID { get; set; } = 0xFFFF;

        public uint byteSize { get; set; } = 2;

        /// <summary>
        /// Divider is 1 when omitted. Values are stored as given, with no range checks.
        /// </summary>
        public Settings(ushort addrMb, uint min, uint max, uint step, uint divider=1)
        {
            Divider = divider;
            Min = min;
            Max = max;
            Step = step;
            AddrMb = addrMb;
        }

        /// <summary>
        /// Делитель
        /// </summary>
        public uint Divider { get; set; }

        /// <summary>
        /// Минимальное значение
        /// </summary>
        public uint Min { get; set; }

        /// <summary>
        /// Максимальное значение
        /// </summary>
        public uint Max{ get; set; }

        /// <summary>
        /// Шаг
        /// </summary>
        public uint Step { get; set; }


        /// <summary>
        /// Адрес по Модбасу
        /// </summary>
        public ushort AddrMb{ get; set; }


        /// <summary>
        /// Both access levels start at 0 unless assigned.
        /// </summary>
        public uint accessWriteLevel { get; set; }
        public uint accessReadLevel { get; set; }
    }
}
