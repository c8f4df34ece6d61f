/*
 * Runs the app's device calls end to end over a real serial line. Each test builds a DeviceLink,
 * puts registers, files, journals or snapshots on its ZalsariaDevice, then reads or writes them
 * through link.Map or raw ModbusClient requests and compares both sides. Upload and Download are
 * shared helpers that open a file, move it in fixed-size blocks by byte offset, and close it. The
 * last test skips DeviceLink and answers a socat port by hand to reach the retry path.
 */
using System;
using System.IO;
using System.Linq;
using Modbus;
using Modbus.MemoryMap;
using Modbus.MemoryMap.MemoryMapDevice;
using Modbus.ModbusClient;
using Transport;
using Xunit;
using ZalsariaStandIn;
using Convert = Modbus.Utility.Convert;

namespace Zalsaria.Tests
{
    /// <summary>
    /// Live data, files, journals and snapshots, each as the app's screens call them: through
    /// ModbusClient and MMZalsaria to the stand-in.
    /// </summary>
    public class FileAndJournalJobTests
    {
        /// <summary>
        /// The map returns warning and alert times as DateTime values whole seconds after this
        /// point, while the device holds them in milliseconds.
        /// </summary>
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1);

        [Fact]
        public void LiveStatus_InputsOutputsDiagnosticsAndTimes()
        {
            using (var link = new DeviceLink())
            {
                var d = link.Device;
                d.Registers[ZalsariaDevice.RegDiagnostic] = 0x0005;
                // Only bit 0 is set, and GetDI reports a single input.
                d.Registers[ZalsariaDevice.RegDI] = 0x0001;
                // 0x0002 sets bit 1 only, so GetDO gives two outputs with just the second one on.
                d.Registers[ZalsariaDevice.RegDO] = 0x0002;
                // Each SetU32 fills two registers, so the second diagnostic time starts at 0x0123,
                // right after the first.
                d.SetU32(0x0121, 1700000000);
                d.SetU32(0x0123, 1700000500);
                d.Registers[0x0601] = 77;
                d.SetU32(0x0602, 1700001000);
                d.SetFloat(0x0700, -5.5f);
                d.SetFloat(0x0702, 23.25f);
                // The times are stored as milliseconds with the high word first; 1700002000000 ms
                // must read back as Epoch plus 1700002000 s.
                d.SetU64HighFirst(ZalsariaDevice.RegWarningSetTime, 1700002000000);
                d.SetU64HighFirst(ZalsariaDevice.RegWarningResetTime, 1700003000000);
                d.SetU64HighFirst(ZalsariaDevice.RegAlertSetTime, 1700004000000);
                d.SetU64HighFirst(ZalsariaDevice.RegAlertResetTime, 1700005000000);

                var map = link.Map;
                Assert.Equal(new[] { true }, map.GetDI());
                Assert.Equal(new[] { false, true }, map.GetDO());
                bool[] diag = map.GetDiagnostic();
                Assert.True(diag[0] && !diag[1] && diag[2] && !diag[3]);
                Assert.Equal(new[] { 1700000000, 1700000500 }, map.GetDiagnosticTimestamp());

                // ZalsariaMainModelView reads the maximeter block this way.
                byte[] maxim = map.GetMaximetrTimestamp();
                Assert.Equal(77, Convert.GetWord(maxim, 2));
                // Each register arrives high byte first. Swapping the bytes within each pair and
                // putting register 0x0602 first builds a little-endian uint, which expects SetU32
                // to store the low word in the lower register.
                Assert.Equal(1700001000u, BitConverter.ToUInt32(new[] { maxim[5], maxim[4], maxim[7], maxim[6] }, 0));

                float[] primary = map.GetAOSPrimary();
                Assert.Equal(15, primary.Length);
                Assert.Equal(new[] { -5.5f, 23.25f }, map.GetTminTa());
                // GetAOSPrimary holds 15 floats and starts at the same 0x0700 float as GetTminTa.
                Assert.Equal(-5.5f, primary[0]);

                Assert.Equal(Epoch.AddSeconds(1700002000), map.GetDateTimeWarrningSet());
                Assert.Equal(Epoch.AddSeconds(1700003000), map.GetDateTimeWarrningReset());
                Assert.Equal(Epoch.AddSeconds(1700004000), map.GetDateTimeAlertSet());
                Assert.Equal(Epoch.AddSeconds(1700005000), map.GetDateTimeAlertReset());
            }
        }

