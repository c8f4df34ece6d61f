using Modbus.Utility;
using ModbusLib.Utility.Modbus.Utility;
using System;
using System.Collections.Generic;
using Convert = Modbus.Utility.Convert;

namespace Modbus.MemoryMap.MemoryMapDevice
{
    /// <summary>
    /// Класс, описывающий и получающий данные о журнале
    /// </summary>
    public class JournalListInformation
    {
        /// <summary>
        /// Entry sizes by version: 18 bytes for version 0 (8 time, 2 x, 2 y, 4 size, 2 number), 28
        /// for version 1 (+8 duration, +2 max temperature), 30 for version 4 (+1 reserved, +1
        /// stage).
        /// </summary>
        public static readonly int PictureCountByteJournalEntryVer0 = 16 + 2;
        public static readonly int PictureCountByteJournalEntryVer1 = 16 + 2 + 10;
        public static readonly int PictureCountByteJournalEntryVer4 = 16 + 2 + 10+2;

        /// <summary>
        /// Запись элемента журнала для UX тепловизора
        /// </summary>
        public class JournalEntryInfomations
        {


             /*общие, кроме последних двух полей*/
            public ulong overheatDurationMs;    //uint64_t  uOverheatDurationMs;        длительность перегрева
            /// <summary>
            /// Converted to dateTimeEntry as Unix time (milliseconds from the device); the byte
            /// parser also gives it in seconds to idEntry, the index key of AddData (the picture
            /// methods key on snapshotNum).
            /// </summary>
            public ulong timestampSec;          //uint64_t  uTimestampSec;              момент времени (фактически индекс)
            public System.DateTime dateTimeEntry;

            public ushort x;                    //int16     uSensorType;                // resolution type, in UX is set to 100x100 
            public ushort y;                    //int16     stageIsMask: 1,             // множество стадий, если =0, то структура содержит единственное значение stage
            public int fileSize;                //int32     Temp_fileSize;              // размер файла (в Байтах)
            public short snapshotNum;           //int16     TimeOffsets_uFileNom;       // номер файла снимка
            public ushort maxOverheatT;         //int16     TimeOffsets:6,              // смещения к началу констант
            public byte stage;                  //uint8_t   stage: 7,                   // текущая стадия
            public byte reserved;               //uint8_t   reserved :1;                // резерв
            public bool stageIsMask;            //0x80non x                             //множество стадий, если =0, то структура содержит единственное значение stage

            /// <summary>
            /// The byte parser takes it from timestampSec in seconds, the record's index; AddData
            /// keys on it.
            /// </summary>
            public int idEntry;

            public float t_min;
            public float t_max;
            public float t_avg;
            public short binary;
            public short crc16;

            /// <summary>
            /// Создание записи по известным полям
            /// </summary>
            /// <param name="_dt">Время</param>
            /// <param name="_x">Ширина</param>
            /// <param name="_y">Высота</param>
            /// <param name="_fileSize">Размер информации</param>
            /// <param name="_fileNom">Номер файла с информацией</param>
            public JournalEntryInfomations(ulong _dt, ushort _x, ushort _y, uint _fileSize, ushort _fileNom)
            {
                // dateTimeEntry here uses FromUnixTimeSec, while the byte parser uses
                // FromUnixTime; the two conversions are not interchangeable.
                timestampSec = _dt;
                x = _x;
                y = _y;
                fileSize = (int)_fileSize;
                snapshotNum = (short)_fileNom;

                dateTimeEntry = global::Modbus.Utility.Convert.FromUnixTimeSec((long)timestampSec);
            }


