/*
 * Implements a Bluetooth LE transport that carries one Modbus frame per Write and returns one
 * reassembled frame per Read. Connect finds the device by its 64-bit address and lists its GATT
 * services uncached. It binds the iris profile first and falls back to NUS; TryBind stores the
 * notify and write characteristics, subscribes to notifications and hooks
 * Characteristic_ValueChanged. Notifications are assembled into the shared MBPacketBuf under
 * packetLock, either from numbered blocks (iris) or by Modbus frame length (nus), and
 * packetReceived wakes a waiting Read. Every WinRT async call is made blocking through WaitOp.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Foundation;
using Windows.Security.Cryptography;
using Windows.Storage.Streams;

namespace Transport
{
    public partial class BleTransport : ITransport, IDisposable
    {
        // UUID проприетарного сервиса iris (v3)
        private static readonly Guid ServiceUuid =
            new Guid("d973f2e0-b19e-11e2-9e96-0800200c9a66");
        private static readonly Guid NotifyCharUuid =
            new Guid("d973f2e1-b19e-11e2-9e96-0800200c9a66");
        private static readonly Guid WriteCharUuid =
            new Guid("d973f2e2-b19e-11e2-9e96-0800200c9a66");
        // Nordic UART Service (NUS) UUIDs
        private static readonly Guid NusServiceUuid =
            new Guid("6e400001-b5a3-f393-e0a9-e50e24dcca9e");
        private static readonly Guid NusNotifyCharUuid =
            new Guid("6e400003-b5a3-f393-e0a9-e50e24dcca9e");
        private static readonly Guid NusWriteCharUuid =
            new Guid("6e400002-b5a3-f393-e0a9-e50e24dcca9e");
        /// <summary>
        /// Held from Connect onwards; IsConnected checks both that it is set and that its
        /// ConnectionStatus is Connected.
        /// </summary>
        private BluetoothLEDevice bluetoothLeDevice;
        private ulong mac;
        /// <summary>
        /// Notify characteristic chosen by TryBind; it is null until binding succeeds and is set
        /// back to null when the notification subscription fails.
        /// </summary>
        private GattCharacteristic readCharacteristic;
        /// <summary>
        /// Write characteristic used by Write and WriteRaw; Write returns 0 while it is null.
        /// </summary>
        private GattCharacteristic writeCharacteristic;
        // пробуем по порядку: proprietary Iris (v3), затем NUS (v4)
        private string activeProfile; // "iris" | "nus"

        public TransportType Type { get { return TransportType.BLE; } }
        public ulong Mac { get { return this.mac; } }
        // причина последнего неудавшегося Connect: какой шаг не прошёл
        public string LastConnectError { get; private set; }

        public string ActiveProfile { get { return this.activeProfile; } }

        // без ответа, если характеристика это поддерживает, иначе обычная запись
        private GattWriteOption writeOption = GattWriteOption.WriteWithoutResponse;

        /// <summary>
        /// Read waits this long on packetReceived before giving up and returning 0.
        /// </summary>
        private int readTimeoutMs = 500;
        private int writeTimeoutMs = 500;

        /// <summary>
        /// Guards mbpacket and the reset of packetReceived, because the notification callback can
        /// run at the same time as Read or DiscardInBuf.
        /// </summary>
        private readonly object packetLock = new object();
        /// <summary>
        /// Set only when mbpacket holds a complete frame; it is reset together with mbpacket.init
        /// under packetLock, so the flag and the buffer state change as one step.
        /// </summary>
        private readonly ManualResetEventSlim packetReceived =
            new ManualResetEventSlim(false);

        /// <summary>
        /// Single reassembly buffer shared by both profiles, so at most one completed frame is held
        /// for Read at a time.
        /// </summary>
        private MBPacketBuf mbpacket = new MBPacketBuf();


        public BleTransport(ulong mac_)
        {
            this.mac = mac_;
        }

        /// <summary>
        /// Returns true only when a profile is bound; on every other path LastConnectError names
        /// the failed step and Disconnect runs. If the iris service exists but binding fails and
        /// NUS is absent, the iris TryBind message is kept, because the text listing the device's
        /// services is written only when neither service is found. Exceptions from WaitOp for
        /// failed or cancelled operations become type, HRESULT and message text, with the inner
        /// exception appended.
        /// </summary>
        public bool Connect()
        {
            bool connected = false;
            this.LastConnectError = null;
            if (this.bluetoothLeDevice != null)
            {
                // A previous connection is dropped first, so a reconnect starts from a fresh
                // device object.
                Disconnect();
            }

            try
            {
                this.bluetoothLeDevice = WaitOp(
                    BluetoothLEDevice.FromBluetoothAddressAsync(this.mac));
                if (this.bluetoothLeDevice == null)
                {
                    this.LastConnectError = "FromBluetoothAddressAsync вернул null";
                }
                else
                {
                    this.LastConnectError = "связь " + bluetoothLeDevice.ConnectionStatus;

                    // Uncached, so the service list is read from the device instead of the system
                    // cache.
                    var servicesResult = WaitOp(
                        this.bluetoothLeDevice.GetGattServicesAsync(
                            BluetoothCacheMode.Uncached));
                    if (servicesResult == null ||
                        servicesResult.Status != GattCommunicationStatus.Success)
                    {
                        this.LastConnectError = "список сервисов: " +
                            (servicesResult == null ? "null" : servicesResult.Status.ToString());
                    }
                    else
                    {
                        GattDeviceService irisService = FindService(servicesResult, ServiceUuid);
                        if (irisService != null)
                        {
                            connected = TryBind(irisService, NotifyCharUuid, WriteCharUuid, "iris");
                        }

                        // NUS is tried both when iris is absent and when binding iris failed.
                        if (!connected)
                        {
                            GattDeviceService nusService = FindService(servicesResult, NusServiceUuid);
                            if (nusService != null)
                            {
                                connected = TryBind(nusService, NusNotifyCharUuid, NusWriteCharUuid, "nus");
                            }
                            else if (irisService == null)
                            {
                                this.LastConnectError =
                                    "нет сервиса iris и NUS; сервисы устройства: " +
                                    FormatServices(servicesResult);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                this.LastConnectError = ex.GetType().Name + " 0x" + ex.HResult.ToString("X8") +
                    ": " + ex.Message;
                if (ex.InnerException != null)
                {
                    this.LastConnectError += " | " + ex.InnerException.GetType().Name +
                        ": " + ex.InnerException.Message;
                }
                Disconnect();
            }

            // Releases the device on every failure path, including those that only set
            // LastConnectError without throwing.
            if (!connected)
            {
                Disconnect();
            }
            return connected;
        }

        /// <summary>
        /// Linear search that returns the first service with the UUID, or null for a null result or
        /// service list.
        /// </summary>
        private static GattDeviceService FindService(GattDeviceServicesResult result, Guid uuid)
        {
            if (result == null || result.Services == null)
                return null;
            foreach (GattDeviceService s in result.Services)
            {
                if (s.Uuid == uuid)
                    return s;
            }
            return null;
        }

        /// <summary>
        /// Binds one profile. It reads the characteristics uncached and requires the notify UUID
        /// with the Notify property and the write UUID with Write or WriteWithoutResponse, then
        /// writes the client configuration descriptor to enable notifications. Any failed check
        /// returns false with LastConnectError set. The fields are assigned only after the property
        /// checks pass, and cleared again if the subscription write fails.
        /// </summary>
        private bool TryBind(GattDeviceService service, Guid notifyUuid, Guid writeUuid, string profile)
        {
            var charactResult = WaitOp(service.GetCharacteristicsAsync(BluetoothCacheMode.Uncached));
            if (charactResult == null ||
                charactResult.Status != GattCommunicationStatus.Success)
            {
                this.LastConnectError = profile + ": список характеристик " +
                    (charactResult == null ? "null" : charactResult.Status.ToString());
                return false;
            }

            GattCharacteristic notify = FindCharacteristic(charactResult, notifyUuid);
            GattCharacteristic write = FindCharacteristic(charactResult, writeUuid);

            bool notifyOk = notify != null &&
                            notify.CharacteristicProperties.HasFlag(
                                GattCharacteristicProperties.Notify);
            bool writeNorspOk = write != null &&
                                write.CharacteristicProperties.HasFlag(
                                    GattCharacteristicProperties.WriteWithoutResponse);
            bool writeNormalOk = write != null &&
                                 write.CharacteristicProperties.HasFlag(
                                     GattCharacteristicProperties.Write);

            // Example: a write characteristic with only Write gives writeNorspOk false and
            // writeNormalOk true, so binding goes on with WriteWithResponse; one with neither
            // property fails here.
            if (!notifyOk || (!writeNorspOk && !writeNormalOk))
            {
                this.LastConnectError = profile + ": характеристики notify=" + notifyOk +
                    " writeWithoutResponse=" + writeNorspOk + " write=" + writeNormalOk +
                    "; на сервисе: " + FormatCharacteristics(charactResult);
                return false;
            }

            this.readCharacteristic = notify;
            this.writeCharacteristic = write;
            // запись без ответа, если поддерживается, иначе обычный Write
            this.writeOption = writeNorspOk
                ? GattWriteOption.WriteWithoutResponse
                : GattWriteOption.WriteWithResponse;

            GattCommunicationStatus status = WaitOp(
                this.readCharacteristic.WriteClientCharacteristicConfigurationDescriptorAsync(
                    GattClientCharacteristicConfigurationDescriptorValue.Notify));
            if (status != GattCommunicationStatus.Success)
            {
                this.LastConnectError = profile + ": подписка Notify " + status;
                this.readCharacteristic = null;
                this.writeCharacteristic = null;
                return false;
            }

            // activeProfile is set before the handler is attached, because
            // Characteristic_ValueChanged picks NUS or block reassembly from it; DiscardInBuf
            // drops any frame left from an earlier connection.
            this.activeProfile = profile;
            DiscardInBuf();
            this.readCharacteristic.ValueChanged += Characteristic_ValueChanged;

            // для NUS после подписки на Notify выдерживается пауза
            if (profile == "nus")
            {
                Thread.Sleep(250);
            }

            // Clears the message left by an earlier failed attempt, for example a failed iris bind
            // followed by a successful NUS bind.
            this.LastConnectError = null;
            return true;
        }

        private static GattCharacteristic FindCharacteristic(
            GattCharacteristicsResult result, Guid uuid)
        {
            if (result == null || result.Characteristics == null)
                return null;
            foreach (GattCharacteristic c in result.Characteristics)
            {
                if (c.Uuid == uuid)
                    return c;
            }
            return null;
        }

        /// <summary>
        /// Builds a comma-separated list of at most eight service UUIDs for error text. With ten
        /// services the result is eight UUIDs followed by ", ..."; a null or empty list gives the
        /// fixed "нет" text.
        /// </summary>
        private static string FormatServices(GattDeviceServicesResult result)
        {
            if (result == null || result.Services == null || result.Services.Count == 0)
                return "нет";
            string s = "";
            int n = 0;
            foreach (GattDeviceService svc in result.Services)
            {
                if (n >= 8) { s += ", ..."; break; }
                if (n > 0) s += ", ";
                s += svc.Uuid.ToString();
                n++;
            }
            return s;
        }

        /// <summary>
        /// Uses the same eight-entry limit, with each entry written as UUID=property flags, so a
        /// failed bind shows what the service actually offers.
        /// </summary>
        private static string FormatCharacteristics(GattCharacteristicsResult result)
        {
            if (result == null || result.Characteristics == null || result.Characteristics.Count == 0)
                return "нет";
            string s = "";
            int n = 0;
            foreach (GattCharacteristic c in result.Characteristics)
            {
                if (n >= 8) { s += ", ..."; break; }
                if (n > 0) s += ", ";
                s += c.Uuid.ToString() + "=" + c.CharacteristicProperties;
                n++;
            }
            return s;
        }

        /// <summary>
        /// Stores the value Read waits with (the read timeout) and the values the getters report;
        /// no BLE call is reconfigured.
        /// </summary>
        public void setTimeouts(int readTimeoutMs_, int writeTimeoutMs_)
        {
            this.readTimeoutMs = readTimeoutMs_;
            this.writeTimeoutMs = writeTimeoutMs_;
        }

        public int getReadTimeoutMs()
        {
            return this.readTimeoutMs;
        }

        public int getWriteTimeoutMs()
        {
            return this.writeTimeoutMs;
        }

        public string getPortType()
        {
            return "BLE";
        }

        /// <summary>
        /// Same as DiscardInBuf: drops any pending or partial received frame; there is no outgoing
        /// buffer to clear.
        /// </summary>
        public void DiscardBuffer()
        {
            DiscardInBuf();
        }
        public void setReadTimeout(int readTimeoutMs_)
	{
		this.readTimeoutMs = readTimeoutMs_;
	}

        /// <summary>
        /// True only with a device and both characteristics bound and the link reported as
        /// Connected; a dropped link makes it false even though the fields stay set.
        /// </summary>
        public bool IsConnected()
        {
            if (this.bluetoothLeDevice == null ||
                this.readCharacteristic == null ||
                this.writeCharacteristic == null)
            {
                return false;
            }
            return this.bluetoothLeDevice.ConnectionStatus ==
                   BluetoothConnectionStatus.Connected;
        }

        // Общий контракт с остальным кодом: один кадр Modbus = одна пачка transport.Write().
        // v3 (proprietary): блоки по 19 байт с байтом заголовка (CTL_BYTE_START/CTL_BYTE_END + номер блока в младших битах)
        // v4 (NUS): без обёртки, куски по 20 байт; ответ собирается из notify-фрагментов
        //   по длине кадра.
        public int Write(byte[] buffer, int offset, int count)
        {
            // Returns the count of payload bytes sent, not counting header bytes, and 0 when
            // unbound or given nothing. In iris framing each block carries up to 19 payload bytes
            // after one header byte. For count 40, totalBlocks = (40+18)/19 = 3, with payloads 19,
            // 19 and 2 and headers 0x40, 0x01 and 0x82. A 10-byte frame is one block with header
            // 0xC0, carrying both start and end bits.
            if (this.writeCharacteristic == null || buffer == null || count <= 0)
            {
                return 0;
            }
            if (this.activeProfile == "nus")
            {
                return WriteRaw(buffer, offset, count);
            }

            int end = offset + count;
            int pos = 0;
            const int MAX_BLOCK_LEN = 20 - 1;
            int totalBlocks = (count + MAX_BLOCK_LEN - 1) / MAX_BLOCK_LEN;
            int written = 0;

            try
            {
                for (; pos < totalBlocks; pos++)
                {
                    // end - offset is what remains, because offset advances by blockSize after
                    // each successful block.
                    int blockSize = Math.Min(end - offset, MAX_BLOCK_LEN);
                    byte[] blockBuf = new byte[blockSize + 1];
                    blockBuf[0] = (byte)pos;
                    if (pos == 0)
                    {
                        blockBuf[0] |= (byte)MARKER.CTL_BYTE_START;
                    }
                    if (pos == totalBlocks - 1)
                    {
                        blockBuf[0] |= (byte)MARKER.CTL_BYTE_END;
                    }
                    Array.Copy(buffer, offset, blockBuf, 1, blockSize);
                    IBuffer writeBuffer = CryptographicBuffer.CreateFromByteArray(blockBuf);
                    GattCommunicationStatus writeStatus = WaitOp(
                        this.writeCharacteristic.WriteValueAsync(writeBuffer, this.writeOption));
                    // A failed block stops the frame, and the return value shows how many payload
                    // bytes went out before it; an exception from WaitOp also ends the loop with
                    // that partial count.
                    if (writeStatus != GattCommunicationStatus.Success)
                    {
                        break;
                    }
                    offset += blockSize;
                    written += blockSize;
                }
            }
            catch (Exception)
            {
            }
            return written;
        }

        /// <summary>
        /// NUS path: plain 20-byte chunks with no header, for example 45 bytes go out as 20, 20 and
        /// 5. Returns the bytes sent before the first failed write or exception.
        /// </summary>
        private int WriteRaw(byte[] buffer, int offset, int count)
        {
            int end = offset + count;
            int written = 0;
            try
            {
                while (offset < end)
                {
                    int chunk = Math.Min(20, end - offset);
                    byte[] data = new byte[chunk];
                    Array.Copy(buffer, offset, data, 0, chunk);
                    IBuffer writeBuffer = CryptographicBuffer.CreateFromByteArray(data);
                    GattCommunicationStatus writeStatus = WaitOp(
                        this.writeCharacteristic.WriteValueAsync(writeBuffer, this.writeOption));
                    if (writeStatus != GattCommunicationStatus.Success)
                    {
                        break;
                    }
                    offset += chunk;
                    written += chunk;
                    // The 1 ms pause comes only between chunks, never after the last one.
                    if (offset < end)
                    {
                        Thread.Sleep(1);
                    }
                }
            }
            catch (Exception)
            {
            }
            return written;
        }

        /// <summary>
        /// Blocks up to readTimeoutMs for a completed frame and returns 0 on timeout. The frame is
        /// copied from the start of mbpacket.buf into buffer at offset and cut to count; any excess
        /// is lost because the packet is reset afterwards. If the state is no longer RECEIVED when
        /// the lock is taken, 0 is returned.
        /// </summary>
        public int Read(byte[] buffer, int offset, int count)
        {
            if (buffer == null || count <= 0)
            {
                return 0;
            }
            if (!packetReceived.Wait(readTimeoutMs))
            {
                return 0;
            }
            lock (packetLock)
            {
                int read = 0;
                if (mbpacket.state == MBPacketBuf.State.RECEIVED)
                {
                    read = Math.Min(count, mbpacket.len);
                    Array.Copy(mbpacket.buf, 0, buffer, offset, read);
                }
                // Init and Reset happen together under packetLock, so the callback never meets an
                // emptied buffer with the event still set.
                mbpacket.init();
                packetReceived.Reset();
                return read;
            }
        }

        public void DiscardInBuf()
        {
            lock (packetLock)
            {
                mbpacket.init();
                packetReceived.Reset();
            }
        }

        /// <summary>
        /// Formats the MAC as 12 zero-padded uppercase hex digits after "BLE:", with a "-" prefix
        /// while IsConnected is false.
        /// </summary>
        public override string ToString()
        {
            string str = string.Format("BLE:{0:X12}", mac);
            if (!IsConnected())
            {
                str = "-" + str;
            }
            return str;
        }

        // синхронное ожидание завершения асинхронной операции WinRT
        private static T WaitOp<T>(IAsyncOperation<T> op)
        {
            // Blocks the calling thread until a WinRT operation ends; a null op yields default(T).
            // Completed is assigned only while the op is still Started, and the status is checked
            // again after assigning it, so a completion in between still releases WaitOne. Any
            // final status other than Completed, such as Error or Canceled, becomes an
            // InvalidOperationException.
            if (op == null)
                return default(T);
            if (op.Status == AsyncStatus.Started)
            {
                using (ManualResetEvent evt = new ManualResetEvent(false))
                {
                    op.Completed = (info, asyncStatus) =>
                    {
                        try { evt.Set(); } catch { }
                    };
                    if (op.Status != AsyncStatus.Started)
                    {
                        try { evt.Set(); } catch { }
                    }
                    evt.WaitOne();
                }
            }
            if (op.Status != AsyncStatus.Completed)
            {
                throw new InvalidOperationException("BLE operation failed: " + op.Status);
            }
            return op.GetResults();
        }

        // v4 (NUS): сырой поток — склеиваем notify-фрагменты, пока не наберётся
        // кадр Modbus по длине из его заголовка.
        private void AppendRaw(byte[] data, int len)
        {
            // NUS reassembly. A fragment that would overflow the 256-byte buffer is dropped and
            // the packet marked PARTIAL without signalling Read. Otherwise the bytes are appended,
            // and once RawFrameLength reports a complete frame, len is cut to that length, so
            // trailing bytes in the same fragment are dropped. Example: fragments of 20 and 7
            // bytes for a response with byte count 20 give 27 bytes, frameLen 3+20+2 = 25, and
            // Read gets 25.
            if (mbpacket.len + len > mbpacket.buf.Length)
            {
                mbpacket.state = MBPacketBuf.State.PARTIAL;
                return;
            }
            Array.Copy(data, 0, mbpacket.buf, mbpacket.len, len);
            mbpacket.len += len;
            int frameLen = RawFrameLength(mbpacket.buf, mbpacket.len);
            if (frameLen > 0 && frameLen <= mbpacket.len)
            {
                mbpacket.len = frameLen;
                mbpacket.state = MBPacketBuf.State.RECEIVED;
                packetReceived.Set();
                return;
            }
            mbpacket.state = MBPacketBuf.State.RECEIVING;
        }

        /// <summary>
        /// Returns the full Modbus frame length from the function code at buf[1], or 0 while more
        /// bytes are needed. Exception responses (high bit set) are 5 bytes, and codes 0x05, 0x06,
        /// 0x0F and 0x10 are fixed 8-byte responses. Code 0x41 is 5 + buf[4] + 2 bytes, and any
        /// other code is read as a byte-count response with the count at buf[2]. Each length
        /// includes the 2 trailing CRC bytes.
        /// </summary>
        private static int RawFrameLength(byte[] buf, int len)
        {
            if (len < 2)
            {
                return 0;
            }
            int cmd = buf[1] & 0xFF;
            if ((cmd & 0x80) != 0)
            {
                if (len < 5)
                    return 0;
                return 5;
            }
            if (cmd == 0x05 || cmd == 0x06 || cmd == 0x0F || cmd == 0x10)
            {
                if (len < 8)
                    return 0;
                return 8;
            }
            if (cmd == 0x41)
            {
                if (len < 5)
                    return 0;
                int dmLen = 5 + (buf[4] & 0xFF) + 2;
                if (len < dmLen)
                    return 0;
                return dmLen;
            }
            if (len < 3)
            {
                return 0;
            }
            // Example: buf[2] = 4 gives 3 + 4 + 2 = 9 bytes.
            int pl = 3 + (buf[2] & 0xFF) + 2;
            if (len < pl)
                return 0;
            return pl;
        }

        /// <summary>
        /// Runs for each notification on the WinRT callback thread. Empty values are ignored;
        /// otherwise the bytes are copied out and handled under packetLock, through AppendRaw for
        /// NUS or through iris block reassembly. Iris reassembly expects block 0 with the start
        /// bit, then consecutive indexes, with the end bit on the last block.
        /// </summary>
        private void Characteristic_ValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
        {
            const int GATT_HEADER = 1;
            var reader = DataReader.FromBuffer(args.CharacteristicValue);
            int len = (int)args.CharacteristicValue.Length;
            if (len < GATT_HEADER)
            {
                return;
            }
            byte[] buf = new byte[len];
            reader.ReadBytes(buf);

            lock (packetLock)
            {
                if (activeProfile == "nus")
                {
                    AppendRaw(buf, len);
                    return;
                }
                // v3: блок 19 байт + байт заголовка; номер блока всегда умещается в 6 бит
                int blockIdx = buf[0] & (byte)MARKER.CTL_BYTE_BLOCK_NUM;
                // A start block with index 0 always begins a new frame and discards anything
                // unread or partial.
                if ((buf[0] & (byte)MARKER.CTL_BYTE_START) != 0 && blockIdx == 0)
                {
                    mbpacket.init();
                }
                // The fragment is rejected and the packet marked PARTIAL when it would overflow
                // the 256-byte buffer, carries the start bit with a nonzero index, or arrives out
                // of sequence. Read is not signalled, so the frame is lost until the next start
                // block resets it. Example: headers 0x40 then 0x02 give index 2 against
                // nextPartIdx 1, so the second block is dropped.
                if (mbpacket.offset + len - GATT_HEADER > mbpacket.buf.Length ||
                    ((buf[0] & (byte)MARKER.CTL_BYTE_START) != 0 && blockIdx != 0) ||
                    blockIdx != mbpacket.nextPartIdx)
                {
                    mbpacket.state = MBPacketBuf.State.PARTIAL;
                    return;
                }

                Array.Copy(buf, GATT_HEADER, mbpacket.buf, mbpacket.offset, len - GATT_HEADER);
                mbpacket.len += len - GATT_HEADER;
                mbpacket.offset += len - GATT_HEADER;
                mbpacket.nextPartIdx++;

                // Only the end bit completes a frame; for example, headers 0x40, 0x01 and 0x82
                // yield 19 + 19 bytes plus the payload of the last block.
                if ((buf[0] & (byte)MARKER.CTL_BYTE_END) != 0)
                {
                    mbpacket.state = MBPacketBuf.State.RECEIVED;
                    packetReceived.Set();
                    return;
                }
                mbpacket.state = MBPacketBuf.State.RECEIVING;
            }
        }

        /// <summary>
        /// Header byte layout: bit 6 marks the first block, bit 7 the last, and the low 6 bits hold
        /// the block index.
        /// </summary>
        private enum MARKER
        {
            CTL_BYTE_START = 0x40,
            CTL_BYTE_END = 0x80,
            CTL_BYTE_BLOCK_NUM = 0x3F
        };

        /// <summary>
        /// Reassembly state. In iris mode len and offset advance together, while NUS uses only len;
        /// nextPartIdx is the block index expected next.
        /// </summary>
        private class MBPacketBuf
        {
            public byte[] buf = new byte[256];
            public int len;
            public int offset;
            public int nextPartIdx;
            public State state;

            public void init()
            {
                len = offset = nextPartIdx = 0;
                state = State.EMPTY;
            }

            public enum State
            {
                EMPTY,
                RECEIVING,
                RECEIVED,
                PARTIAL
            };
        }

        #region IDisposable Support
            private bool disposedValue = false;

        /// <summary>
        /// Only the disposing path disconnects and disposes the event; the finalizer path only
        /// marks the object disposed.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    Disconnect();
                    this.packetReceived.Dispose();
                }
                disposedValue = true;
            }
        }

        ~BleTransport()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
