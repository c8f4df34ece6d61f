// Stand-in for the Zalsaria field device (hardware, not rebuilt): Modbus user function 65 (records and files).
using System;
using System.Collections.Generic;
using System.Text;

namespace ZalsariaStandIn
{
    public sealed partial class ZalsariaDevice
    {
        public const byte SubPictureCount = 21;
        public const byte SubPictureRecords = 22;
        public const byte SubPixelMatrix = 23;
        public const byte SubPictureRecordsVer2 = 24;
        public const byte SubJournal = 25;
        public const byte SubOpenFile = 31;
        public const byte SubWriteFile = 32;
        public const byte SubReadFile = 33;
        public const byte SubCloseFile = 34;

        /// <summary>
        /// Open mode 2 reads an existing file; any other mode (0 firmware/table upload, 1 calib)
        /// creates the file empty for writing.
        /// </summary>
        public const byte OpenModeRead = 2;

        /// <summary>
        /// Status byte after the length: 0 done, 1 refused (unknown sub-function, bad parameters,
        /// no such file or handle). A refusal carries no data, which the client reads as failure.
        /// </summary>
        public const byte Status65Ok = 0;
        public const byte Status65Refused = 1;

        /// <summary>
        /// Data after the status byte stays below 255 bytes (the client reads the length's low byte).
        /// </summary>
        public const int MaxData65 = 254;

        /// <summary>
        /// The snapshot list the system archive downloads: a u32 version (below 5, so the stage is
        /// a plain value), then SnapshotListCount records of 20 bytes LE: time u32 (Unix seconds),
        /// x u16, y u16, file size u32, number u16, 0 u16, stage u16, 0 u16. A snapshot's record
        /// is at its number modulo the count; the others are zero.
        /// </summary>
        public const string SnapshotListPath = "/s/sni";
        public const uint SnapshotListVersion = 1;
        public const int SnapshotListCount = 400;

        /// <summary>
        /// Journal entries per reply: as many 28-byte entries as 235 bytes hold, whatever the
        /// layout (MaxRecIn235 in the client).
        /// </summary>
        public const int MaxJournalEntries = 235 / JournalRecord.Size;

        private sealed class OpenFile
        {
            public string Path;
            public byte Mode;
        }

        private readonly Dictionary<byte, OpenFile> openFiles = new Dictionary<byte, OpenFile>();
        private readonly Dictionary<string, ulong> fileTimes = new Dictionary<string, ulong>();

        /// <summary>
        /// Request [A][41][sub][00][L][payload L][crc]; reply [A][41][sub][lenHi][lenLo][status]
        /// [data len-1][crc].
        /// </summary>
        private byte[] Function65(byte[] req)
        {
            byte sub = req[2];
            byte[] payload = new byte[req[4]];
            Array.Copy(req, 5, payload, 0, payload.Length);
            List<byte> data;
            switch (sub)
            {
                case SubPictureCount:
                    data = PictureCount();
                    break;
                case SubPictureRecords:
                    data = PictureRecords(payload, false);
                    break;
                case SubPixelMatrix:
                    data = PixelMatrix(payload);
                    break;
                case SubPictureRecordsVer2:
                    data = PictureRecords(payload, true);
                    break;
                case SubJournal:
                    data = JournalRecords(payload);
                    break;
                case SubOpenFile:
                    data = Open(payload);
                    break;
                case SubWriteFile:
                    data = Write(payload);
                    break;
                case SubReadFile:
                    data = Read(payload);
                    break;
                case SubCloseFile:
                    data = Close(payload);
                    break;
                default:
                    data = null;
                    break;
            }
            if (data != null && data.Count > MaxData65)
            {
                data = null;
            }
            int len = 1 + (data == null ? 0 : data.Count);
            byte[] reply = new byte[5 + len + 2];
            reply[0] = Address;
            reply[1] = FnUser65;
            reply[2] = sub;
            reply[3] = (byte)(len >> 8);
            reply[4] = (byte)len;
            reply[5] = data == null ? Status65Refused : Status65Ok;
            if (data != null)
            {
                data.CopyTo(reply, 6);
            }
            Crc.Append(reply, 5 + len);
            return reply;
        }

        /// <summary>
        /// Adds a snapshot and its file /s/f/NNNN.i; the record's FileSize becomes the file's length.
        /// </summary>
        public SnapshotRecord AddSnapshot(SnapshotRecord record, byte[] file)
        {
            lock (sync)
            {
                if (file != null)
                {
                    record.FileSize = (uint)file.Length;
                    Files[SnapshotRecord.FilePath(record.Number)] = file;
                }
                Snapshots.Add(record);
                return record;
            }
        }

        private SnapshotRecord FindSnapshot(int number)
        {
            foreach (SnapshotRecord s in Snapshots)
            {
                if (s.Number == number)
                {
                    return s;
                }
            }
            return null;
        }

        private int NewestSnapshotNumber()
        {
            int newest = -1;
            foreach (SnapshotRecord s in Snapshots)
            {
                newest = Math.Max(newest, s.Number);
            }
            return newest;
        }