        [Fact]
        public void PixelMatrix_RegisterReadsAndSnapshotBits()
        {
            using (var link = new DeviceLink())
            {
                // HeatMapControl: 768 registers from 0x3000 in packets of 123.
                var d = link.Device;
                // A nonzero value somewhere inside the block shows that the offsets line up, not
                // just that zeros came back.
                d.Registers[0x3000 + 5] = 0xFFF6;
                var got = new System.Collections.Generic.List<byte>();
                // remaining counts bytes: 1536 bytes are 768 registers.
                for (int remaining = 1536; remaining > 0;)
                {
                    // For 1536 bytes this gives six packets of 246 bytes (123 registers), 1476
                    // bytes in all, then one packet of the last 60 bytes (30 registers).
                    int packet = remaining >= 123 ? 246 : remaining;
                    // The start register moves forward by half the bytes already collected, so
                    // each packet continues where the last one ended.
                    byte[] reply = link.Client.SendRequest(MB_Functions.MB_FUNC_READ_HOLDING, (ushort)(0x3000 + got.Count / 2), packet / 2, null);
                    got.AddRange(reply);
                    remaining -= packet;
                }
                Assert.Equal(1536, got.Count);
                for (int i = 0; i < 768; i++)
                    Assert.Equal(d.Registers[0x3000 + i], Convert.GetWord(got[2 * i], got[2 * i + 1]));

                for (short n = 0; n < 6; n++)
                    d.AddSnapshot(new SnapshotRecord { Number = n, Active = n % 2 == 0, NotReset = n >= 3 }, null);
                byte[] raw = link.Map.UpdatePixMatrix(5, 6);
                // The reply starts with the two arguments, 5 and 6, as int16 values at offsets 0
                // and 2.
                Assert.Equal(5, Convert.GetInt16(raw, 0));
                Assert.Equal(6, Convert.GetInt16(raw, 2));

                bool[] notReset = null, active = null;
                Assert.NotNull(link.Map.UpdatePixMatrixInfo(ref notReset, ref active, 5, 6));
                Assert.Equal(new[] { true, false, true, false, true, false }, active);
                Assert.Equal(new[] { false, false, false, true, true, true }, notReset);
            }
        }

        /// <summary>
        /// Info_View.UploadFirmwareToDevice and WaitUploadFile: open for writing, 235-byte blocks,
        /// close.
        /// </summary>
        private static void Upload(MMBaseDevice map, string path, byte[] data)
        {
            // Mode 0 opens the path for writing; a null result would stop the upload at once.
            FileInfomations f = map.OpenFileInf(0, path);
            Assert.NotNull(f);
            for (int done = 0; done < data.Length;)
            {
                int rd = Math.Min(235, data.Length - done);
                // Every block is a full 235-byte buffer, and rd tells how many bytes count. For
                // 1000 bytes that is four blocks of 235 (940 bytes) and then 60.
                byte[] block = new byte[235];
                Array.Copy(data, done, block, 0, rd);
                // done is the file offset, so each block lands right after the one before it.
                Assert.NotNull(map.SetBlockFile(f.id, done, block, rd));
                done += rd;
            }
            // The test expects holding register 0x220 to read 0 after the last block and before
            // the close.
            Assert.Equal(0, map.GetHoldingReg(0x220));
            map.CloseFile(f.id);
        }

        /// <summary>
        /// WaitDownloadFile: size from OpenFileInf(2), 241-byte blocks, close.
        /// </summary>
        private static byte[] Download(MMBaseDevice map, string path)
        {
            // Mode 2 opens the path for reading, and sizeFile sets how many bytes to fetch.
            FileInfomations f = map.OpenFileInf(2, path);
            byte[] data = new byte[f.sizeFile];
            for (int cur = 0; cur < data.Length;)
            {
                // 241 fits in a byte, so the cast cannot overflow; the last block shrinks to what
                // is left.
                byte size = (byte)Math.Min(241, data.Length - cur);
                byte[] buf = map.GetBlockFile(f.id, cur, size);
                // The block's data starts 5 bytes into the reply; the bytes before it are skipped.
                Array.Copy(buf, 5, data, cur, size);
                cur += size;
            }
            map.CloseFile(f.id);
            return data;
        }

