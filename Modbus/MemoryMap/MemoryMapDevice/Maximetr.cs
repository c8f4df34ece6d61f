/*
 * Parses one 16-byte maximeter record from a device buffer, starting at the given offset: a
 * secondary float, then a primary float, then an 8-byte value converted as Unix seconds into
 * dateTime.
 */
using Modbus.Utility;
using System;
using Convert = Modbus.Utility.Convert;

namespace Modbus.MemoryMap.MemoryMapDevice
{
    public class Maximetr
    {
        public const uint CountByteMaxim = 16;

        public float primaryVal;

        public float secondaryVal;

        public DateTime dateTime;


        public Maximetr(byte[] data, int offset)
        {
            // A buffer shorter than 16 bytes leaves both values at zero and dateTime at its
            // default.
            if (data.Length >= CountByteMaxim)
            {
                secondaryVal = Convert.GetFloat(data, offset);
                offset += 4; // sizeof(float);

                primaryVal = Convert.GetFloat(data, offset);
                offset += 4; // sizeof(float);

                ulong date = Convert.GetDDWord(data, offset);
                dateTime = Convert.FromUnixTimeSec(date);
            }
        }
    }
}