        /// <summary>
        /// 21: [total u16 BE][not reset u16 BE], then the newest record in the 18-byte layout (the
        /// app reads its snapshot number at offset 4+16 to start the walk down).
        /// </summary>
        private List<byte> PictureCount()
        {
            int notReset = 0;
            foreach (SnapshotRecord s in Snapshots)
            {
                if (s.NotReset)
                {
                    notReset++;
                }
            }
            List<byte> data = new List<byte>();
            Bytes.PutU16BigEndian(data, (ushort)Snapshots.Count);
            Bytes.PutU16BigEndian(data, (ushort)notReset);
            SnapshotRecord newest = FindSnapshot(NewestSnapshotNumber());
            if (newest != null)
            {
                newest.WriteShortTo(data);
            }
            return data;
        }

        /// <summary>
        /// 22 / 24: payload [base i16 BE][count i16 BE]; the records numbered base, base-1, ...,
        /// base-count+1 that exist, newest first, 18 bytes (22) or 28 bytes (24) each, as many as fit.
        /// None gives an empty reply.
        /// </summary>
        private List<byte> PictureRecords(byte[] payload, bool ver2)
        {
            if (payload.Length < 4)
            {
                return null;
            }
            int first = Bytes.GetI16BigEndian(payload, 0);
            int count = Bytes.GetI16BigEndian(payload, 2);
            int size = ver2 ? SnapshotRecord.SizeVer2 : SnapshotRecord.SizeVer1;
            List<byte> data = new List<byte>();
            for (int k = 0; k < count && first - k >= 0 && data.Count + size <= MaxData65; k++)
            {
                SnapshotRecord s = FindSnapshot(first - k);
                if (s == null)
                {
                    continue;
                }
                if (ver2)
                {
                    s.WriteTo(data);
                }
                else
                {
                    s.WriteShortTo(data);
                }
            }
            return data;
        }

        /// <summary>
        /// 23: payload [curr i16 BE][count i16 BE]; reply [newest i16 BE][count i16 BE] and two bits
        /// a snapshot from newest down (bit 2k active, bit 2k+1 not reset, four a byte). Newest is
        /// curr, or the newest snapshot held when curr is past it.
        /// </summary>
        private List<byte> PixelMatrix(byte[] payload)
        {
            if (payload.Length < 4)
            {
                return null;
            }
            int curr = Bytes.GetI16BigEndian(payload, 0);
            int count = Bytes.GetI16BigEndian(payload, 2);
            int newest = Math.Min(curr, NewestSnapshotNumber());
            int n = newest < 0 ? 0 : Math.Min(Math.Max(count, 0), Math.Min(newest + 1, (MaxData65 - 4) * 4));
            List<byte> data = new List<byte>();
            Bytes.PutU16BigEndian(data, (ushort)(short)newest);
            Bytes.PutU16BigEndian(data, (ushort)n);
            byte[] bits = new byte[(n + 3) / 4];
            for (int k = 0; k < n; k++)
            {
                SnapshotRecord s = FindSnapshot(newest - k);
                int shift = (2 * k) % 8;
                if (s != null && s.Active)
                {
                    bits[k / 4] |= (byte)(1 << shift);
                }
                if (s != null && s.NotReset)
                {
                    bits[k / 4] |= (byte)(1 << (shift + 1));
                }
            }
            data.AddRange(bits);
            return data;
        }

        /// <summary>
        /// 25: payload [type u8][offset u32 LE][count u32 LE]. Offset counts back from the newest
        /// entry (0 = newest). Reply [offset u32][read u32][n u32] LE and n entries from index
        /// read towards the newest, oldest first; read is offset, or the oldest index held when
        /// offset is past it (the client then knows it has read everything). The entry layout
        /// follows the firmware revision as the app reads it: 18 bytes up to 450, 28 up to 470,
        /// then 30 (reserved and stage bytes added).
        /// </summary>
        private List<byte> JournalRecords(byte[] payload)
        {
            if (payload.Length < 9)
            {
                return null;
            }
            List<JournalRecord> journal;
            if (!Journals.TryGetValue(payload[0], out journal))
            {
                journal = new List<JournalRecord>();
            }
            uint offset = Bytes.GetU32(payload, 1);
            uint count = Bytes.GetU32(payload, 5);
            uint read = journal.Count == 0 ? 0u : Math.Min(offset, (uint)journal.Count - 1);
            uint n = journal.Count == 0 ? 0u : Math.Min(Math.Min(count, (uint)MaxJournalEntries), read + 1);
            List<byte> data = new List<byte>();
            Bytes.PutU32(data, offset);
            Bytes.PutU32(data, read);
            Bytes.PutU32(data, n);
            int revision = Registers[RegFirmwareRevision];
            for (uint i = 0; i < n; i++)
            {
                uint index = read - i;
                JournalRecord entry = journal[journal.Count - 1 - (int)index];
                if (revision <= 450)
                {
                    entry.WriteShortTo(data);
                    continue;
                }
                entry.WriteTo(data);
                if (revision > 470)
                {
                    data.AddRange(new byte[2]);
                }
            }
            return data;
        }