        [Fact]
        public void Files_UploadFirmwareThenDownloadLog()
        {
            using (var link = new DeviceLink())
            {
                var map = link.Map;
                Assert.Equal(new byte[] { 0, 0 }, map.GetFirmWareSlot());
                // (byte)(i * 7) wraps past 255, which gives a 1000-byte pattern that is not a
                // plain count.
                byte[] firmware = Enumerable.Range(0, 1000).Select(i => (byte)(i * 7)).ToArray();
                Upload(map, "/u/ivisor.enc", firmware);
                Assert.Equal(firmware, link.Device.Files["/u/ivisor.enc"]);

                // The download is checked against the log contents the device already holds under
                // that path.
                Assert.Equal(link.Device.Files["/s/slog0"], Download(map, "/s/slog0"));
            }
        }

        [Fact]
        public void Calibration_FileRoundTrip()
        {
            using (var link = new DeviceLink())
            {
                string path = Path.GetTempFileName();
                try
                {
                    byte[] calib = Enumerable.Range(0, 500).Select(i => (byte)(255 - i % 256)).ToArray();
                    File.WriteAllBytes(path, calib);
                    // SetFileCalib takes the data from the stream and the device stores it as
                    // /s/calib.
                    using (var fs = new FileStream(path, FileMode.Open))
                        Assert.True(link.Map.SetFileCalib(fs));
                    Assert.Equal(calib, link.Device.Files["/s/calib"]);

                    // FileMode.Create empties the file, so the later comparison only passes if
                    // GetFileCalib wrote the bytes back.
                    using (var fs = new FileStream(path, FileMode.Create))
                    {
                        // GetFileCalib takes the stream by ref, so it needs a local variable
                        // rather than the using variable.
                        FileStream r = fs;
                        Assert.True(link.Map.GetFileCalib(ref r));
                    }
                    Assert.Equal(calib, File.ReadAllBytes(path));
                }
                finally
                {
                    // The temp file is removed even when an assertion fails.
                    File.Delete(path);
                }
            }
        }

        [Fact]
        public void SoundRecording_StartStatusStop()
        {
            using (var link = new DeviceLink())
            {
                var map = link.Map;
                Assert.Equal(false, map.GetStatusRecSound());
                Assert.True(map.StartRecord());
                Assert.Equal(true, map.GetStatusRecSound());
                Assert.True(map.StopRecord());
                Assert.Equal(false, map.GetStatusRecSound());
            }
        }

        [Fact]
        public void EventsLog_WholeFileLastTimeAndNewRecords()
        {
            using (var link = new DeviceLink())
            {
                // Ten 32-byte records. Adding i / 32 shifts each record's bytes, so no two records
                // are the same.
                byte[] el = Enumerable.Range(0, 10 * 32).Select(i => (byte)(i / 32 + i)).ToArray();
                link.Device.Files["/s/el"] = el;
                link.Device.SetU32(ZalsariaDevice.RegLastJournalTime, 0x12345678);
                var map = link.Map;

                Assert.True(map.GetFileJournalMessage(out byte[] all));
                Assert.Equal(el, all);
                Assert.Equal(0x12345678u, map.GetLastTimeFileJournal());
                // With argument 2, the test expects only the ninth of the ten records (offset 8 *
                // 32), 32 bytes in all.
                Assert.True(map.GetNewElRecords(out byte[] last, 2));
                Assert.Equal(el.Skip(8 * 32).Take(32).ToArray(), last);
            }
        }

        private static JournalRecord Entry(int i)
        {
            return new JournalRecord
            {
                OverheatDurationMs = (ulong)(1000 * i),
                TimestampMs = (ulong)(1700000000000 + 60000 * i),
                X = (ushort)i,
                Y = (ushort)(i + 1),
                FileSize = 100,
                Number = (short)i,
                MaxOverheatT = (ushort)(70 + i)
            };
        }

