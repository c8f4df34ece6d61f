/*
 * Builds Modbus RTU request frames, writes them to an ITransport, waits for the reply, checks its
 * CRC and returns the payload. A separate path handles a function-65 request, whose reply length
 * is read from the reply's own header. A request generator first stores the expected reply length
 * and function in instance fields, and the send method that called it then polls the transport
 * against that length, so generation and waiting must happen in that order within one locked
 * exchange. A static AutoResetEvent lets only one exchange run at a time across all instances, and
 * an optional stop delegate, polled between steps, aborts an exchange with a null result.
 * SendRequest and SendRequest_fun65 use the stored transport and address only while IsExchange is
 * true, and public counters record sends, successes and errors.
 */
using NLog;
using System;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;
using Transport;
namespace Modbus
{
    /// <summary>
    /// Each instance holds one transport and one device address, plus per-request state that
    /// GenerateRequest writes and the send methods read back while they wait for the reply.
    /// </summary>
    public class Modbus : IDisposable
    {
        /// <summary>
        /// Gate checked by SendRequest and SendRequest_fun65, which return null without touching
        /// the transport while it is false. Constructors leave it false; OpenComPort sets it and
        /// ResetSerial clears it.
        /// </summary>
        public bool IsExchange;
        /// <summary>
        /// Incremented once for each write that returns without throwing, whether or not a reply
        /// follows.
        /// </summary>
        public uint counterSend;
        /// <summary>
        /// Incremented when a reply passes the CRC check. In C#'s default unchecked context these
        /// counters wrap to 0 after uint.MaxValue.
        /// </summary>
        public uint counterSucc;
        /// <summary>
        /// Incremented for each failed attempt: reconnects, timeouts, a link that is gone after the
        /// write, and exceptions while reading or handling a reply.
        /// </summary>
        public uint counterErr;

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Starts signalled so the first WaitOne passes. It is shared by all instances and lives
        /// as long as the process; no instance disposes it.
        /// </summary>
        private static AutoResetEvent MutexIOMb_ = new AutoResetEvent(true);
        /// <summary>
        /// Transport passed by ref to the SendRequestToPort methods from the instance entry points.
        /// It stays null until a constructor or SetSerial gets a non-null transport.
        /// </summary>
        private ITransport SerialPortActive_;
        /// <summary>
        /// Function of the last generated request, passed on to ReadResponse.
        /// </summary>
        private MB_Functions MbFuncReq;
        /// <summary>
        /// Expected reply length in bytes, set by each request generator and compared with the
        /// number of buffered bytes while waiting. Because it is an instance field, it holds the
        /// value for the most recent request only.
        /// </summary>
        private int MbCount;
        /// <summary>
        /// Register address of the last generated request, passed on to ReadResponse.
        /// </summary>
        private ushort AddrMMReq;
        /// <summary>
        /// Device address; frames carry only its low byte, so an address of 257 goes out as 1.
        /// </summary>
        private uint AddrMb_;

        public ITransport SerialPortActive => SerialPortActive_;
        public uint AddrMb => AddrMb_;

        /// <summary>
        /// Returning true makes any send method in progress stop at its next check and return null.
        /// </summary>
        public delegate bool StopDelegateFlag();

        /// <summary>
        /// Null means an exchange is never cut short. It is polled between steps but not while
        /// blocked in WaitOne, Read or Write.
        /// </summary>
        private StopDelegateFlag StopFlag;

        /// <summary>
        /// Makes Dispose(bool) run its body at most once.
        /// </summary>
        private bool disposedValue = false;

        #region delegate

        private delegate bool delThread(uint addrMm, MB_Functions mB_Functions, byte[] buf, uint count);

        #endregion

        /// <summary>
        /// Leaves the transport null and the address 0; the send methods return null until
        /// SetSerial supplies a transport.
        /// </summary>
        public Modbus()
        {

        }


        /// <summary>
        /// A null transport is ignored and the field stays null.
        /// </summary>
        public Modbus(ITransport serialPortActive)
        {
            if (serialPortActive != null)
            {
                SerialPortActive_ = serialPortActive;

            }
        }



        /// <summary>
        /// The address is stored even when the transport was null and therefore ignored.
        /// </summary>
        public Modbus(ITransport serialPortActive, uint addrMb)
            : this(serialPortActive)
        {
            AddrMb_ = addrMb;
        }

        /// <summary>
        /// A null transport leaves both the transport and the address unchanged, so the pair never
        /// goes out of step.
        /// </summary>
        public void SetSerial(ITransport serialPortActive, uint addrMb)
        {
            if (serialPortActive != null)
            {
                SerialPortActive_ = serialPortActive;
                AddrMb_ = addrMb;
            }
        }

        /// <summary>
        /// Drops the link. The lock stays with the exchange that holds it, which ends once the
        /// link is gone and then lets a sender blocked in WaitOne proceed. IsExchange is cleared
        /// only when the link was open.
        /// </summary>
        public void ResetSerial()
        {
            if (SerialIsOpen())
            {
                IsExchange = false;
                // The null-conditional is a guard only: SerialIsOpen already returned true, so the
                // transport is non-null here.
                SerialPortActive_?.Disconnect();

            }
        }