        /// <summary>
        /// 31: payload [mode][ASCII path][0]; reply [id][size u32 LE][time u64 LE, Unix seconds of
        /// the last write, 0 if unknown]. Mode 2 needs the file; other modes create it empty.
        /// </summary>
        private List<byte> Open(byte[] payload)
        {
            if (payload.Length < 2)
            {
                return null;
            }
            int end = Array.IndexOf(payload, (byte)0, 1);
            string path = Encoding.ASCII.GetString(payload, 1, (end < 0 ? payload.Length : end) - 1);
            if (path.Length == 0)
            {
                return null;
            }
            byte mode = payload[0];
            if (path == SnapshotListPath)
            {
                Files[path] = SnapshotList();
            }
            if (mode == OpenModeRead)
            {
                if (!Files.ContainsKey(path))
                {
                    return null;
                }
            }
            else
            {
                Files[path] = new byte[0];
                fileTimes[path] = ClockSeconds();
            }
            byte id = 0;
            for (int candidate = 1; candidate <= 255; candidate++)
            {
                if (!openFiles.ContainsKey((byte)candidate))
                {
                    id = (byte)candidate;
                    break;
                }
            }
            if (id == 0)
            {
                return null;
            }
            openFiles[id] = new OpenFile { Path = path, Mode = mode };
            ulong time;
            fileTimes.TryGetValue(path, out time);
            List<byte> data = new List<byte>();
            data.Add(id);
            Bytes.PutU32(data, (uint)Files[path].Length);
            Bytes.PutU64(data, time);
            return data;
        }

        private byte[] SnapshotList()
        {
            byte[] list = new byte[4 + 20 * SnapshotListCount];
            List<byte> head = new List<byte>();
            Bytes.PutU32(head, SnapshotListVersion);
            head.CopyTo(list, 0);
            foreach (SnapshotRecord s in Snapshots)
            {
                List<byte> rec = new List<byte>();
                Bytes.PutU32(rec, (uint)(s.TimestampMs / 1000));
                Bytes.PutU16(rec, s.X);
                Bytes.PutU16(rec, s.Y);
                Bytes.PutU32(rec, s.FileSize);
                Bytes.PutU16(rec, (ushort)s.Number);
                Bytes.PutU16(rec, 0);
                Bytes.PutU16(rec, s.Stage);
                Bytes.PutU16(rec, 0);
                rec.CopyTo(list, 4 + 20 * (s.Number % SnapshotListCount));
            }
            return list;
        }

        /// <summary>
        /// 32: payload [id][offset u32 LE][data]; the bytes land at offset (the file grows as
        /// needed). Reply [id][offset u32 LE][count u8].
        /// </summary>
        private List<byte> Write(byte[] payload)
        {
            OpenFile file;
            if (payload.Length < 5 || !openFiles.TryGetValue(payload[0], out file) || file.Mode == OpenModeRead)
            {
                return null;
            }
            int offset = (int)Bytes.GetU32(payload, 1);
            int count = payload.Length - 5;
            if (offset < 0)
            {
                return null;
            }
            byte[] old;
            if (!Files.TryGetValue(file.Path, out old))
            {
                old = new byte[0];
            }
            byte[] content = new byte[Math.Max(old.Length, offset + count)];
            Array.Copy(old, content, old.Length);
            Array.Copy(payload, 5, content, offset, count);
            Files[file.Path] = content;
            fileTimes[file.Path] = ClockSeconds();
            List<byte> data = new List<byte>();
            data.Add(payload[0]);
            Bytes.PutU32(data, (uint)offset);
            data.Add((byte)count);
            return data;
        }

        /// <summary>
        /// 33: payload [id][offset u32 LE][len]; reply [mode][offset u32 LE][up to len bytes from
        /// offset]; fewer bytes at the end of the file.
        /// </summary>
        private List<byte> Read(byte[] payload)
        {
            OpenFile file;
            byte[] content;
            if (payload.Length < 6 || !openFiles.TryGetValue(payload[0], out file) || !Files.TryGetValue(file.Path, out content))
            {
                return null;
            }
            int offset = (int)Bytes.GetU32(payload, 1);
            if (offset < 0 || offset > content.Length)
            {
                return null;
            }
            int count = Math.Min(Math.Min((int)payload[5], MaxData65 - 5), content.Length - offset);
            List<byte> data = new List<byte>();
            data.Add(file.Mode);
            Bytes.PutU32(data, (uint)offset);
            for (int i = 0; i < count; i++)
            {
                data.Add(content[offset + i]);
            }
            return data;
        }

        /// <summary>
        /// 34: payload [id]; reply [id] when it was open.
        /// </summary>
        private List<byte> Close(byte[] payload)
        {
            if (payload.Length < 1 || !openFiles.Remove(payload[0]))
            {
                return null;
            }
            return new List<byte> { payload[0] };
        }

        private ulong ClockSeconds()
        {
            DateTime t = clockRunning ? DateTime.UtcNow + clockOffset : DateTime.UtcNow;
            return (ulong)new DateTimeOffset(t).ToUnixTimeSeconds();
        }
    }
}