            /// <summary>
            /// Разбор записи журнала
            /// <para>Версия 0: время, ширина, высота, размер файла, номер снимка</para>
            /// <para>Версия 1: длительность перегрева, время, ширина, высота, размер файла, номер снимка, максимальная температура перегрева</para>
            /// <para>Версия 4: как версия 1, а также резерв и стадия</para>
            /// </summary>
            /// <param name="data"></param>
            /// <param name="offset"></param>
            public JournalEntryInfomations(byte[] data, int offset, int TimeZoneOffset, int ver)
            {
                // Version 4 also takes the 28-byte size here although its layout is 30 bytes; the
                // inner check against the version 4 size only looks at data.Length.
                int size = 0;
                if (ver == 0)
                    size = PictureCountByteJournalEntryVer0;
                else
                    size = PictureCountByteJournalEntryVer1;

                // This guard and the next throw, so callers catch around the constructor; the
                // messages print CountByteJournalEntry (28) rather than the size actually checked.
                if (data.Length < size)
                {
                    throw new Exception(String.Format(
                        "Длина данных элемента журнала {0} меньше фиксированной длины {1} ",
                        data.Length,
                        CountByteJournalEntry));
                }

                if (offset + size > data.Length)
                {
                    throw new Exception(String.Format(
                        "Длина максимального смещения {0} больше длины данных {1} ",
                        offset + CountByteJournalEntry,
                        data.Length));
                }


                // Version 4 and above must come before the version 0 test; any other version, 1 to
                // 3 and negatives, falls into the version 1 layout.
                if (ver >= 4)
                {
                    if (data.Length >= JournalListInformation.PictureCountByteJournalEntryVer4)
                    {
                        overheatDurationMs = (ulong)Convert.GetInt64(data, offset);
                        offset += 8;// sizeof(uint64_t);                
                        
                        timestampSec = (ulong)Convert.GetInt64(data, offset);
                        offset += 8; // sizeof(uint64_t);
                      
                        x = (ushort)Convert.getInt16(data, offset);
                        offset += 2; // sizeof(uint16_t);

                        y = (ushort)Convert.getInt16(data, offset);
                        offset += 2; // sizeof(uint16_t);

                        fileSize = Convert.getInt32(data, offset);
                        offset += 4; // sizeof(uint32_t);

                        snapshotNum = Convert.getInt16(data, offset);
                        offset += 2; // sizeof(uint16_t);

                        maxOverheatT = (ushort)Convert.getInt16(data, offset);
                        offset += 2; // sizeof(uint16_t);

                        reserved = data[offset];
                        offset += 1; // sizeof(uint8_t);

                        stage = data[offset];
                        offset += 1; // sizeof(uint8_t);

                        // TimeZoneOffset is accepted but never applied to the timestamp.
                        dateTimeEntry = global::Modbus.Utility.Convert.FromUnixTime((long)timestampSec);
                    }
                }
                else if (ver == 0)
                {
                    if (data.Length >= PictureCountByteJournalEntryVer0)
                    {
                        timestampSec = (ulong)Convert.GetInt64(data, offset);

                        offset += 8; // sizeof(uint64_t);
                        x = (ushort)Convert.getInt16(data, offset);
                        offset += 2; // sizeof(uint16_t);

                        y = (ushort)Convert.getInt16(data, offset);
                        offset += 2; // sizeof(uint16_t);

                        fileSize = Convert.getInt32(data, offset);
                        offset += 4; // sizeof(uint32_t);

                        snapshotNum = Convert.getInt16(data, offset);
                        offset += 2; // sizeof(uint16_t);

                        dateTimeEntry = global::Modbus.Utility.Convert.FromUnixTime((long)timestampSec);
                    }
                }
                else
                {
                    if (data.Length >= PictureCountByteJournalEntryVer1)
                    {

                        overheatDurationMs = (ulong)Convert.GetInt64(data, offset);
                        offset += 8; // uOverheatDurationMs

                        timestampSec = (ulong)Convert.GetInt64(data, offset);
                        offset += 8; // uTimestampSec

                        x = (ushort)Convert.getInt16(data, offset);
                        offset += 2;

                        y = (ushort)Convert.getInt16(data, offset);
                        offset += 2;

                        fileSize = Convert.getInt32(data, offset);
                        offset += 4;

                        snapshotNum = Convert.getInt16(data, offset);
                        offset += 2;

                        maxOverheatT = (ushort)Convert.getInt16(data, offset);
                        offset += 2;

                        dateTimeEntry = global::Modbus.Utility.Convert.FromUnixTime((long)timestampSec);
                    }
                }
                idEntry = (int)(timestampSec / 1000);
            }