        /// <summary>
        /// A null transport counts as closed. ToString, GetAddr and GetPort all branch on this
        /// result.
        /// </summary>
        public bool SerialIsOpen()
        {
            if (SerialPortActive_?.IsConnected() ?? false)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Works on the SerialPort passed in, not on SerialPortActive_. IsExchange becomes true as
        /// soon as Open returns, before IsOpen is checked. If Open throws, the method returns false
        /// and leaves IsExchange unchanged.
        /// </summary>
        public bool OpenComPort(ref SerialPort serialPort, string portName, int addrMb, int baudrate)
        {
            try
            {
                serialPort.Open();
                IsExchange = true;
                if (serialPort.IsOpen)
                {
                    return true;
                }
            }
            catch (Exception)
            {
            }
            return false;
        }
        /// <summary>
        /// Builds a function-65 frame with this layout: address, function, low byte of subfunctionCode, 0,
        /// count, count payload bytes, then CRC low and high. For count=3 the frame is 5+3+2=10
        /// bytes. A val array shorter than count throws.
        /// </summary>
        public byte[] GenerateRequest_Fun65(uint addrMb, MB_Functions mB_Functions, ushort subfunctionCode, int count, byte[] val)
        {
            // The array is sized from count, while byte 4 of the frame holds only the low 8 bits
            // of count.
            byte[] GenReq = new byte[7 + count];
            int i = 0;

            GenReq[i++] = (byte)addrMb;
            GenReq[i++] = (byte)mB_Functions;

            // This is a placeholder length. SendRequestToPort_fun65 waits against it until it has
            // read the 5-byte reply header, and then replaces it with the real length.
            MbCount = 0xFF;

            // The high byte of subfunctionCode is dropped: 0x0123 goes out as 0x23.
            GenReq[i++] = (byte)(subfunctionCode & 0xFF);
            GenReq[i++] = 0;
            GenReq[i++] = (byte)(count);

            for (int x = 0; x < (count); x++)
            {
                GenReq[i++] = val[x];
            }

            Utility.Crc crc = new Utility.Crc();
            // The CRC covers every byte written so far and is appended low byte first, which is
            // the order checkResponse reads back.
            ushort crc16 = crc.crc16(GenReq, (uint)i);
            GenReq[i++] = (byte)(crc16 & 0x00FF);
            GenReq[i++] = (byte)((crc16 & 0xFF00) >> 8);


            return GenReq;

        }


        public byte[] GenerateRequest(uint addrMb, MB_Functions mB_Functions, ushort addrMM, int count, ushort[] val = null)
        {
            // The base size is 8: address, function, four field bytes and two CRC bytes.
            // Write-multiple adds a byte-count byte and two bytes per register, so count=3 gives
            // 8+7=15.
            byte[] GenReq = new byte[8 + ((mB_Functions == MB_Functions.MB_WRITE_MULTIPLE_REGISTERS) ? (count * 2) + 1 : 0)];
            try
            {

                // Определение размера ответа от модбас 
                MbCount = (count * 2) + 5;

                // Replies to both write functions are 8 bytes long: address, function, two 2-byte
                // fields and the CRC.
                if (mB_Functions == MB_Functions.MB_WRITE_MULTIPLE_REGISTERS)
                    MbCount = 8;

                if (mB_Functions == MB_Functions.MB_WRITE_SINGLE_REGISTER)
                    MbCount = 8;

                // This and the next field are stored for ReadResponse, which the send methods call
                // once a reply has arrived.
                MbFuncReq = mB_Functions;
                AddrMMReq = addrMM;
                int i = 0;
                GenReq[i++] = (byte)addrMb;
                GenReq[i++] = (byte)mB_Functions;

                switch (mB_Functions)
                {
                    // With val null the field bytes are not written, so the CRC goes right after
                    // the function byte and the rest of the 8-byte array stays zero.
                    case MB_Functions.MB_WRITE_SINGLE_REGISTER:

                        if (val != null)
                        {
                            GenReq[i++] = (byte)((addrMM & 0xFF00) >> 8);
                            GenReq[i++] = (byte)(addrMM & 0x00FF);

                            GenReq[i++] = (byte)((val[0] & 0xFF00) >> 8);
                            GenReq[i++] = (byte)(val[0] & 0x00FF);
                        }

                        break;

                    // A val array shorter than count throws IndexOutOfRangeException. The empty
                    // catch below swallows it, and the partly filled array is returned.
                    case MB_Functions.MB_WRITE_MULTIPLE_REGISTERS:

                        if (val != null)
                        {
                            GenReq[i++] = (byte)((addrMM & 0xFF00) >> 8);
                            GenReq[i++] = (byte)(addrMM & 0x00FF);

                            // The register count is written big-endian, but the byte count after
                            // it is (count*2) truncated to one byte.
                            GenReq[i++] = (byte)((count & 0xFF00) >> 8);
                            GenReq[i++] = (byte)(count & 0x00FF);

                            //Byte Count
                            GenReq[i++] = (byte)(count * 2);


                            for (int x = 0; x < count; x++)
                            {
                                GenReq[i++] = (byte)((val[x] & 0xFF00) >> 8);
                                GenReq[i++] = (byte)(val[x] & 0x00FF);
                            }


                        }


                        break;
                    // The address and count are written high byte first, so addrMM 0x0102 and
                    // count 2 give 01 02 00 02.
                    case MB_Functions.MB_READ_HOLDING_REGISTERS:


                        GenReq[i++] = (byte)((addrMM & 0xFF00) >> 8);
                        GenReq[i++] = (byte)(addrMM & 0x00FF);
                        GenReq[i++] = (byte)((count & 0xFF00) >> 8);
                        GenReq[i++] = (byte)(count & 0x00FF);

                        break;

                    // For these functions only the address and function bytes are written; the CRC
                    // follows at bytes 2 and 3.
                    case MB_Functions.MB_READ_COILS:
                        break;
                    case MB_Functions.MB_READ_DISCRETE_INPUTS:
                        break;
                    case MB_Functions.MB_READ_INPUT_REGISTERS:
                        break;
                    case MB_Functions.MB_WRITE_SINGLE_COIL:
                        break;
                }

                // CRC over the i bytes written so far, appended low byte first.
                Utility.Crc crc = new Utility.Crc();
                ushort crc16 = crc.crc16(GenReq, (uint)i);
                GenReq[i++] = (byte)(crc16 & 0x00FF);
                GenReq[i++] = (byte)((crc16 & 0xFF00) >> 8);
            }
            catch { }
            return GenReq;

        }


        public byte[] SendRequestToPort_fun65(ref ITransport serial, uint addrMb, MB_Functions mB_Functions, ushort subfunctionCode, int count, byte[] val = null, int timeWaitResponse_ms = 1000, int CountTry = 3)
        {

            // A null transport returns before the lock is taken, so nothing has to be released.
            if (serial == null)
            {
                return null;
            }


            int delay_send = 0;
            Logger.Debug($"Модбас адрес {addrMb} 65 функция {Enum.GetName(typeof(MB_Functions), mB_Functions)} регистр адрес{subfunctionCode.ToString("X2")} кол-во {count} ");

            // Blocks with no timeout until the exchange in progress on any instance calls Set in
            // its finally block.
            MutexIOMb_.WaitOne();

            // A zero pair means nothing was saved, so the finally block restores timeouts only
            // when a value was recorded.
            int Old_ReadTimeout_Serial = 0;
            int Old_WriteTimeout_Serial = 0;
            if (serial.Type == TransportType.SERIAL)
            {
                // Ports of type "BTHENUM" get a fixed 4000 ms reply wait and 4000 ms transport
                // timeouts, replacing the caller's value.
                if (serial.getPortType() == "BTHENUM")
                {
                    Old_ReadTimeout_Serial = serial.getReadTimeoutMs();
                    Old_WriteTimeout_Serial = serial.getWriteTimeoutMs();

                    timeWaitResponse_ms = 4000;
                    serial.setTimeouts(4000, 4000);
                }
                else
                {
                    // Assumes a SERIAL transport is a SerialTransport. At 28800 baud or less the
                    // wait doubles (1000 ms becomes 2000 ms) and each write is preceded by a 300
                    // ms pause.
                    if (((SerialTransport)serial).serialPort.BaudRate <= 28800)
                    {
                        timeWaitResponse_ms = timeWaitResponse_ms * 2;

                        delay_send = 300;
                    }
                }
            }
            else if (serial.Type == TransportType.ETHERNET)
            {
                Old_ReadTimeout_Serial = serial.getReadTimeoutMs();
                Old_WriteTimeout_Serial = serial.getWriteTimeoutMs();
                // The transport timeouts follow the reply wait; a zero or negative wait falls back
                // to 1000 ms.
                int timeout = (timeWaitResponse_ms > 0) ? timeWaitResponse_ms : 1000;
                serial.setTimeouts(timeout, timeout);

            }
            byte[] buf = null;
            bool ret = false;
            try
            {
                // Returning from inside the try still runs the finally block, which restores
                // timeouts and releases the lock.
                if (StopFlag != null && StopFlag())
                    return null;
                byte[] req = GenerateRequest_Fun65(addrMb, mB_Functions, subfunctionCode, count, val);
                global::Utility.ModbusLogger.WriteLine("");
                global::Utility.ModbusLogger.WriteLine($"Модбас адрес {addrMb} функция {Enum.GetName(typeof(MB_Functions), mB_Functions)} регистр адрес{string.Format("0x{0:X}", subfunctionCode)} кол-во {count} ");
                global::Utility.ModbusLogger.WriteLine("-->To_" + DateTime.Now.ToLongTimeString() + "." + DateTime.Now.Millisecond.ToString("000") + $": {ByteArrayToString(req)}");

                // Repeats until a reply passes the CRC check or CountTry attempts are used up.
                // With a CountTry of 0 or less nothing is sent and null is returned.
                for (int CountTry_ = 0; (CountTry_ < CountTry) && !ret; CountTry_++)
                {
                    try
                    {
                        if (serial.IsConnected())
                        {

                            // Drops stale input so that the byte count polled below belongs to
                            // this reply only.
                            serial.DiscardBuffer();
                            System.Threading.Tasks.Task.Delay(delay_send).Wait();
                            serial.Write(req, 0, req.Length);

                            if (StopFlag != null && StopFlag())
                                return null;

                        }
                        else
                        {
                            // Only "BTHENUM" serial ports try to reconnect and move on to the next
                            // attempt; every other transport gives up at once with a null result.
                            if (serial.Type == TransportType.SERIAL)
                            {
                                if (serial.getPortType() == "BTHENUM")
                                {
                                    try
                                    {
                                        if (StopFlag != null && StopFlag())
                                            return null;

                                        serial.Connect();
                                    }
                                    catch (Exception)
                                    {

                                    }
                                    Logger.Error($"{DateTime.Now.ToLongTimeString()}.{DateTime.Now.Millisecond.ToString("000")} Соединение не установлено {serial.ToString()}, Модбас адрес {addrMb}, осталось попыток:{(CountTry - CountTry_)}");
                                    counterErr++;
                                    continue;
                                }
                            }

                            Logger.Error($"Соединение не установлено {serial.ToString()}, Модбас адрес {addrMb}");
                            return buf;
                        }

                    }
                    catch (Exception ex)
                    {
                        // A write that throws is retried after a disconnect and reconnect only on
                        // "BTHENUM" ports; on other transports the method returns null.
                        if (serial.Type == TransportType.SERIAL)
                        {
                            if (serial.getPortType() == "BTHENUM")
                            {
                                Logger.Debug($"Ошибка отправки {ex.Message},осталось попыток:{(CountTry - CountTry_)} ");

                                try
                                {
                                    if (StopFlag != null && StopFlag())
                                        return null;

                                    serial.Disconnect();

                                    if (StopFlag != null && StopFlag())
                                        return null;

                                    serial.Connect();
                                }
                                catch (Exception)
                                {

                                }
                                counterErr++;

                                continue;
                            }
                        }

                        Logger.Debug("Ошибка отправки " + ex.Message);
                        return buf;

                    }
                    counterSend++;
                    bool TimeoutBool = false;

                    if (serial.IsConnected())
                    {
                        if (StopFlag != null && StopFlag())
                            return null;

                        // Holds the first five reply bytes, which are read as soon as they are
                        // available so that the full reply length can be computed from them.
                        byte[] buf_fun65 = new byte[5];
                        System.Diagnostics.Stopwatch stopWatchTimeout = new System.Diagnostics.Stopwatch();
                        int offset = 0;
                        // Polling runs only for serial transports; an Ethernet transport goes
                        // straight to a single read of up to 256 bytes.
                        while ((serial.Type == TransportType.SERIAL) && (serial.IsConnected()) && ((((SerialTransport)serial).serialPort.BytesToRead + offset) < MbCount))
                        {
                            // Start has no effect on a running stopwatch, so the timeout is
                            // measured from the first pass of the loop.
                            stopWatchTimeout.Start();

                            // The header is read once. offset is set to 5 even when Read returns
                            // fewer bytes, and from then on the loop adds those 5 bytes to
                            // BytesToRead when comparing against MbCount.
                            if ((((SerialTransport)serial).serialPort.BytesToRead + offset >= 5) && (offset == 0))
                            {
                                if (serial.Read(buf_fun65, 0, 5) == 5)
                                {
                                    // The full length is 7 plus the word that
                                    // Utility.Convert.GetWord reads at offset 3 of the header; a
                                    // word of 3 gives 10.
                                    MbCount = 7 + Utility.Convert.GetWord(buf_fun65, 3);
                                }

                                offset = 5;
                            }

                            if (StopFlag != null && StopFlag())
                                return null;

                            // On timeout the loop only breaks, and the code below reads whatever
                            // bytes have arrived.
                            if (stopWatchTimeout.ElapsedMilliseconds >= timeWaitResponse_ms)
                            {
                                stopWatchTimeout.Stop();
                                break;
                            }
                            Thread.Sleep(1);
                        }


                        if (TimeoutBool == false)
                        {

                            if (StopFlag != null && StopFlag())
                                return null;


                            // Считывание всего буфера
                            if (!serial.IsConnected())
                                return null;

                            // Serial transports read exactly what is buffered. Other transports
                            // ask for up to 256 bytes and rely on the timeouts set above.
                            uint size_serial = (uint)(serial.Type == TransportType.SERIAL ? ((SerialTransport)serial).serialPort.BytesToRead : 256);
                            if (size_serial != 0)
                            {
                                try
                                {
                                    // The header is copied to the front of the array. When it was
                                    // not read separately, offset is 0 and the read overwrites
                                    // those five zero bytes.
                                    byte[] buf_readed = new byte[buf_fun65.Length + size_serial];
                                    System.Buffer.BlockCopy(buf_fun65, 0, buf_readed, 0, buf_fun65.Length);

                                    // n counts the header plus the bytes actually read. It, not
                                    // the array length, bounds the CRC check, because the array
                                    // can be up to 5 bytes longer than the data.
                                    int n = serial.Read(buf_readed, offset, (int)size_serial) + offset;
                                    global::Utility.ModbusLogger.WriteLine("<--From_" + DateTime.Now.ToLongTimeString() + "." + DateTime.Now.Millisecond.ToString("000") + $": {ByteArrayToString(buf_readed)}");

                                    if (checkResponse(buf_readed, (uint)n))
                                    {
                                        // ret is set before the payload is copied, so the retry
                                        // loop ends even if the copy below fails.
                                        ret = true;
                                        counterSucc++;
                                        if (StopFlag != null && StopFlag())
                                            return null;

                                        // ReadResponse repeats the CRC check already passed.
                                        if (ReadResponse(AddrMMReq, MbFuncReq, buf_readed, (uint)n))
                                        {
                                            // Byte 4 is taken as the length, and len-1 bytes are
                                            // copied from index 6; len=4 copies bytes 6 to 8. A
                                            // len of 0 gives a negative array size, which throws
                                            // and is logged, and buf stays null.
                                            int len = buf_readed[4];
                                            try
                                            {
                                                if (StopFlag != null && StopFlag())
                                                    return null;

                                                buf = new byte[len - 1];
                                                System.Buffer.BlockCopy(buf_readed, 6, buf, 0, len - 1);
                                            }
                                            catch (Exception ex)
                                            {
                                                Logger.Error("ошибка обработки ответа " + ex.Message + $" data:{BitConverter.ToString(buf_readed)} ");
                                            }
                                        }
                                    }
                                    else
                                    {
                                        Logger.Error($"ошибка расспозновании ответа " + BitConverter.ToString(buf_readed));
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger.Debug(ex);
                                    counterErr++;
                                }
                            }
                        }
                        else
                        {
                            uint size_serial = (uint)(serial.Type == TransportType.SERIAL ? ((SerialTransport)serial).serialPort.BytesToRead : 256);
                            byte[] buf_readed = new byte[buf_fun65.Length + size_serial];
                            System.Buffer.BlockCopy(buf_fun65, 0, buf_readed, 0, buf_fun65.Length);
                            serial.Read(buf_readed, offset, (int)size_serial);

                            global::Utility.ModbusLogger.WriteLine("<--From_" + DateTime.Now.ToLongTimeString() + "." + DateTime.Now.Millisecond.ToString("000") + $": {ByteArrayToString(buf_readed)}" + "short answer");
                            counterErr++;
                        }

                    }
                    else
                    {
                        // The link went down after the write, so this attempt counts as an error
                        // and the loop retries.
                        counterErr++;
                    }
                }


                if (ret == false)
                {
                    Logger.Debug("прерван по ошибке ответа");
                }



                // Null unless a CRC-valid reply had its payload copied.
                return buf;

            }
            catch (Exception ex)
            {
                Logger.Debug(ex);
                global::Utility.ModbusLogger.WriteLine("ERROR " + ex.GetType().Name + ": " + ex.Message);
                return null;
            }
            finally
            {
                if (Old_ReadTimeout_Serial != 0 || Old_WriteTimeout_Serial != 0)
                {
                    serial.setTimeouts(Old_ReadTimeout_Serial, Old_WriteTimeout_Serial);
                }
                // Reached on every path after WaitOne, including the early null returns, so the
                // next waiting exchange can run.
                MutexIOMb_.Set();

            }
        }

        /// <summary>
        /// Formats bytes as lowercase hex separated by spaces, e.g. {1,3,2} becomes "01 03 02". An
        /// empty array throws, because the last element is read without a length check.
        /// </summary>
        public static string ByteArrayToString(byte[] array)
        {
            System.Text.StringBuilder hex = new System.Text.StringBuilder();
            for (int i = 0; i < array.Length - 1; i++)
                hex.AppendFormat("{0:x2} ", array[i]);
            hex.AppendFormat("{0:x2}", array[array.Length - 1]);
            return hex.ToString();
        }

        /// <summary>
        /// Makes a single send-and-read pass with no retry loop. The result is null on failure,
        /// {255,255,128} on a Modbus exception reply, the whole raw reply for write-multiple, and
        /// the register bytes otherwise.
        /// </summary>
        public byte[] SendRequestToPort(ref ITransport serial, uint addrMb, MB_Functions mB_Functions, ushort addrMM, int count, ushort[] val = null, int timeWaitResponse_ms = 1000, int CountTry = 3)
        {
            if (serial == null)
            {
                return null;
            }

            int delay_send = 0;

            // Wait adjustments are made before the lock and leave the transport timeouts alone:
            // "BTHENUM" ports get 2000 ms, and other serial ports at 28800 baud or less get a
            // doubled wait plus a 300 ms pause before writing.
            if (serial.Type == TransportType.SERIAL)
            {
                if (serial.getPortType() == "BTHENUM")
                {
                    timeWaitResponse_ms = 2000;

                }
                else
                {
                    if (((SerialTransport)serial).serialPort.BaudRate <= 28800)
                    {
                        delay_send = 300;

                        timeWaitResponse_ms = timeWaitResponse_ms * 2;
                    }
                }
            }
            MutexIOMb_.WaitOne();

            byte[] buf = null;
            byte[] buf_respons = null;
            bool ret = false;
            bool TimeoutBool = false;
            try
            {
                if (StopFlag != null && StopFlag())
                    return null;
                // Generated inside the lock, so MbCount and MbFuncReq describe this request while
                // the reply is awaited.
                byte[] req = GenerateRequest(addrMb, mB_Functions, addrMM, count, val);
                global::Utility.ModbusLogger.WriteLine("");
                global::Utility.ModbusLogger.WriteLine($"Модбас адрес {addrMb} функция {Enum.GetName(typeof(MB_Functions), mB_Functions)} регистр адрес{ string.Format("0x{0:X}", addrMM)} кол-во {count} ");
                global::Utility.ModbusLogger.WriteLine("-->To_" + DateTime.Now.ToLongTimeString() + "." + DateTime.Now.Millisecond.ToString("000") + $": {ByteArrayToString(req)}");
                Logger.Debug($"Модбас адрес {addrMb} функция {Enum.GetName(typeof(MB_Functions), mB_Functions)} регистр адрес{ string.Format("0x{0:X}", addrMM)} кол-во {count} ");
                try
                {
                    if (serial.IsConnected())
                    {
                        serial.DiscardBuffer();
                        System.Threading.Tasks.Task.Delay(delay_send).Wait();
                        serial.Write(req, 0, req.Length);

                        if (StopFlag != null && StopFlag())
                            return null;

                    }
                    else
                    {

                        // On a disconnected "BTHENUM" port a reconnect is attempted, but this call
                        // still returns null; a later call can find the link up.
                        if (serial.Type == TransportType.SERIAL)
                        {
                            if (serial.getPortType() == "BTHENUM")
                            {
                                try
                                {
                                    if (StopFlag != null && StopFlag())
                                        return null;

                                    serial.Disconnect();


                                    if (StopFlag != null && StopFlag())
                                        return null;

                                    serial.Connect();
                                }
                                catch (Exception)
                                {

                                }
                                counterErr++;

                                CountTry--;
                            }
                        }

                        Logger.Error($"Соединение не установлено {serial.ToString()}, Модбас адрес {addrMb}");
                        return buf;
                    }

                }
                catch (Exception ex)
                {
                    // A write that throws always ends the call with null; on "BTHENUM" ports a
                    // reconnect is attempted first.
                    if (serial.Type == TransportType.SERIAL)
                    {
                        if (serial.getPortType() == "BTHENUM")
                        {
                            string message_Catch = "Ошибка отправки " + ex.Message;
                            global::Utility.ModbusLogger.WriteLine(message_Catch);
                            Logger.Debug(message_Catch);

                            try
                            {
                                if (StopFlag != null && StopFlag())
                                    return null;

                                serial.Disconnect();

                                if (StopFlag != null && StopFlag())
                                    return null;

                                serial.Connect();
                            }
                            catch (Exception)
                            {

                            }
                            counterErr++;
                        }
                    }

                    Logger.Debug("Ошибка отправки " + ex.Message);
                    return buf;

                }
                counterSend++;
                TimeoutBool = false;
                if (serial.IsConnected())
                {
                    // Only serial transports poll BytesToRead; other transports skip the wait and
                    // read up to 256 bytes.
                    if (serial.Type == TransportType.SERIAL)
                    {

                        System.Diagnostics.Stopwatch stopWatchTimeout = new System.Diagnostics.Stopwatch();
                        try
                        {

                            // Waits until at least MbCount bytes are buffered; a read of 2
                            // registers waits for 9.
                            while ((serial.IsConnected()) && (((SerialTransport)serial).serialPort.BytesToRead < MbCount))
                            {

                                if (StopFlag != null && StopFlag())
                                    return null;

                                stopWatchTimeout.Start();
                                if (stopWatchTimeout.ElapsedMilliseconds >= timeWaitResponse_ms)
                                {
                                    stopWatchTimeout.Stop();
                                    // Exactly 5 bytes at timeout matches a Modbus exception reply
                                    // (address, function with bit 7 set, code and CRC). The loop
                                    // then breaks without marking a timeout, so the exception-code
                                    // check below gets to run.
                                    if (((SerialTransport)serial).serialPort.BytesToRead == 5)
                                    {
                                        Logger.Debug("ERROR возможно был получен с ошибкой пакет");
                                        break;
                                    }
                                    // Every other timeout takes the branch that drains and logs
                                    // the late data.
                                    TimeoutBool = true;
                                    break;
                                }
                                Thread.Sleep(1);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Debug(ex);
                            counterErr++;
                        }

                    }

                    if (TimeoutBool == false)
                    {
                        uint size_serial = 0;
                        if (serial.Type == TransportType.SERIAL)
                        {
                            try
                            {
                                size_serial = (uint)((serial.IsConnected()) ? ((SerialTransport)serial).serialPort.BytesToRead : 0);
                            }
                            catch (Exception ex)
                            {
                                Logger.Debug(ex);
                                counterErr++;
                            }
                        }
                        else
                            size_serial = 256;
                        if (size_serial != 0)
                        {
                            try
                            {
                                if (StopFlag != null && StopFlag())
                                    return null;


                                // Sized to what was buffered at the time; n from the read may be
                                // smaller.
                                buf_respons = new byte[size_serial];

                                int n = (serial.IsConnected()) ? serial.Read(buf_respons, 0, (int)size_serial) : 0;

                                // A function byte with bit 7 set marks a Modbus exception reply.
                                // In that case the caller gets the fixed marker {255,255,128}
                                // instead of data.
                                if ((buf_respons.Length > 2) && ((buf_respons[1] & 0x80) > 0))
                                {
                                    buf = new byte[] { 255, 255, 128 };
                                    string messageErrorBad = "ERROR Получен ответ с кодом ошибки:" + BitConverter.ToString(buf_respons);
                                    Logger.Error(messageErrorBad);
                                    global::Utility.ModbusLogger.WriteLine(messageErrorBad);
                                }
                                else if (mB_Functions == MB_Functions.MB_WRITE_MULTIPLE_REGISTERS)
                                {
                                    
                                    if (StopFlag != null && StopFlag())
                                        return null;

                                    // On a good CRC the whole raw reply is returned rather than a
                                    // payload. The return inside the try still passes through the
                                    // finally block.
                                    if (ReadResponse(AddrMMReq, MbFuncReq, buf_respons, (uint)n))
                                    {
                                        string messageResponse = "<--From_" + DateTime.Now.ToLongTimeString() + "." + DateTime.Now.Millisecond.ToString("000") + $": {ByteArrayToString(buf_respons)}";
                                        global::Utility.ModbusLogger.WriteLine(messageResponse);

                                        ret = true;
                                        counterSucc++;

                                        buf = buf_respons;
                                        return buf;
                                    }
                                    else
                                    {
                                        Task.Delay(1);
                                    }


                                }

                                else
                                {
                                    // Replies to functions other than 65 must hold at least
                                    // MbCount bytes before they are checked.
                                    if (mB_Functions == MB_Functions.MB_USER_FUNCTION_65 || MbCount <= n)
                                    {
                                        if (checkResponse(buf_respons, (uint)n))
                                        {
                                            ret = true;
                                            counterSucc++;

                                            if (StopFlag != null && StopFlag())
                                                return null;


                                            if (ReadResponse(AddrMMReq, MbFuncReq, buf_respons, (uint)n))
                                            {
                                                string messageResponse = "<--From_" + DateTime.Now.ToLongTimeString() + "." + DateTime.Now.Millisecond.ToString("000") + $": {ByteArrayToString(buf_respons)}";
                                                global::Utility.ModbusLogger.WriteLine(messageResponse);

                                                // Register bytes start after the address, function
                                                // and byte count: for count=2 and reply 01 03 04 00
                                                // 0A 00 0B plus CRC, buf becomes 00 0A 00 0B.
                                                buf = new byte[count * 2];
                                                System.Buffer.BlockCopy(buf_respons, 3, buf, 0, count * 2);

                                            }
                                            else
                                            {
                                                Task.Delay(1);
                                            }

                                        }
                                        else
                                        {
                                            Task.Delay(1);
                                        }
                                    }
                                    else
                                    {
                                        Task.Delay(1);
                                    }
                                }

                            }
                            catch (Exception ex)
                            {
                                counterErr++;
                                Logger.Debug(ex);

                            }
                        }
                        else
                        {
                            Task.Delay(1);
                        }
                    }
                    else
                    {

                        // Reached only from serial polling, since TimeoutBool is set nowhere else,
                        // so the cast holds. The late bytes are read and dropped, and only the log
                        // text depends on whether any arrived.
                        uint size_serial = (uint)((serial.IsConnected()) ? ((SerialTransport)serial).serialPort.BytesToRead : 0);

                        buf_respons = new byte[size_serial];
                        if (serial.IsConnected())
                        {
                            serial.Read(buf_respons, 0, (int)size_serial);
                        }

                        counterErr++;

                        string message = "ERROR " + DateTime.Now.ToLongTimeString() + "." + DateTime.Now.Millisecond.ToString("000") + ":  Данные не получены. Время ожидания истекло";
                        if (size_serial != 0)
                        {
                            message = "ERROR " + DateTime.Now.ToLongTimeString() + "." + DateTime.Now.Millisecond.ToString("000") + ":  Данные получены после окончания ожидания ответа";
                        }

                        global::Utility.ModbusLogger.WriteLine(message);
                        Logger.Debug(message);

                        Task.Delay(1);
                    }


                }
                else
                {
                    // The link dropped between the write and the read.
                    string message = $"Не открыт {serial}";
                    global::Utility.ModbusLogger.WriteLine(message);
                    Logger.Debug(message);
                    counterErr++;
                }

                if (ret == false)
                {
                    string message = "ERROR прерван по ошибке ответа";
                    global::Utility.ModbusLogger.WriteLine(message);
                    Logger.Debug(message);

                }

                return buf;
            }
            finally
            {
                MutexIOMb_.Set();
            }

        }

        /// <summary>
        /// Returns null without taking the lock while IsExchange is false; otherwise it uses the
        /// stored transport and address.
        /// </summary>
        public byte[] SendRequest(MB_Functions mB_Functions, ushort addrMM, int count, ushort[] val = null, int timeWaitResponse_ms = 1000, int countTry = 3)
        {
            byte[] buf = null;

            if (this.IsExchange)
            {
                buf = SendRequestToPort(ref SerialPortActive_, AddrMb_, mB_Functions, addrMM, count, val, timeWaitResponse_ms, countTry);
            }
            return buf;
        }


        /// <summary>
        /// Same gate as SendRequest, routed to the function-65 path.
        /// </summary>
        public byte[] SendRequest_fun65(MB_Functions mB_Functions, ushort subfunctionCode, int count, byte[] val = null, int timeWaitResponse_ms = 1000, int countTry = 3)
        {
            byte[] buf = null;

            if (this.IsExchange)
            {
                buf = SendRequestToPort_fun65(ref SerialPortActive_, AddrMb_, mB_Functions, subfunctionCode, count, val, timeWaitResponse_ms, countTry);
            }
            return buf;
        }
        /// <summary>
        /// The result depends only on checkResponse; the address and function arguments do not
        /// affect it.
        /// </summary>
        public bool ReadResponse(uint addrMm, MB_Functions mB_Functions, byte[] buf, uint count)
        {
            if (checkResponse(buf, count))
                return true;

            return false;
        }
        /// <summary>
        /// count must lie between 2 and buf.Length. For a 7-byte frame, the CRC of the first 5
        /// bytes is compared with (buf[6] &lt;&lt; 8) | buf[5].
        /// </summary>
        public bool checkResponse(byte[] buf, uint count)
        {
            if (count == 0)
            {
                Logger.Error("Пустой ответ");
                return false;
            }

            Utility.Crc crc = new Utility.Crc();

            ushort calcCrc = crc.crc16(buf, count - 2);
            ushort modbusCrc = (ushort)((buf[count - 1] << 8) | (buf[count - 2]));

            // если CRC правильный , то вернем true
            if (calcCrc == modbusCrc)
            {
                return true;
            }

            Logger.Error($"CRC {modbusCrc} не равен {calcCrc} из {BitConverter.ToString(buf)}");
            return false;
        }

        /// <summary>
        /// Returns a fixed text when the link is closed, so the address is shown only while the
        /// link is open.
        /// </summary>
        public override string ToString()
        {
            string str = string.Empty;

            if (SerialIsOpen())
            {
                str = string.Format("Адрес:{0}, {1}", AddrMb_, SerialPortActive_.ToString());
            }
            else
            {
                str = "не активен";
            }

            return str;
        }

        /// <summary>
        /// Returns 0 while the link is closed, which callers cannot tell apart from a device at
        /// address 0.
        /// </summary>
        public uint GetAddr()
        {
            uint addr = 0;

            if (SerialIsOpen())
            {
                addr = AddrMb_;
            }
            else
            {
                addr = 0;
            }

            return addr;
        }

        /// <summary>
        /// Returns an empty string while the link is closed.
        /// </summary>
        public string GetPort()
        {
            string str = string.Empty;

            if (SerialIsOpen())
            {
                str = SerialPortActive_.ToString();
            }
            else
            {
                str = "";
            }

            return str;
        }

        /// <summary>
        /// Replaces any previously set delegate; only one stop condition is active at a time.
        /// </summary>
        public void setStopFlag(StopDelegateFlag action)
        {
            StopFlag = action;
        }

        /// <summary>
        /// Also called from Dispose, so a disposed instance no longer holds the delegate.
        /// </summary>
        public void ResetStopFlag()
        {
            StopFlag = null;
        }

        /// <summary>
        /// Clearing the stop flag runs even when disposing is false. The shared lock is left to
        /// the other instances.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            // A second Dispose call does nothing.
            if (!disposedValue)
            {
                if (disposing)
                {
                    // MutexIOMb_ is static: every other instance still takes it.
                }

                ResetStopFlag();
                disposedValue = true;
            }
        }

        /// <summary>
        /// Reachable only through an IDisposable reference or a using statement. It calls
        /// Dispose(true), and the class declares no finalizer that would call Dispose(false).
        /// </summary>
        void IDisposable.Dispose()
        {
            // Не изменяйте этот код. Разместите код очистки выше в методе Dispose(bool disposing).
            Dispose(true);
        }

    }
}
