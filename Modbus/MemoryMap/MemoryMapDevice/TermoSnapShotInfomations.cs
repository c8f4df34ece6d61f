using System;
using Convert = Modbus.Utility.Convert;

namespace Modbus.MemoryMap.MemoryMapDevice
{
    /// <summary>
    /// Класс сохраняет информацию для одного снимка от тепловизора
    /// </summary>
    public class TermoSnapShotInfomations
    {
        /// <summary>
        /// Размер в байтах записи-заголовка снимка тепловизора
        /// </summary>
        public const uint CountByteTermoSnapShot = 18;


        /// <summary>
        /// Present only in the non-version-1 layout, where it is the first 8 bytes of the header.
        /// </summary>
        public ulong lengthOverheat; // Длина перегрева
        
        /// <summary>
        /// Интервал температуры
        /// <para>Знак температуры</para>
        /// </summary>
        public int SignPosTemp { get; set; }

        /// <summary>
        /// Дата снимка
        /// </summary>
        public System.DateTime dateTimeFile; // время снимка

        /// <summary>
        /// Высота снимка
        /// </summary>
        public ushort sizeHeigh;
        /// <summary>
        /// Ширина снимка
        /// </summary>
        public ushort sizeWeight;

        /// <summary>
        /// Размер файла снимка
        /// </summary>
        public uint sizeFile;

        /// <summary>
        /// Номер снимка
        /// </summary>
        public ushort oscNum;

        public ushort maxTempOverheat;

        public TermoSnapShotInfomations()
        { }

        /// <summary>
        /// Разбор записи-заголовка фотографии
        /// </summary>
        /// <param name="data"></param>
        /// <param name="offset"></param>
        public TermoSnapShotInfomations(byte[] data, int offset, int ver)
        {
            // Version 1 reads 18 bytes (8 date, 2, 2, 4 size, 2 number); any other version reads
            // 28 bytes (8 overheat, 8 date, 2, 2, 4, 2, 2). A header that does not fit after offset
            // is not parsed.
            if (data.Length >= offset + (ver == 1 ? CountByteTermoSnapShot : 28))
            {
                if (ver == 1)
                {
                    long date = Convert.GetDDWordInd(data, offset);
                    dateTimeFile = Convert.FromUnixTime(date);
                    offset += 8; // sizeof(uint64_t);

                    sizeHeigh = Convert.GetWord(data, offset);
                    offset += 2; // sizeof(uint16_t);

                    sizeWeight = Convert.GetWord(data, offset);
                    offset += 2; // sizeof(uint16_t);

                    sizeFile = (uint)Convert.GetDWordInd(data, offset);
                    offset += 4;

                    oscNum = Convert.GetWord(data, offset);
                    offset += 2; // sizeof(uint16_t);
                }
                else
                {
                    // Read with GetDDWord, unlike the date below, which uses GetDDWordInd; the two
                    // readers are not interchangeable for 8-byte fields.
                    lengthOverheat = Convert.GetDDWord(data, offset);
                    offset += 8; // sizeof(uint64_t);

                    long date = Convert.GetDDWordInd(data, offset);
                    dateTimeFile = Convert.FromUnixTime(date);
                    offset += 8; // sizeof(uint64_t);

                    sizeHeigh = Convert.GetWord(data, offset);
                    offset += 2; // sizeof(uint16_t);

                    sizeWeight = Convert.GetWord(data, offset);
                    offset += 2; // sizeof(uint16_t);

                    sizeFile = (uint)Convert.GetDWordInd(data, offset);
                    offset += 4;

                    oscNum = Convert.GetWord(data, offset);
                    offset += 2; // sizeof(uint16_t);

                    // Only the longer layout carries the maximum overheat temperature; with
                    // version 1 it stays 0.
                    maxTempOverheat = Convert.GetWord(data, offset);
                    offset += 2; // sizeof(uint16_t);
                }
            }
        }

        public TermoSnapShotInfomations(uint sizeFile, ushort oscNum, System.DateTime dateTimeFile)
        {
            this.sizeFile = sizeFile;
            this.oscNum = oscNum;
            this.dateTimeFile = dateTimeFile;
        }
    }
}