            /// <summary>
            /// Размер в байтах записи журнала
            /// </summary>
            public static readonly int CountByteJournalEntry = 28;

            public static readonly int PictureCountByteJournalEntryVer0 = 16 + 2;
            public static readonly int PictureCountByteJournalEntryVer1 = 16 + 2 + 10;
        }

        /// <summary>
        /// Key is idEntry in AddData and snapshotNum in the picture methods; one instance should be
        /// filled by only one kind of reader, or keys collide.
        /// </summary>
        private ObservableConcurrentDictionary<uint, JournalEntryInfomations> _journalList;

        public enum TypeJournal { Termo, Event };

        /// <summary>
        /// Список записей в журнале
        /// </summary>
        public ObservableConcurrentDictionary<uint, JournalEntryInfomations> JournalList { get { return _journalList; } }


        /// <summary>
        /// Размер в байтах записи-заголовка описания журнала
        /// </summary>
        public const uint CountByteJournalHead = 3 * 4;
        /// <summary>
        /// Header of picture journal replies: two 16-bit values.
        /// </summary>
        public const uint PictureCountByteJournalHead = 2 * 2;

        /// <summary>
        /// Returns the 28-byte entry size times the number of entries, or 28 when the list is
        /// empty; the header size assigned first is always overwritten.
        /// </summary>
        public long CountByteJournalList
        {
            get
            {
                long res = CountByteJournalHead;
                if (_journalList == null || _journalList.Keys.Count == 0)
                {
                    res = JournalEntryInfomations.CountByteJournalEntry;
                }
                else
                {
                    res = JournalEntryInfomations.CountByteJournalEntry * _journalList.Keys.Count;
                }

                return res;
            }
        }

        /// <summary>
        /// Какое количество записей получаем
        /// </summary>
        public uint IdStackFromReq { get; internal set; }

        /// <summary>
        /// Какое количество записей получаем
        /// </summary>
        public uint IdStackFromRead { get; internal set; }

        /// <summary>
        /// Количество полученных записей
        /// </summary>
        public uint newRecondCont { get; set; }


        /// <summary>
        /// Количество новых записей в журнале (для инкрементного чтения)
        /// </summary>
        public uint newRecondContAdd { get; internal set; }


        /// <summary>
        /// Смещение текущей записи в данных 
        /// </summary>
        public int newRecondOffset { get; internal set; }


        /// <summary>
        /// Игнорировать журнал        
        /// </summary>
        public bool isNewRecondError { get; internal set; }

        /// <summary>
        /// Количество полученных и запрощенных записей не равно
        /// </summary>
        public bool isRetryError { get; internal set; }

        /// <summary>
        /// Если журнал полон, то массив считывается с конца (т.к. запись старая на начале массива)
        /// </summary>
        public bool isRecFull { get; internal set; }

        /// <summary>
        /// Тип журнала
        /// </summary>
        public TypeJournal JournalType { get; internal set; }

        /// <summary>
        /// Загрузка данных о журнале
        /// </summary>
        public JournalListInformation()
        {
            _journalList = new ObservableConcurrentDictionary<uint, JournalEntryInfomations>();
        }

        /// <summary>
        /// Загрузка данных о журнале
        /// </summary>
        /// <param name="journalType">Тип журнала</param>
        public JournalListInformation(TypeJournal journalType) : this()
        {
            JournalType = journalType;
        }



