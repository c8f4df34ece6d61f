// Stand-in for the Zalsaria field device (hardware, not rebuilt): Modbus RTU framing, registers and serial line.
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;

namespace ZalsariaStandIn
{
    /// <summary>
    /// An inclusive range of holding registers the device holds.
    /// </summary>
    public struct RegisterRange
    {
        public ushort First;
        public ushort Last;

        public RegisterRange(ushort first, ushort last)
        {
            First = first;
            Last = last;
        }

        public bool Contains(int register)
        {
            return register >= First && register <= Last;
        }
    }

    /// <summary>
    /// One Zalsaria device on a Modbus RTU line: function 0x03, 0x06, 0x10 over Registers and
    /// function 65 over Files, Snapshots and Journals. Every reply is computed from what it holds
    /// and what was written to it. Handle is the frame-in, reply-out core; Start serves it on a
    /// serial port from a background thread.
    /// </summary>
    public sealed partial class ZalsariaDevice : IDisposable
    {
        public const byte FnReadHolding = 0x03;
        public const byte FnWriteSingle = 0x06;
        public const byte FnWriteMultiple = 0x10;
        public const byte FnUser65 = 0x41;

        public const byte ExIllegalFunction = 0x01;
        public const byte ExIllegalAddress = 0x02;
        public const byte ExIllegalValue = 0x03;

        private readonly object sync = new object();
        private byte address;
        private SerialPort port;
        private Thread thread;
        private volatile bool running;

        public ZalsariaDevice(byte address = 1)
        {
            Registers = new ushort[65536];
            HeldRanges = new List<RegisterRange>();
            ReadOnlyRegisters = new HashSet<ushort>();
            Files = new Dictionary<string, byte[]>();
            Snapshots = new List<SnapshotRecord>();
            Journals = new Dictionary<byte, List<JournalRecord>>();
            Seed();
            Address = address;
        }

        /// <summary>
        /// The slave address it answers. Setting it also sets the Modbus address setting (0x0339).
        /// </summary>
        public byte Address
        {
            get { return address; }
            set
            {
                address = value;
                Registers[RegModbusAddress] = value;
            }
        }

        /// <summary>
        /// The holding registers, big-endian each on the wire. A test may change any of them.
        /// </summary>
        public ushort[] Registers { get; private set; }

        /// <summary>
        /// A read or write touching a register outside these ranges gets exception 02.
        /// </summary>
        public List<RegisterRange> HeldRanges { get; private set; }

        /// <summary>
        /// Registers the device computes itself (access level, activation status): a write to them
        /// gets exception 02. A test still sets them through Registers.
        /// </summary>
        public HashSet<ushort> ReadOnlyRegisters { get; private set; }

        /// <summary>
        /// Files by path (/s/calib, /s/el, /s/f/0007.i ...). A write through function 65 is read back
        /// as written.
        /// </summary>
        public Dictionary<string, byte[]> Files { get; private set; }

        /// <summary>
        /// The picture records (sub-functions 21 to 24), looked up by Number.
        /// </summary>
        public List<SnapshotRecord> Snapshots { get; private set; }

        /// <summary>
        /// Journals by type byte (sub-function 25), each oldest first.
        /// </summary>
        public Dictionary<byte, List<JournalRecord>> Journals { get; private set; }

        /// <summary>
        /// The password a write of 0x012A is compared with; a write of 0x0329 replaces it.
        /// </summary>
        public int Password { get; set; }

        /// <summary>
        /// The access level 0x0129 takes when the password matches (the app counts any level above 0
        /// as granted; 1 lets it write settings).
        /// </summary>
        public byte GrantedAccessLevel { get; set; } = 1;

