/*
 * Holds one file's identifier, size and timestamp. It is filled either by parsing a device reply
 * buffer or directly from known values.
 */
using Convert = Modbus.Utility.Convert;

namespace Modbus.MemoryMap.MemoryMapDevice
{
    public class FileInfomations
    {
        public byte id;                    // Идентификатор файла

        public uint sizeFile;              // Размер файла

        public System.DateTime dateTimeFile;

        public FileInfomations()
        { }

        public FileInfomations(byte[] data)
        {
            // The buffer must hold at least 1 + 4 + 8 = 13 bytes. A null or shorter buffer leaves
            // every field at its default.
            if (data != null && data.Length >= 1 + 4 + 8)
            {
                id = data[0];
                sizeFile = (uint)Convert.GetDWordInd(data, 1);
            }
        }

        public FileInfomations(byte id, uint sizeFile, System.DateTime dateTimeFile)
        {
            this.id = id;
            this.sizeFile = sizeFile;
            this.dateTimeFile = dateTimeFile;
        }
    }
}