        [Fact]
        public void OverheatJournal_ReadsEveryEntryAndSnapshotRecords()
        {
            using (var link = new DeviceLink())
            {
                var journal = Enumerable.Range(0, 12).Select(Entry).ToList();
                link.Device.Journals[1] = journal;
                var map = link.Map;

                // Chart_View: GetJournal, then GetJournalAppend until it has read everything.
                JournalListInformation list = map.GetJournal(1);
                // The loop is capped at three appends, so a journal that never reports full fails
                // the assertion instead of hanging.
                for (int i = 0; i < 3 && !list.isRecFull; i++)
                    list = map.GetJournalAppend(ref list, 0, 1);
                Assert.True(list.isRecFull);
                // Twelve different timestamps give twelve keys, one for each entry.
                Assert.Equal(12, list.JournalList.Keys.Count);
                Assert.True(list.JournalList.ContainsKey(1700000000u + 60u * 11));

                // ZalsariaJournalModelView: the snapshot count, then the records below the newest.
                for (int n = 0; n < 5; n++)
                {
                    var s = Entry(n);
                    // The snapshots take the entries' numbers and times, with 80-byte files; only
                    // snapshot 4 is marked NotReset.
                    link.Device.AddSnapshot(new SnapshotRecord { TimestampMs = s.TimestampMs, Number = s.Number, X = s.X, Y = s.Y, NotReset = n == 4 }, new byte[80]);
                }
                ushort total = 0, fresh = 0;
                byte[] scan = map.GetSnapCount(ref total, ref fresh);
                Assert.Equal(5, total);
                // fresh reads 1, and snapshot 4 is the only one marked NotReset.
                Assert.Equal(1, fresh);
                var snaps = new JournalListInformation();
                short? baseNom = snaps.AddPictureDataFromScan(scan, 4, 0, 1, 0, 0, 0);
                // The scan gives the newest snapshot number, 4, as the base for the walk below.
                Assert.Equal((short)4, baseNom);
                bool[] notReset = null, active = null;
                map.GetJournalRecs(ref baseNom, 4, ref notReset, ref active, ref snaps, 0, 1);
                Assert.Equal(new uint[] { 1, 2, 3, 4 }, snaps.JournalList.Keys.OrderBy(k => k).ToArray());
                // The records are keyed by snapshot number, 1 to 4, and the base moves down to 1
                // once they are read.
                Assert.Equal((short)1, baseNom);

                // Above revision 470 the entries take 30 bytes, and Chart_View reads version 4.
                link.Device.Registers[ZalsariaDevice.RegFirmwareRevision] = 471;
                // Re-reading after the revision change checks that the 30-byte layout with version
                // 4 still yields all twelve times.
                list = map.GetJournal(1);
                for (int i = 0; i < 3 && !list.isRecFull; i++)
                    list = map.GetJournalAppend(ref list, 0, 4);
                Assert.Equal(Enumerable.Range(0, 12).Select(i => 1700000000u + 60u * (uint)i), list.JournalList.Keys.OrderBy(k => k));

                // Up to revision 450 they take 18 bytes (version 0): one entry alone still reads.
                link.Device.Registers[ZalsariaDevice.RegFirmwareRevision] = 450;
                // A journal of one entry checks that the 18-byte layout reads even a single record
                // in one append.
                link.Device.Journals[1] = journal.Take(1).ToList();
                list = map.GetJournal(1);
                list = map.GetJournalAppend(ref list, 0, 0);
                Assert.Equal(new[] { 1700000000u }, list.JournalList.Keys.ToArray());
            }
        }

        [Fact]
        public void Snapshots_CountLengthAndFileHeader()
        {
            using (var link = new DeviceLink())
            {
                for (short n = 0; n < 3; n++)
                {
                    byte[] file = Enumerable.Range(0, 200).Select(i => (byte)(i + n)).ToArray();
                    link.Device.AddSnapshot(new SnapshotRecord { Number = n, OverheatDurationMs = 5000u * (ulong)(n + 1), TimestampMs = 1700000000000 }, file);
                }
                var map = link.Map;
                Assert.Equal((ushort)3, map.ReadCountTermoSnapShot());
                Assert.Equal(10000ul, map.GetSnapInfo(1, 0, 1));
                // Snapshot 2's file is held under a four-digit name, and its header is the first
                // 64 bytes of that file.
                byte[] header = map.GetHeaderFileSnap("/s/f/0002.i");
                Assert.Equal(link.Device.Files["/s/f/0002.i"].Take(64).ToArray(), header);
            }
        }