        public bool IsHeld(int first, int count)
        {
            for (int reg = first; reg < first + count; reg++)
            {
                bool held = false;
                foreach (RegisterRange range in HeldRanges)
                {
                    if (range.Contains(reg))
                    {
                        held = true;
                        break;
                    }
                }
                if (!held)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Answers one whole request frame. Returns the reply frame, or null when the device stays
        /// silent: bad CRC, another address, or a frame whose length does not match its function.
        /// </summary>
        public byte[] Handle(byte[] request)
        {
            if (request == null || request.Length < 4 || !Crc.Check(request, 0, request.Length))
            {
                return null;
            }
            if (request[0] != Address)
            {
                return null;
            }
            if (FrameLength(request, 0, request.Length) != request.Length)
            {
                return null;
            }
            lock (sync)
            {
                switch (request[1])
                {
                    case FnReadHolding:
                        return ReadHolding(request);
                    case FnWriteSingle:
                        return WriteSingle(request);
                    case FnWriteMultiple:
                        return WriteMultiple(request);
                    case FnUser65:
                        return Function65(request);
                    default:
                        return Exception(request[1], ExIllegalFunction);
                }
            }
        }

        /// <summary>
        /// The length of the frame starting at offset, from its function code and length bytes:
        /// -1 when more bytes are needed to tell, 0 for a function code it cannot frame.
        /// </summary>
        public static int FrameLength(byte[] buf, int offset, int available)
        {
            if (available < 2)
            {
                return -1;
            }
            switch (buf[offset + 1])
            {
                case 0x01:
                case 0x02:
                case FnReadHolding:
                case 0x04:
                case 0x05:
                case FnWriteSingle:
                    return 8;
                case FnWriteMultiple:
                    return available < 7 ? -1 : 9 + buf[offset + 6];
                case FnUser65:
                    return available < 5 ? -1 : 5 + buf[offset + 4] + 2;
                default:
                    return 0;
            }
        }

        private byte[] ReadHolding(byte[] req)
        {
            int first = (req[2] << 8) | req[3];
            int count = (req[4] << 8) | req[5];
            // A read of no registers (MMIris reads its empty 0x0360 block) gets an empty reply.
            if (count > 125)
            {
                return Exception(FnReadHolding, ExIllegalValue);
            }
            if (!IsHeld(first, count))
            {
                return Exception(FnReadHolding, ExIllegalAddress);
            }
            BeforeRead(first, count);
            byte[] reply = new byte[5 + 2 * count];
            reply[0] = Address;
            reply[1] = FnReadHolding;
            reply[2] = (byte)(2 * count);
            for (int i = 0; i < count; i++)
            {
                ushort v = Registers[first + i];
                reply[3 + 2 * i] = (byte)(v >> 8);
                reply[4 + 2 * i] = (byte)v;
            }
            Crc.Append(reply, reply.Length - 2);
            return reply;
        }

        private byte[] WriteSingle(byte[] req)
        {
            int reg = (req[2] << 8) | req[3];
            if (!IsWritable(reg, 1))
            {
                return Exception(FnWriteSingle, ExIllegalAddress);
            }
            Registers[reg] = (ushort)((req[4] << 8) | req[5]);
            AfterWrite(reg, 1);
            return (byte[])req.Clone();
        }

        private byte[] WriteMultiple(byte[] req)
        {
            int first = (req[2] << 8) | req[3];
            int count = (req[4] << 8) | req[5];
            if (count < 1 || count > 123 || req[6] != 2 * count)
            {
                return Exception(FnWriteMultiple, ExIllegalValue);
            }
            if (!IsWritable(first, count))
            {
                return Exception(FnWriteMultiple, ExIllegalAddress);
            }
            for (int i = 0; i < count; i++)
            {
                Registers[first + i] = (ushort)((req[7 + 2 * i] << 8) | req[8 + 2 * i]);
            }
            AfterWrite(first, count);
            byte[] reply = new byte[8];
            Array.Copy(req, reply, 6);
            Crc.Append(reply, 6);
            return reply;
        }

        private bool IsWritable(int first, int count)
        {
            if (!IsHeld(first, count))
            {
                return false;
            }
            // A new password is taken only while access is granted.
            if (Registers[RegAccessLevel] == 0 && Overlaps(first, count, RegNewPassword, 1))
            {
                return false;
            }
            for (int reg = first; reg < first + count; reg++)
            {
                if (ReadOnlyRegisters.Contains((ushort)reg))
                {
                    return false;
                }
            }
            return true;
        }

        private byte[] Exception(byte function, byte code)
        {
            byte[] reply = new byte[5];
            reply[0] = Address;
            reply[1] = (byte)(function | 0x80);
            reply[2] = code;
            Crc.Append(reply, 3);
            return reply;
        }

        /// <summary>
        /// Opens the port (8 data bits, no parity, one stop bit) and serves it on a background
        /// thread until Stop. The Modbus speed setting (0x033A) follows the baud rate.
        /// </summary>
        public void Start(string portName, int baudRate = 115200)
        {
            lock (sync)
            {
                if (port != null)
                {
                    throw new InvalidOperationException("The device is already serving " + port.PortName);
                }
                SerialPort sp = new SerialPort(portName, baudRate, Parity.None, 8, StopBits.One);
                sp.ReadTimeout = 20;
                sp.WriteTimeout = 2000;
                sp.Open();
                port = sp;
                int speed = Array.IndexOf(BaudRatesBySpeedIndex, baudRate);
                if (speed >= 0)
                {
                    Registers[RegModbusSpeed] = (ushort)speed;
                }
                running = true;
                thread = new Thread(Serve);
                thread.IsBackground = true;
                thread.Name = "ZalsariaDevice " + portName;
                thread.Start();
            }
        }

        public void Stop()
        {
            SerialPort sp;
            Thread th;
            lock (sync)
            {
                running = false;
                sp = port;
                th = thread;
                port = null;
                thread = null;
            }
            if (sp != null)
            {
                try
                {
                    sp.Close();
                }
                catch (Exception)
                {
                }
            }
            if (th != null && th != Thread.CurrentThread)
            {
                th.Join(2000);
            }
            if (sp != null)
            {
                sp.Dispose();
            }
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>
        /// Reads what arrives, cuts it into frames by function code and length, and answers each.
        /// A frame with a bad CRC or an unknown function code loses its first byte and the rest is
        /// parsed again; a partial frame left after a silence of 100 ms is dropped the same way.
        /// </summary>
        private void Serve()
        {
            SerialPort sp = port;
            byte[] chunk = new byte[1024];
            List<byte> buffer = new List<byte>();
            DateTime lastByte = DateTime.UtcNow;
            while (running)
            {
                int n;
                try
                {
                    n = sp.Read(chunk, 0, chunk.Length);
                }
                catch (TimeoutException)
                {
                    n = 0;
                }
                catch (Exception)
                {
                    if (!running)
                    {
                        break;
                    }
                    Thread.Sleep(10);
                    continue;
                }
                if (n > 0)
                {
                    for (int i = 0; i < n; i++)
                    {
                        buffer.Add(chunk[i]);
                    }
                    lastByte = DateTime.UtcNow;
                    Parse(sp, buffer, false);
                }
                else if (buffer.Count > 0 && (DateTime.UtcNow - lastByte).TotalMilliseconds > 100)
                {
                    Parse(sp, buffer, true);
                }
            }
        }

        private void Parse(SerialPort sp, List<byte> buffer, bool idle)
        {
            while (buffer.Count > 0)
            {
                byte[] data = buffer.ToArray();
                int length = FrameLength(data, 0, data.Length);
                if (length == -1 || (length > data.Length))
                {
                    if (!idle)
                    {
                        return;
                    }
                    buffer.RemoveAt(0);
                    continue;
                }
                if (length == 0 || !Crc.Check(data, 0, length))
                {
                    buffer.RemoveAt(0);
                    continue;
                }
                byte[] frame = new byte[length];
                Array.Copy(data, frame, length);
                buffer.RemoveRange(0, length);
                byte[] reply = Handle(frame);
                if (reply != null)
                {
                    try
                    {
                        sp.Write(reply, 0, reply.Length);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }
    }
}
