using System;
using System.IO;
using System.Threading.Tasks;

namespace Zalsaria.Utilites
{
    /// <summary>
    /// Вспомогательные функции: время устройства, руководство по эксплуатации
    /// </summary>
    public static class Utilites
    {
        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0);

        /// <summary>
        /// The device sends its offset in minutes as an unsigned register; values above 32767 are
        /// negative offsets and are corrected in place (65476 becomes -60).
        /// </summary>
        private static int CorrectOffset(ref int timeZoneOffset)
        {
            if (timeZoneOffset > short.MaxValue)
                timeZoneOffset -= 0x10000;
            return timeZoneOffset;
        }

        /// <summary>
        /// Время устройства (UTC) в местное время устройства
        /// </summary>
        public static DateTime TimeZoneCorrection(DateTime dateTime, ref int timeZoneOffset)
        {
            return dateTime.AddMinutes(CorrectOffset(ref timeZoneOffset));
        }

        public static int TimeZoneCorrectionInt(int seconds, ref int timeZoneOffset)
        {
            return seconds + CorrectOffset(ref timeZoneOffset) * 60;
        }

        public static long TimeZoneCorrectionLong(long seconds, ref int timeZoneOffset)
        {
            return seconds + CorrectOffset(ref timeZoneOffset) * 60L;
        }

        public static long DateTimeToUnixTimestamp(DateTime dateTime)
        {
            return (long)(dateTime - UnixEpoch).TotalSeconds;
        }

        /// <summary>
        /// Дата в unix-секундах (для фильтра журнала по периоду)
        /// </summary>
        public static long ConvertDateTimeTo(this DateTime dateTime)
        {
            return DateTimeToUnixTimestamp(dateTime);
        }

        public static DateTime StartOfDay(DateTime dateTime)
        {
            return dateTime.Date;
        }

        public static DateTime EndOfDay(DateTime dateTime)
        {
            return dateTime.Date.AddDays(1).AddTicks(-1);
        }

        /// <summary>
        /// Куда сохраняется руководство: Документы\ZALSARIA
        /// </summary>
        public static string GetZalsariaManualPath()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "ZALSARIA");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "Rukovodstvo-po-ekspluatatsii-Zalsaria.pdf");
        }

        /// <summary>
        /// Downloads url to path off the UI thread, then calls then(ok, error) on that thread. The
        /// file is written under a temporary name first, so a failed download leaves no broken
        /// file at path.
        /// </summary>
        public static void DownloadManualThen(string url, string path, int timeout, Action<bool, Exception> then)
        {
            Task.Run(() =>
            {
                string tmp = path + ".tmp";
                try
                {
                    using (WebClientWithTimeout webClient = new WebClientWithTimeout(timeout))
                    {
                        webClient.DownloadFile(url, tmp);
                    }
                    File.Copy(tmp, path, true);
                    File.Delete(tmp);
                    then?.Invoke(true, null);
                }
                catch (Exception ex)
                {
                    try { File.Delete(tmp); } catch { }
                    then?.Invoke(false, ex);
                }
            });
        }
    }
}