        /// <summary>
        /// Разбор ответа на запрос журнала семейств устройств Сириус-2, Сириус-Х
        /// </summary>
        /// <param name="data">Данные, полученные из устройства</param>
        /// <param name="offset">Смещение</param>
        /// <param name="correct_IdStackFromReq"></param>
        /// <param name="TimeZoneOffset">Смещение для нужного относительно UTC времени</param>
        /// <param name="ver">Версия записи журнала</param>
        /// <returns></returns>
        public int AddData(byte[] data, int offset, uint correct_IdStackFromReq,
            int TimeZoneOffset, int ver)
        {
            // A null array or an offset past the end sets isNewRecondError and returns 0 as the
            // new offset.
            if (data == null || data.Length < offset)
            {
                Logger.Error("Данные для добавления пустые или смещение {0} больше длины {1}", offset, data?.Length);
                isNewRecondError = true;
                return 0;
            }

            // Entry size by version: 18, 28 for versions 1 to 3, 30 for 4 and above.
            int size = ver == 0 ? PictureCountByteJournalEntryVer0
                : ver >= 4 ? PictureCountByteJournalEntryVer4 : PictureCountByteJournalEntryVer1;

            // Minimum reply is a 12-byte header plus one entry, regardless of offset.
            if (data.Length < CountByteJournalHead + size)
            {
                Logger.Error("Данные для добавления {0} меньше длины {1}", data.Length, CountByteJournalHead + size);
                isNewRecondError = true;
                return 0;
            }

            isNewRecondError = false;
            newRecondOffset = offset;

            // Reply header layout: request id, read id, entry count, 4 bytes each.
            IdStackFromReq = (uint)global::Modbus.Utility.Convert.GetDWordInd(data, newRecondOffset);
            newRecondOffset += 4; // sizeof(uint32_t);

            // Если номер запроса не равен ожидаемому, то запрос нужно повторить
            if (IdStackFromReq != correct_IdStackFromReq)
            {
                isRetryError = true;
                return 0;
            }
            isRetryError = false;

            IdStackFromRead = (uint)global::Modbus.Utility.Convert.GetDWordInd(data, newRecondOffset);
            newRecondOffset += 4; // sizeof(uint32_t);

            newRecondCont = (uint)global::Modbus.Utility.Convert.GetDWordInd(data, newRecondOffset);
            newRecondOffset += 4; // sizeof(uint32_t);

            // Проверяем количество считанных записей журнала и, если нужно, ниже надо сравнить
            // записи с уже считанными и добавить, что добавилось

            // Дополнительный массив для определения, сколько новых значений в журнале, для экономного 
            // чтения инкрементного
            newRecondContAdd = 0;

            // Entries are stepped by the size of their version's layout.
            uint idData = newRecondCont;
            List<JournalEntryInfomations> addList = new List<JournalEntryInfomations>();
            while (idData > 0)
            {
                try
                {
                    JournalEntryInfomations entry = new JournalEntryInfomations(
                        data,
                        newRecondOffset,
                        TimeZoneOffset, ver);
                    Logger.Debug("Получена запись {0} даты {1}", entry.idEntry, entry.dateTimeEntry);

                    // Skips keys already in the journal; duplicates within one reply are both
                    // queued, and the second is dropped by the check in the insert loop.
                    if (!_journalList.ContainsKey((uint)entry.idEntry))
                    {
                        addList.Add(entry);
                        newRecondContAdd++;
                    }
                    newRecondOffset += size;

                }
                catch (Exception e)
                {
                    Logger.Error("Ошибка добавления элемента журнала:{0}", e);
                    isNewRecondError = true;
                    // A parse failure stops the loop but keeps entries already queued; they are
                    // still inserted below.
                    break;
                }
                idData--;
            }

            for (int i = 0; i < addList.Count; ++i)
            {
                int index;

                // When the journal is not full, entries are inserted in reverse reply order; when
                // full, in reply order. AddPictureData uses the opposite choice for the same flag.
                if (!isRecFull)
                {
                    index = addList.Count - 1 - i;
                }
                else
                {
                    index = i;
                }
                JournalEntryInfomations entry = addList[index];
                if (!_journalList.ContainsKey((uint)entry.idEntry))
                {
                    _journalList.Add((uint)entry.idEntry, entry);
                    Logger.Debug("Добавлена запись {0}", entry.idEntry);
                }
            }

            // Offset just past the last entry parsed, so the caller can continue from there.
            return newRecondOffset;
        }

