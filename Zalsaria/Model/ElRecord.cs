using System;

namespace Zalsaria.Model
{
    /// <summary>
    /// Запись журнала событий /s/el (32 байта)
    /// </summary>
    public class ElRecord
    {
        public const int Size = 32;

        public uint RecordNum { get; set; }         // номер записи
        public uint DateTimeSec { get; set; }       // время события, unix-секунды
        public EventType Type { get; set; }         // код события

        /// <summary>
        /// Текст записи для списка и отчета
        /// </summary>
        public string Event
        {
            get
            {
                string name;
                switch (Type)
                {
                    case EventType.SkipEvents: name = "Пропущенные события"; break;
                    case EventType.PowerOff: name = "Пропадание питания"; break;
                    case EventType.PowerOn: name = "Подача питания"; break;
                    case EventType.SetTime: name = "Установка времени"; break;
                    case EventType.SetDi: name = "Смена состояния входа"; break;
                    case EventType.ResetByModbus: name = "Сброс ошибки по Modbus"; break;
                    case EventType.ResetBy101: name = "Сброс по протоколу 101"; break;
                    case EventType.ChangeSettings: name = "Изменение настроек"; break;
                    default: name = "Событие " + (int)Type; break;
                }
                return Modbus.Utility.Convert.FromUnixTimeSec(Utilites.Utilites.TimeZoneCorrectionLong(DateTimeSec, ref Global.TimeZoneOffset)).ToString("dd.MM.yyyy HH:mm:ss") + "  " + name;
            }
        }

        /// <summary>
        /// Little-endian: record number (4 bytes), time (4 bytes), event code (2 bytes); the rest of
        /// the 32 bytes is not shown.
        /// </summary>
        public void FromByteArray(byte[] data, int offset)
        {
            if (data == null || offset + 10 > data.Length)
                return;
            RecordNum = BitConverter.ToUInt32(data, offset);
            DateTimeSec = BitConverter.ToUInt32(data, offset + 4);
            Type = (EventType)BitConverter.ToUInt16(data, offset + 8);
        }
    }
}
