/*
 * Writes Modbus log text into one folder per day under the user's Personal folder, and prunes
 * older day folders when a new day's folder is first created. All three methods build the same
 * dated folder path. If that folder is missing, they create its parent folders, delete every
 * subfolder except today's and yesterday's, and then create today's folder. WriteLine appends
 * lines to an hourly file that has no port in its name, Write appends raw text to a per-port file,
 * and StartNew empties that per-port file. WriteLine and StartNew run inside a lock on the
 * ModbusLogger type object.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Timers;
using System.Security.Cryptography;
using System.IO.Ports;
using NLog;
using System.Resources;

namespace Utility
{
    public class ModbusLogger
    {
        public static void WriteLine(string message)
        {
            // Locking the type object keeps WriteLine and StartNew calls in this process from
            // overlapping their pruning and file writes.
            lock (typeof(ModbusLogger))
            {

                var GetPath = System.Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                // The date comes from ToShortDateString, so the folder name follows the current
                // culture's short date format; slashes become dots so that it stays one folder.
                var LogDirectory = GetPath + "\\ZALSARIA\\Logs\\" + DateTime.Now.ToShortDateString().Replace('/', '.') + "\\";

                // Pruning runs only when today's folder does not exist yet, which is the first
                // call on a new day or the first call ever.
                if (!Directory.Exists(LogDirectory))
                {
                    if (!Directory.Exists(GetPath + "\\ZALSARIA\\"))
                    {
                        Directory.CreateDirectory(GetPath + "\\ZALSARIA\\");
                    }
                    if (!Directory.Exists(GetPath + "\\ZALSARIA\\Logs\\"))
                    {
                        Directory.CreateDirectory(GetPath + "\\ZALSARIA\\Logs\\");
                    }
                    var directories = Directory.GetDirectories(GetPath + "\\ZALSARIA\\Logs\\");
                    foreach (var directory in directories)
                    {
                        // GetDirectories returns paths without a trailing backslash, so the two
                        // comparison paths also have none. A folder from two or more days back
                        // matches neither path and is deleted recursively with all its files.
                        if (directory != GetPath + "\\ZALSARIA\\Logs\\" + DateTime.Now.ToShortDateString().Replace('/', '.') && directory != GetPath + "\\ZALSARIA\\Logs\\" + DateTime.Now.AddDays(-1).ToShortDateString().Replace('/', '.'))
                        {
                            Directory.Delete(directory, true);
                        }
                    }
                    Directory.CreateDirectory(LogDirectory);
                }


                // The hour is not zero-padded, so a call at 9:xx writes to "9_00_00_Modbuslog.txt"
                // and one at 14:xx writes to "14_00_00_Modbuslog.txt". Each hour of the day starts
                // a new file in that day's folder.
                string FileName = LogDirectory + DateTime.Now.Hour.ToString() + "_00_00_Modbuslog.txt";
                // Any exception from opening or writing the file is swallowed here, so it never
                // reaches the caller.
                try
                {
                    using (StreamWriter sw = new StreamWriter(FileName, true))
                    {
                        sw.WriteLine(message);
                        sw.Close();
                    }
                }
                catch
                {

                }
            }
        }
        /// <summary>
        /// Writes to a file named after port.PortName, so each port gets its own file within the
        /// day folder. The message is written without a newline, so the caller supplies any line
        /// breaks. Unlike WriteLine, exceptions here reach the caller.
        /// </summary>
        public static void Write(SerialPort port, string message)
        {
            var GetPath = System.Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            var LogDirectory = GetPath + "\\ZALSARIA\\Logs\\" + DateTime.Now.ToShortDateString().Replace('/', '.') + "\\";

            if (!Directory.Exists(LogDirectory))
            {
                if (!Directory.Exists(GetPath + "\\ZALSARIA\\"))
                {
                    Directory.CreateDirectory(GetPath + "\\ZALSARIA\\");
                }
                if (!Directory.Exists(GetPath + "\\ZALSARIA\\Logs\\"))
                {
                    Directory.CreateDirectory(GetPath + "\\ZALSARIA\\Logs\\");
                }
                var directories = Directory.GetDirectories(GetPath + "\\ZALSARIA\\Logs\\");
                foreach (var directory in directories)
                {
                    if (directory != GetPath + "\\ZALSARIA\\Logs\\" + DateTime.Now.ToShortDateString().Replace('/', '.') && directory != GetPath + "\\ZALSARIA\\Logs\\" + DateTime.Now.AddDays(-1).ToShortDateString().Replace('/', '.'))
                    {
                        Directory.Delete(directory, true);
                    }
                }
                Directory.CreateDirectory(LogDirectory);
            }


            // The append flag is true, so the file is created if it is absent and extended if it
            // exists.
            using (StreamWriter sw = new StreamWriter(LogDirectory + port.PortName + "_Modbuslog.txt", true))
            {
                sw.Write(message);
                sw.Close();
            }
        }
        /// <summary>
        /// Resets the port's log file for today, either before a new session or to clear the
        /// previous one.
        /// </summary>
        public static void StartNew(SerialPort port)
        {
            lock (typeof(ModbusLogger))
            {

                var GetPath = System.Environment.GetFolderPath(Environment.SpecialFolder.Personal);
                var LogDirectory = GetPath + "\\ZALSARIA\\Logs\\" + DateTime.Now.ToShortDateString().Replace('/', '.') + "\\";

                if (!Directory.Exists(LogDirectory))
                {
                    if (!Directory.Exists(GetPath + "\\ZALSARIA\\"))
                    {
                        Directory.CreateDirectory(GetPath + "\\ZALSARIA\\");
                    }
                    if (!Directory.Exists(GetPath + "\\ZALSARIA\\Logs\\"))
                    {
                        Directory.CreateDirectory(GetPath + "\\ZALSARIA\\Logs\\");
                    }
                    var directories = Directory.GetDirectories(GetPath + "\\ZALSARIA\\Logs\\");
                    foreach (var directory in directories)
                    {
                        if (directory != GetPath + "\\ZALSARIA\\Logs\\" + DateTime.Now.ToShortDateString().Replace('/', '.') && directory != GetPath + "\\ZALSARIA\\Logs\\" + DateTime.Now.AddDays(-1).ToShortDateString().Replace('/', '.'))
                        {
                            Directory.Delete(directory, true);
                        }
                    }
                    Directory.CreateDirectory(LogDirectory);
                }


                // With append set to false, an existing file is truncated, so it ends up holding
                // only the single line terminator written below.
                using (StreamWriter sw = new StreamWriter(LogDirectory + port.PortName + "_Modbuslog.txt", false))
                {
                    sw.WriteLine("");
                    sw.Close();
                }
            }
        }
    }
}