        /// <summary>
        /// Parses one entry at offset and returns its overheat duration, or 0 if the entry is
        /// already known, the data is invalid or parsing fails. Nothing is added to the journal.
        /// </summary>
        public ulong GetLengthOverheat(
            byte[] data, int offset,
            uint correct_IdStackFromReq,
            int TimeZoneOffset, int ver)
        {

            if (data == null || data.Length < offset)
            {
                Logger.Error("Данные для добавления пустые или смещение {0} больше длины {1}", offset, data?.Length);
                isNewRecondError = true;
                return 0;
            }

            // Checks only one 28-byte entry and ignores offset, though the log message quotes
            // header plus entry.
            if (data.Length <  JournalEntryInfomations.CountByteJournalEntry)
            {
                Logger.Error("Данные для добавления {0} меньше длины {1}", data.Length, CountByteJournalHead + JournalEntryInfomations.CountByteJournalEntry);
                isNewRecondError = true;
                return 0;
            }

            isNewRecondError = false;
            newRecondOffset = offset;

            // Дополнительный массив для определения, сколько новых значений в журнале, для экономного 
            // чтения инкрементного
            newRecondContAdd = 0;

            List<JournalEntryInfomations> addList = new List<JournalEntryInfomations>();
            ulong overheatDurationMs = 0;

            try
            {
                JournalEntryInfomations entry = new JournalEntryInfomations(
                    data,
                    newRecondOffset,
                    TimeZoneOffset, ver);
                Logger.Debug("Получена запись {0} даты {1}", entry.idEntry, entry.dateTimeEntry);

                if (!_journalList.ContainsKey((uint)entry.idEntry))
                {
                    addList.Add(entry);

                    overheatDurationMs = entry.overheatDurationMs;
                }
            }
            catch (Exception e)
            {
                Logger.Error("Ошибка добавления элемента журнала:{0}", e);
            }

            return overheatDurationMs;
        }
        /// <summary>
        /// Single-entry variant of AddPictureData that always sizes by the version 0 layout and
        /// only parses; no entry is added to the journal. Returns null only when data is shorter
        /// than offset plus 18.
        /// </summary>
        public short? AddPictureDataFromScan(byte[] data, int offset,
            uint correct_IdStackFromReq,
            uint countToRead,
            ushort StartDataRecordOffset,
            int TimeZoneOffset, int ver)
        {
            int size = PictureCountByteJournalEntryVer0;

            if (data == null)
            {
                Logger.Error("Данные для добавления пустые ");
                isNewRecondError = true;
                return 0;
            }

            if (data.Length < offset)
            {
                Logger.Error("Смещение {0} больше длины {1}", offset, data.Length);
                isNewRecondError = true;
                return 0;
            }

            if (data.Length < offset + size)
            {
                Logger.Error("Данные для добавления {0} меньше длины {1}", data.Length, offset + size);
                isNewRecondError = true;
                return null;
            }

            newRecondOffset = offset;
            // Reads 16 bits right after the 16-byte time and size fields of a version 0 entry, the
            // snapshot number position, into IdStackFromReq; correct_IdStackFromReq is not
            // compared.
            newRecondOffset += 16;

            IdStackFromReq = global::Modbus.Utility.Convert.getUint16(data, newRecondOffset);
            isRetryError = false;

            // считанное количество
            newRecondCont = countToRead;

            // Проверяем количество считанных записей журнала и, если нужно, ниже надо сравнить
            // записи с уже считанными и добавить, что добавилось
            newRecondOffset = offset;

            // Всегда один
            uint idData = countToRead;
            List<JournalEntryInfomations> addList = new List<JournalEntryInfomations>();
            // Returns the snapshot number of the parsed entry if new, otherwise 0; 0 is also
            // returned for null data or bad offset.
            short maxSnapshotNum = 0;
            if (idData > 0)
            {
                try
                {
                    JournalEntryInfomations entry = new JournalEntryInfomations(
                        data,
                        newRecondOffset,
                        TimeZoneOffset, ver);
                    Logger.Debug("Получена запись {0} даты {1}", entry.snapshotNum, entry.dateTimeEntry);

                    if (!_journalList.ContainsKey((uint)entry.snapshotNum))
                    {
                        addList.Add(entry);
                        maxSnapshotNum = entry.snapshotNum;
                    }
                }
                catch (Exception e)
                {
                    Logger.Error("Ошибка добавления элемента журнала:{0}", e);
                    isNewRecondError = true;
                }
            }

            return maxSnapshotNum;
        }

