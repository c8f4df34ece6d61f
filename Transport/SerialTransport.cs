/*
 * Adapts a System.IO.Ports.SerialPort to ITransport. Connect opens the port either blocking or
 * through a background thread bounded by a timeout; Read and Write pass straight to the port with
 * debug logging, and Disconnect and Dispose close it. Static helpers shared by all instances
 * resolve the port type (BTHENUM, SERIAL or UNKNOWN): first a locked name-to-type cache, then the
 * registry SERIALCOMM map, then a WMI Win32_SerialPort query run on an STA thread. Bluetooth-type
 * ports get 2-second read and write timeouts when connecting, and SuppressWmiQueries turns every
 * WMI query off.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Management;
using System.Threading;
using Microsoft.Win32;

namespace Transport
{
    public class SerialTransport : ITransport,IDisposable
    {
        public SerialPort serialPort;

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        // таймаут открытия порта при поиске Bluetooth-устройств, мс
        public const int BluetoothScanOpenTimeoutMs = 5000;
        /// <summary>
        /// When true, the WMI fill methods return at once, and GetPortTypeByName falls back to
        /// UNKNOWN for names that neither the cache nor the registry knows.
        /// </summary>
        public static volatile bool SuppressWmiQueries;

        // кэш типа порта (BTHENUM / SERIAL / UNKNOWN): запросы WMI на каждый обход канала
        // тормозят подбор порта
        private static readonly object portTypesLock = new object();
        /// <summary>
        /// Keyed by port name such as COM3; every access goes through portTypesLock, because
        /// lookups and the WMI fill can run on different threads.
        /// </summary>
        private static Dictionary<string, string> portTypes = new Dictionary<string, string>();

        public SerialTransport(SerialPort serial)
        {
            serialPort = serial;
        }

        /// <summary>
        /// State shared between OpenWithin and its opener thread. Gate serialises the caller's
        /// timeout decision (GiveUp) against the thread's final check, and Done is set only when
        /// the thread finishes before the caller gave up.
        /// </summary>
        private sealed class OpenAttempt
        {
            public bool GiveUp;
            public bool Opened;
            public Exception Error;
            public readonly object Gate = new object();
            public readonly ManualResetEvent Done = new ManualResetEvent(false);
        }

        public TransportType Type { get { return TransportType.SERIAL; } }

        public bool Connect()
        {
            return Connect(0);
        }

        /// <summary>
        /// An openTimeoutMs of 0 or less opens synchronously; a positive value goes through
        /// OpenWithin. Bluetooth-type ports get 2000 ms read and write timeouts first, even when
        /// the port is already open. An already open port returns true without reopening; any
        /// exception is logged, the port is closed if it opened, and false is returned.
        /// </summary>
        public bool Connect(int openTimeoutMs)
        {
            try
            {
                if (getPortType().Contains("BTHENUM"))
                {
                    serialPort.WriteTimeout = 2000;
                    serialPort.ReadTimeout = 2000;
                }
              
               if(serialPort == null)
                {
                    return false;
                }
               if(serialPort.IsOpen)
                {
                    Logger.Debug($"Уже открыт порт:{this.ToString()},tr{serialPort.ReadTimeout},tw{serialPort.WriteTimeout}");
                    return true;
                }

                if (openTimeoutMs > 0)
                {
                    return OpenWithin(openTimeoutMs);
                }

                serialPort.Open();
                Logger.Debug($"Открыт порт:{this.ToString()},tr{serialPort.ReadTimeout},tw{serialPort.WriteTimeout}");
                return serialPort.IsOpen;
            }
            catch (Exception e)
            {
                Logger.Warn("Ошибка открытия порта " + this.ToString() + ": " + e.Message);
                try
                {
                    if (serialPort != null && serialPort.IsOpen)
                    {
                        serialPort.Close();
                    }
                }
                catch
                {
                }
            }
            return false;
        }

        /// <summary>
        /// Runs SerialPort.Open on a background thread and waits up to openTimeoutMs. On timeout
        /// the caller sets GiveUp under Gate and closes a port that happened to open. If Open
        /// finishes later, the thread sees GiveUp under the same lock and closes the port itself,
        /// so a late open does not keep the device held. Because the thread is a background thread,
        /// a hung Open does not keep the process alive.
        /// </summary>
        private bool OpenWithin(int openTimeoutMs)
        {
            OpenAttempt state = new OpenAttempt();
            Thread thread = new Thread(() =>
            {
                try
                {
                    serialPort.Open();
                }
                catch (Exception ex)
                {
                    state.Error = ex;
                }
                lock (state.Gate)
                {
                    if (state.GiveUp)
                    {
                        try
                        {
                            if (serialPort.IsOpen)
                            {
                                serialPort.Close();
                            }
                        }
                        catch
                        {
                        }
                        return;
                    }
                    // Opened is true only when Open raised nothing and the port reports open.
                    state.Opened = serialPort.IsOpen && state.Error == null;
                }
                try
                {
                    state.Done.Set();
                }
                catch
                {
                }
            });
            thread.IsBackground = true;
            thread.Name = "SerialOpenTimeout";
            thread.Start();

            if (!state.Done.WaitOne(openTimeoutMs))
            {
                bool openedNow;
                lock (state.Gate)
                {
                    state.GiveUp = true;
                    openedNow = serialPort.IsOpen;
                }
                if (openedNow)
                {
                    try
                    {
                        serialPort.Close();
                    }
                    catch
                    {
                    }
                }
                Logger.Warn($"Открытие {serialPort.PortName} дольше {openTimeoutMs} мс, порт пропущен");
                return false;
            }

            // Reached when the thread finished in time but Open failed; the logged message is
            // empty when Open raised nothing yet the port does not report open.
            if (state.Error != null || !state.Opened)
            {
                Logger.Warn($"Ошибка открытия порта {this}: {state.Error?.Message}");
                try
                {
                    if (serialPort.IsOpen)
                    {
                        serialPort.Close();
                    }
                }
                catch
                {
                }
                return false;
            }

            Logger.Debug($"Открыт порт:{this},tr{serialPort.ReadTimeout},tw{serialPort.WriteTimeout}");
            return true;
        }

        public bool IsConnected()
        {
            if ( serialPort != null && serialPort.IsOpen)
                return true;
            return false;
        }
        /// <summary>
        /// Each cleanup step has its own try, so a failed discard does not prevent Close; a null or
        /// closed port is left as is.
        /// </summary>
        public void Disconnect()
        {
            if (serialPort == null)
            {
                return;
            }
            try
            { 
                if (serialPort.IsOpen)
                {
                    string portName = serialPort.PortName;
                    try
                    {
                        serialPort.DiscardInBuffer();
                    }
                    catch
                    {
                    }
                    try
                    {
                        serialPort.DiscardOutBuffer();
                    }
                    catch
                    {
                    }
                    try
                    {
                        serialPort.Close();
                    }
                    catch
                    {
                    }
                    Logger.Debug("Закрыт порт " + portName + " ");
                }
            } catch (Exception e)
            {
                Logger.Warn("Ошибка закрытия порта: "+e.Message);
            }
        }

        /// <summary>
        /// Exceptions, such as a TimeoutException after WriteTimeout, propagate to the caller. The
        /// debug log shows the whole buffer array, not only the offset and count slice.
        /// </summary>
        public int Write(byte[] buffer, int offset, int count)
        {
            try
            {
                serialPort.Write(buffer, offset, count);
                Logger.Debug(serialPort.PortName + " Отправлено:" + BitConverter.ToString(buffer));
            }
            catch (Exception)
            {
                throw;
            }
            return 0;
        }

        /// <summary>
        /// Returns the count SerialPort.Read delivered, which can be less than count; a
        /// TimeoutException after ReadTimeout propagates. The log dumps the whole buffer, including
        /// bytes not read in this call.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            int r = serialPort.Read(buffer, offset, count);
            Logger.Debug(serialPort.PortName + " получено:" + BitConverter.ToString(buffer));
            return r;
        }

        public void setTimeouts(int readTimeoutMs,int writeTimeoutMs)
        {
            serialPort.ReadTimeout = readTimeoutMs;
            serialPort.WriteTimeout = writeTimeoutMs;
        }

        /// <summary>
        /// The "-" prefix marks a closed port.
        /// </summary>
        public override string ToString()
        {
            string s = string.Format("Порт:{0}, Скорость:{1}, Четность:{2}, Стопбит:{3}",
                               serialPort.PortName, serialPort.BaudRate, serialPort.Parity, serialPort.StopBits);
            if (!serialPort.IsOpen)
                s = "-" + s;
            return s;
        }

        // заполнение кэша типов портов из WMI; вне STA-потока запрос выполняется в отдельном STA-потоке
        public static void FillPortTypesCache(bool refresh = false)
        {
            // WMI is queried on an STA thread: the current thread when it already is one,
            // otherwise a new background STA thread joined for up to BluetoothScanOpenTimeoutMs
            // (5000 ms). On timeout the method returns at once while the thread keeps running and
            // can still fill the cache later under portTypesLock. Errors from the thread are only
            // logged.
            if (SuppressWmiQueries)
            {
                return;
            }
            if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
            {
                FillPortTypesCacheCore(refresh);
                return;
            }
            Exception staError = null;
            Thread thread = new Thread(() =>
            {
                try
                {
                    FillPortTypesCacheCore(refresh);
                }
                catch (Exception e)
                {
                    staError = e;
                }
            });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Name = "WmiSerialPortTypes";
            thread.Start();
            if (!thread.Join(BluetoothScanOpenTimeoutMs))
            {
                Logger.Warn("WMI Win32_SerialPort: ожидание STA-потока превысило 5 с");
                return;
            }
            if (staError != null)
            {
                Logger.Warn("WMI Win32_SerialPort: " + staError.Message);
            }
        }

        /// <summary>
        /// SuppressWmiQueries is checked again after taking the lock, because another caller may
        /// set it while this one waits. Without refresh a non-empty cache is left as is, and
        /// entries added from the registry or as UNKNOWN count too, so they also prevent the query.
        /// </summary>
        private static void FillPortTypesCacheCore(bool refresh)
        {
            if (SuppressWmiQueries)
            {
                return;
            }
            lock (portTypesLock)
            {
                if (SuppressWmiQueries)
                {
                    return;
                }
                if (refresh)
                {
                    portTypes.Clear();
                }
                else if (portTypes.Count > 0)
                {
                    return;
                }
                ManagementObjectSearcher searcher = null;
                ManagementObjectCollection mc = null;
                try
                {
                    searcher = new ManagementObjectSearcher(
                        "SELECT DeviceID, PNPDeviceID FROM Win32_SerialPort");
                    mc = searcher.Get();
                    foreach (ManagementObject mo in mc)
                    {
                        try
                        {
                            string deviceID = mo["DeviceID"] as string;
                            string pnpDeviceID = mo["PNPDeviceID"] as string;
                            if (string.IsNullOrEmpty(deviceID) ||
                                string.IsNullOrEmpty(pnpDeviceID))
                            {
                                continue;
                            }
                            // The type is the first segment of PNPDeviceID, so "BTHENUM\..." gives
                            // BTHENUM; a duplicate DeviceID keeps its first entry.
                            string[] descr = pnpDeviceID.Split('\\');
                            string portType = descr.Length > 0 ? descr[0] : string.Empty;
                            if (string.IsNullOrEmpty(portType))
                            {
                                continue;
                            }
                            if (!portTypes.ContainsKey(deviceID))
                            {
                                portTypes.Add(deviceID, portType);
                            }
                        }
                        finally
                        {
                            try
                            {
                                // Each ManagementObject is disposed even when reading its
                                // properties throws.
                                mo.Dispose();
                            }
                            catch
                            {
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Logger.Warn("WMI Win32_SerialPort: " + e.Message);
                }
                finally
                {
                    try
                    {
                        mc?.Dispose();
                    }
                    catch
                    {
                    }
                    try
                    {
                        searcher?.Dispose();
                    }
                    catch
                    {
                    }
                }
            }
        }

        // без WMI: какой порт спарен с Bluetooth (SERIALCOMM, ключ вида Device\BthModem0 / BthEnum0000)
        public static bool TryGetPortTypeFromRegistry(string portName, out string portType)
        {
            // Scans HKLM\HARDWARE\DEVICEMAP\SERIALCOMM, whose values map device names to port
            // names, for the first value equal to portName ignoring case. The value name decides
            // the type: BTHENUM when it contains BthModem or BthEnum, SERIAL otherwise. Returns
            // false for an empty name, an absent key, no match or a registry error, which is
            // logged.
            portType = null;
            if (string.IsNullOrEmpty(portName))
            {
                return false;
            }
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM", false))
                {
                    if (key == null)
                    {
                        return false;
                    }
                    foreach (string valueName in key.GetValueNames())
                    {
                        string devicePort = key.GetValue(valueName) as string;
                        if (!string.Equals(devicePort, portName, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        bool bluetooth =
                            valueName.IndexOf("BthModem", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            valueName.IndexOf("BthEnum", StringComparison.OrdinalIgnoreCase) >= 0;
                        portType = bluetooth ? "BTHENUM" : "SERIAL";
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Warn("SERIALCOMM: " + e.Message);
            }
            return false;
        }

        // тип порта: сначала кэш, затем реестр, затем WMI
        public static string GetPortTypeByName(string portName)
        {
            // Registry results are cached, so later calls skip both the registry and WMI. A name
            // that nothing knows is cached as UNKNOWN, so a port that appears later is not looked
            // up again until FillPortTypesCache(true) clears the cache. An empty name is never
            // cached and always yields UNKNOWN.
            if (!string.IsNullOrEmpty(portName))
            {
                lock (portTypesLock)
                {
                    string cached;
                    if (portTypes.TryGetValue(portName, out cached))
                    {
                        return cached;
                    }
                }
            }
            string regType;
            if (TryGetPortTypeFromRegistry(portName, out regType))
            {
                lock (portTypesLock)
                {
                    portTypes[portName] = regType;
                }
                return regType;
            }
            if (!SuppressWmiQueries)
            {
                // WMI только если реестр ничего не сказал
                FillPortTypesCache();
            }
            lock (portTypesLock)
            {
                string found;
                if (!string.IsNullOrEmpty(portName) && portTypes.TryGetValue(portName, out found))
                {
                    return found;
                }
                if (!string.IsNullOrEmpty(portName))
                {
                    portTypes[portName] = "UNKNOWN";
                }
                return "UNKNOWN";
            }
        }

        /// <summary>
        /// Returns an empty string when there is no port or port name, which Connect's
        /// Contains("BTHENUM") check treats as not Bluetooth.
        /// </summary>
        public string getPortType()
        {
            if (serialPort == null || string.IsNullOrEmpty(serialPort.PortName))
            {
                return string.Empty;
            }
            return GetPortTypeByName(serialPort.PortName);
        }

        public int getReadTimeoutMs()
        {
            return serialPort.ReadTimeout;
        }

        public int getWriteTimeoutMs()
        {
            return serialPort.WriteTimeout;
        }




        /// <summary>
        /// Clears both buffers only when the port is open; a closed port is left untouched.
        /// </summary>
        public void DiscardBuffer()
        {

            if (serialPort.IsOpen == false)
                return;
            serialPort.DiscardInBuffer();
            serialPort.DiscardOutBuffer();

        }

        #region IDisposable Support
        private bool disposedValue = false;

        /// <summary>
        /// Closes the port on both paths, including the finalizer; SerialPort.Dispose is called
        /// only when disposing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if(serialPort != null && serialPort.IsOpen)
                {
                    serialPort.Close();
                }
                if (disposing && serialPort != null)
                {
                     serialPort.Dispose();
                }

                disposedValue = true;
            }
        }


        ~SerialTransport()
        {
           Dispose(false);
        }
        public void Dispose()
        {
            Dispose(true);
         }
        #endregion
    }
}