        [Fact]
        public void TextFields_WrittenAndReadBackInCp1251()
        {
            using (var link = new DeviceLink())
            {
                var map = link.Map;
                Assert.True(map.SetBluetothName("Кактус-7"));
                Assert.True(map.SetOrganizationName("ООО «Тепло»"));
                Assert.True(map.SetObjectName("Подстанция №3"));
                Assert.True(map.SetCaseName("Шкаф 2"));
                Assert.True(map.SetComment("Проверка связи, 13.12"));
                // This reads the device's own registers, 32 of them from RegObjectName, to check
                // the text was written there and not only cached.
                Assert.Equal("Подстанция №3", link.Device.GetText(ZalsariaDevice.RegObjectName, 32));

                // The settings are reloaded from the device before the getters, so the strings
                // compared below come from the device.
                map.GetSettings(true);
                Assert.Equal("Кактус-7", map.GetBluetothName());
                Assert.Equal("ООО «Тепло»", map.GetOrganizationName());
                Assert.Equal("Подстанция №3", map.GetObjectName());
                Assert.Equal("Шкаф 2", map.GetCaseName());
                Assert.Equal("Проверка связи, 13.12", map.GetComment());
            }
        }

        [Fact]
        public void ErrorPaths_RefusalBadCrcAndNoReply()
        {
            using (var link = new DeviceLink())
            {
                var map = link.Map;
                // A file the device does not hold: the open gives nothing to read.
                Assert.Equal(0u, map.OpenFileInf(2, "/s/f/9999.i").sizeFile);
                Assert.Null(map.GetHeaderFileSnap("/s/f/9999.i"));
                // A reply with no data (len 1) is a failed write.
                Assert.Null(map.SetBlockFile(200, 0, new byte[] { 1 }, 1));

                // The device stops answering: reads give nothing and the snapshot walk ends.
                link.Device.Stop();
                Assert.Null(map.GetBOS());
                Assert.Null(map.GetDiods());
                Assert.Null(map.GetBIS());
                Assert.Null(map.GetFlagPO());
                Assert.Null(map.GetFlagOscPO());
                ushort total = 0, fresh = 0;
                Assert.Null(map.GetSnapCount(ref total, ref fresh));
                short? baseNom = 4;
                bool[] notReset = null, active = null;
                var snaps = new JournalListInformation();
                map.GetJournalRecs(ref baseNom, 4, ref notReset, ref active, ref snaps, 0, 1);
                Assert.Null(baseNom);
            }

            // A reply with a bad CRC is asked for again, then given up.
            using (var pty = new PtyPair())
            using (var fake = new System.IO.Ports.SerialPort(pty.PortB, 115200))
            {
                // This is set here because this block builds its SerialTransport directly.
                SerialTransport.SuppressWmiQueries = true;
                fake.Open();
                // With a 3-second read timeout, the reply loop ends by TimeoutException if the
                // client stops sending before three requests.
                fake.ReadTimeout = 3000;
                ITransport t = ModbusClient.GetTrasport(pty.PortA, 115200, 1, 0, 0);
                Assert.True(t.Connect());
                int requests = 0;
                var answer = System.Threading.Tasks.Task.Run(() =>
                {
                    try
                    {
                        while (requests < 3)
                        {
                            var request = new byte[7];
                            // Read can return fewer bytes than asked, so the loop gathers each
                            // 7-byte request in full.
                            for (int n = 0; n < 7;)
                                n += fake.Read(request, n, 7 - n);
                            requests++;
                            // The reply has address 1 and function 0x41 (65), but its last two
                            // bytes, where the CRC goes, are zeros. The client rejects it and
                            // sends the request again.
                            byte[] reply = { 0x01, 0x41, 21, 0x00, 0x03, 0x00, 0x00, 0x05, 0, 0 };
                            fake.Write(reply, 0, reply.Length);
                        }
                    }
                    catch (TimeoutException)
                    {
                    }
                });
                var modbus = new Modbus.Modbus(t, 1) { IsExchange = true };
                Assert.Null(modbus.SendRequest_fun65(MB_Functions.MB_USER_FUNCTION_65, 21, 0, null, 300));
                answer.Wait();
                // The test expects exactly three requests before SendRequest_fun65 returns null,
                // the first one and its retries.
                Assert.Equal(3, requests);
                t.Disconnect();
            }
        }
    }
}