        /// <summary>
        /// Разбор ответа на запрос снимков в стадии 0
        /// </summary>
        /// <param name="data"></param>
        /// <param name="offset"></param>
        /// <param name="correct_IdStackFromReq"></param>
        /// <param name="countToRead"></param>
        /// <param name="StartDataRecordOffset"></param>
        /// <param name="TimeZoneOffset"></param>
        /// <param name="ver"></param>
        /// <returns></returns>
        public short? AddPictureData(byte[] data, int offset, 
            uint correct_IdStackFromReq, 
            uint countToRead,
            ushort StartDataRecordOffset,
            int TimeZoneOffset, int ver)
        {
            int size = 0;
            // Entry size by version: 18, 28 for versions 1 to 3, 30 for 4 and above.
            if (ver == 0)
                size = PictureCountByteJournalEntryVer0;
            else if (ver >= 4)
                size = PictureCountByteJournalEntryVer4;
            else
                size = PictureCountByteJournalEntryVer1;

            if (data == null)
            {
                Logger.Error("Данные для добавления пустые ");
                isNewRecondError = true;
                return 0;
            }

            if (data.Length < offset)
            {
                Logger.Error("Смещение {0} больше длины {1}", offset, data.Length);
                isNewRecondError = true;
                return 0;
            }

            if (data.Length < offset + size)
            {
                Logger.Error("Данные для добавления {0} меньше длины {1}", data.Length, offset + size);
                isNewRecondError = true;
                return null;
            }

            newRecondOffset = offset;
            // Offset of the snapshot number within one entry: 16 for version 0, 24 for versions 1
            // to 3, 26 for version 4 and above.
            if (ver == 0)
                newRecondOffset += 16;
            else if(ver >= 4)
                newRecondOffset += 26;
            else
                newRecondOffset += 24;


            IdStackFromReq = global::Modbus.Utility.Convert.getUint16(data, newRecondOffset);
            isRetryError = false;

            // считанное количество
            newRecondCont = countToRead;

            // Проверяем количество считанных записей журнала и, если нужно, ниже надо сравнить
            // записи с уже считанными и добавить, что добавилось
            newRecondOffset = offset;

            // Unlike GetLengthOverheat and AddPictureDataFromScan, the loop trusts countToRead;
            // only the first entry was length-checked, so later ones may throw and end the loop.
            uint idData = countToRead;
            List<JournalEntryInfomations> addList = new List<JournalEntryInfomations>();
            short maxSnapshotNum = 0;
            while (idData > 0)
            {
                try
                {
                    JournalEntryInfomations entry = new JournalEntryInfomations(
                        data,
                        newRecondOffset,
                        TimeZoneOffset, ver);
                    Logger.Debug("Получена запись {0} даты {1}", entry.snapshotNum, entry.dateTimeEntry);

                    if (!_journalList.ContainsKey((uint)entry.snapshotNum))
                    {
                        addList.Add(entry);
                        // newRecondContAdd is not reset in this method, so it accumulates across
                        // calls until AddData or GetLengthOverheat clears it.
                        newRecondContAdd++;
                        // Holds the number of the last new entry in reply order, which is the
                        // largest only if the device sends entries in ascending order.
                        maxSnapshotNum = entry.snapshotNum;
                    }
                    newRecondOffset += size;


                }
                catch (Exception e)
                {
                    Logger.Error("Ошибка добавления элемента журнала:{0}", e);
                    isNewRecondError = true;
                    break;
                }
                idData--;
            }

            for (int i = 0; i < addList.Count; ++i)
            {
                int index;

                if (isRecFull)
                {
                    index = addList.Count - 1 - i;
                }
                else
                {
                    index = i;
                }
                JournalEntryInfomations entry = addList[index];
                if (!_journalList.ContainsKey((uint)entry.snapshotNum))
                {
                    _journalList.Add((uint)entry.snapshotNum, entry);
                    Logger.Debug("Добавлена запись {0}", entry.snapshotNum);
                }


            }
            // Observers are notified once per call, even when nothing new was added.
            _journalList.NotifyObserversOfChange();
            return maxSnapshotNum;
        }


        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    }
}
