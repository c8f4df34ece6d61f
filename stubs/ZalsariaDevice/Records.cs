// Stand-in for the Zalsaria field device (hardware, not rebuilt): journal and snapshot records it holds.
using System.Collections.Generic;

namespace ZalsariaStandIn
{
    /// <summary>
    /// One entry of a device journal (function 65, sub-function 25). On the wire it is the 28-byte
    /// little-endian record JournalEntryInfomations reads: overheat duration u64, timestamp u64
    /// (Unix milliseconds), x u16, y u16, file size u32, snapshot number u16, max overheat u16
    /// (JournalRecords sends the 18-byte short form, or two more bytes, by firmware revision).
    /// </summary>
    public class JournalRecord
    {
        public ulong OverheatDurationMs;
        public ulong TimestampMs;
        public ushort X;
        public ushort Y;
        public uint FileSize;
        public short Number;
        public ushort MaxOverheatT;

        public const int Size = 28;

        public void WriteTo(List<byte> buf)
        {
            Bytes.PutU64(buf, OverheatDurationMs);
            WriteShortTo(buf);
            Bytes.PutU16(buf, MaxOverheatT);
        }

        /// <summary>
        /// The 18-byte version-1 picture record (sub-functions 21 and 22): timestamp u64, x, y,
        /// file size u32, snapshot number u16, little-endian.
        /// </summary>
        public void WriteShortTo(List<byte> buf)
        {
            Bytes.PutU64(buf, TimestampMs);
            Bytes.PutU16(buf, X);
            Bytes.PutU16(buf, Y);
            Bytes.PutU32(buf, FileSize);
            Bytes.PutU16(buf, (ushort)Number);
        }
    }

    /// <summary>
    /// One thermal snapshot (picture record). Number is the snapshot number, which also names its
    /// file /s/f/NNNN.i. Active and NotReset are the two pixel-matrix bits of sub-function 23;
    /// Stage (0 or 1) is kept in the snapshot list /s/sni.
    /// </summary>
    public class SnapshotRecord : JournalRecord
    {
        public bool Active;
        public bool NotReset;
        public byte Stage;

        public const int SizeVer1 = 18;
        public const int SizeVer2 = 28;

        public static string FilePath(int number)
        {
            return "/s/f/" + number.ToString("0000") + ".i";
        }
    }

    /// <summary>
    /// Little-endian writers and readers for the device's own records and function 65 parameters.
    /// </summary>
    public static class Bytes
    {
        public static void PutU16(List<byte> buf, ushort v)
        {
            buf.Add((byte)v);
            buf.Add((byte)(v >> 8));
        }

        public static void PutU16BigEndian(List<byte> buf, ushort v)
        {
            buf.Add((byte)(v >> 8));
            buf.Add((byte)v);
        }

        public static void PutU32(List<byte> buf, uint v)
        {
            for (int i = 0; i < 4; i++)
            {
                buf.Add((byte)(v >> (8 * i)));
            }
        }

        public static void PutU64(List<byte> buf, ulong v)
        {
            for (int i = 0; i < 8; i++)
            {
                buf.Add((byte)(v >> (8 * i)));
            }
        }

        public static uint GetU32(byte[] buf, int offset)
        {
            return (uint)(buf[offset] | (buf[offset + 1] << 8) | (buf[offset + 2] << 16) | (buf[offset + 3] << 24));
        }

        public static short GetI16BigEndian(byte[] buf, int offset)
        {
            return (short)((buf[offset] << 8) | buf[offset + 1]);
        }
    }
}
