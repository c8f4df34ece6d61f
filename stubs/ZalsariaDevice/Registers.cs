// Stand-in for the Zalsaria field device (hardware, not rebuilt): the register map MMZalsaria reads and writes.
using System;
using System.Collections.Generic;
using System.Text;

namespace ZalsariaStandIn
{
    public sealed partial class ZalsariaDevice
    {
        public const ushort DeviceIdZalsaria = 0x1B;

        public const ushort RegCommand = 0x0001;
        public const ushort RegDeviceId = 0x0100;
        public const ushort RegSerial = 0x0101;
        public const ushort RegProductionDate = 0x0103;
        public const ushort RegFirmwareVersion = 0x0105;
        public const ushort RegFirmwareRevision = 0x0106;
        public const ushort RegFirmwareDate = 0x0107;
        public const ushort RegClock = 0x0108;
        public const ushort RegTimeZone = 0x0110;
        public const ushort RegDiagnostic = 0x0120;
        public const ushort RegAccessLevel = 0x0129;
        public const ushort RegPassword = 0x012A;
        public const ushort RegDI = 0x0130;
        public const ushort RegDO = 0x0131;
        public const ushort RegWarning = 0x0140;
        public const ushort RegOverheat = 0x0143;
        public const ushort RegWarningSetTime = 0x0160;
        public const ushort RegWarningResetTime = 0x0164;
        public const ushort RegAlertSetTime = 0x0168;
        public const ushort RegAlertResetTime = 0x016C;
        public const ushort RegSoundRecord = 0x0180;
        public const ushort RegWorkHours = 0x0200;
        public const ushort RegWorkSeconds = 0x0202;
        public const ushort RegFirmwareSlot = 0x0222;
        public const ushort RegLastJournalTime = 0x0224;
        public const ushort RegActivationStatus = 0x0240;
        public const ushort RegSettingsFirst = 0x0300;
        public const ushort RegSettingsLast = 0x03FF;
        public const ushort RegNewPassword = 0x0329;
        public const ushort RegModbusAddress = 0x0339;
        public const ushort RegModbusSpeed = 0x033A;
        public const ushort RegBluetoothName = 0x0368;
        public const ushort RegOrganizationName = 0x0372;
        public const ushort RegObjectName = 0x0382;
        public const ushort RegCaseName = 0x0392;
        public const ushort RegComment = 0x03A2;
        public const ushort RegNtcTable = 0x03C2;
        public const ushort RegMaximetr = 0x0600;
        public const ushort RegMeasures = 0x0700;
        public const ushort RegMatrixInt = 0x3000;

        /// <summary>
        /// The float matrices HeatMapControl reads (GetResultFloat0xX000), 1536 registers each.
        /// </summary>
        public static readonly ushort[] RegMatrixFloat = { 0x4000, 0x5000, 0x6000, 0x7000 };

        public const int MatrixColumns = 32;
        public const int MatrixRows = 24;

        /// <summary>
        /// Command codes written to 0x0001 (MMZalsaria.CommandExec and its callers).
        /// </summary>
        public const ushort CmdResetMaximetr = 4;
        public const ushort CmdStartRecord = 6;
        public const ushort CmdStopRecord = 7;
        public const ushort CmdRestoreSettings = 11;
        public const ushort CmdApplySettings = 12;
        public const ushort CmdResetAlarm = 13;

        /// <summary>
        /// A recording ends by itself after RecordSeconds (or at once on StopRecord) and leaves
        /// SoundFile: PCM WAV, 16-bit mono at SoundSampleRate, of the time recorded. There is no
        /// microphone, so the samples are silence.
        /// </summary>
        public const int RecordSeconds = 5;
        public const int SoundSampleRate = 8000;
        public const string SoundFile = "/r/sound.wav";

        /// <summary>
        /// The speed setting is an index into this table (Global.ModbusBaudRatesBySpeedIndex).
        /// </summary>
        public static readonly int[] BaudRatesBySpeedIndex = { 9600, 14400, 19200, 28800, 38400, 57600, 115200 };

        private static readonly Encoding Cp1251;

        private readonly ushort[] appliedSettings = new ushort[RegSettingsLast - RegSettingsFirst + 1];
        private TimeSpan clockOffset;
        private bool clockRunning;
        private DateTime recordStart;

        static ZalsariaDevice()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            Cp1251 = Encoding.GetEncoding(1251);
        }

        /// <summary>
        /// The last command written to 0x0001.
        /// </summary>
        public ushort LastCommand
        {
            get { return Registers[RegCommand]; }
        }

        /// <summary>
        /// Packs text as cp1251 into maxBytes bytes from register first, two bytes a register, the
        /// first byte low (DeviceStringCodec.PackToRegisters).
        /// </summary>
        public void SetText(ushort first, int maxBytes, string text)
        {
            byte[] packed = new byte[maxBytes];
            byte[] src = Cp1251.GetBytes(text ?? string.Empty);
            Array.Copy(src, packed, Math.Min(src.Length, maxBytes));
            for (int i = 0; i < maxBytes / 2; i++)
            {
                Registers[first + i] = (ushort)(packed[2 * i] | (packed[2 * i + 1] << 8));
            }
        }

        public string GetText(ushort first, int maxBytes)
        {
            byte[] packed = new byte[maxBytes];
            for (int i = 0; i < maxBytes / 2; i++)
            {
                packed[2 * i] = (byte)Registers[first + i];
                packed[2 * i + 1] = (byte)(Registers[first + i] >> 8);
            }
            int len = Array.IndexOf(packed, (byte)0);
            return Cp1251.GetString(packed, 0, len < 0 ? packed.Length : len);
        }

        /// <summary>
        /// A 32-bit value in two registers, low register first (Convert.GetWord32).
        /// </summary>
        public void SetU32(ushort first, uint value)
        {
            Registers[first] = (ushort)(value & 0xFFFF);
            Registers[first + 1] = (ushort)(value >> 16);
        }

        public void SetFloat(ushort first, float value)
        {
            SetU32(first, BitConverter.SingleToUInt32Bits(value));
        }

        /// <summary>
        /// A 64-bit value in four registers, high register first: MMZalsaria reads the alarm times
        /// with GetDDWordInd(GetByteModbusInvert(...)), and GetByteModbusInvert reverses the bytes.
        /// </summary>
        public void SetU64HighFirst(ushort first, ulong value)
        {
            for (int i = 0; i < 4; i++)
            {
                Registers[first + i] = (ushort)(value >> (48 - 16 * i));
            }
        }

        private void Seed()
        {
            HeldRanges.Add(new RegisterRange(0x0001, 0x0001));
            HeldRanges.Add(new RegisterRange(0x0100, 0x01FF));
            HeldRanges.Add(new RegisterRange(0x0200, 0x024F));
            HeldRanges.Add(new RegisterRange(0x0300, 0x03FF));
            HeldRanges.Add(new RegisterRange(0x0600, 0x074F));
            HeldRanges.Add(new RegisterRange(RegMatrixInt, (ushort)(RegMatrixInt + MatrixColumns * MatrixRows - 1)));
            foreach (ushort block in RegMatrixFloat)
            {
                HeldRanges.Add(new RegisterRange(block, (ushort)(block + 2 * MatrixColumns * MatrixRows - 1)));
            }
            ReadOnlyRegisters.Add(RegAccessLevel);
            ReadOnlyRegisters.Add(RegActivationStatus);

            DateTime now = DateTime.UtcNow;
            ulong nowMs = (ulong)new DateTimeOffset(now).ToUnixTimeMilliseconds();

            // Identity: device id, serial number, production date and time, firmware version (a
            // packed date GetVersionPO shows as day.month.year: day 5 bits, month 4, year 6),
            // revision 465 (above 450: 28-byte picture records; below 541: activation is read),
            // firmware date.
            Registers[RegDeviceId] = DeviceIdZalsaria;
            SetU32(RegSerial, 240123);
            Registers[RegProductionDate] = PackDate(15, 2, 24);
            Registers[RegProductionDate + 1] = (ushort)((30 << 8) | 10);
            Registers[RegFirmwareVersion] = (ushort)((12 << 11) | ((2 >> 1) << 8) | ((2 & 1) << 6) | 25);
            Registers[RegFirmwareRevision] = 465;
            Registers[RegFirmwareDate] = PackDate(12, 1, 25);

            // Clock from the PC: UTC plus the zone's base offset in minutes (SynchTime's layout).
            Registers[RegTimeZone] = (ushort)(short)TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes;
            clockOffset = TimeSpan.Zero;
            clockRunning = true;
            RefreshClock();

            // Alarm history, Unix milliseconds: warning and alarm set and reset three days ago.
            SetU64HighFirst(RegWarningSetTime, nowMs - 3 * 86400000);
            SetU64HighFirst(RegAlertSetTime, nowMs - 3 * 86400000 + 60000);
            SetU64HighFirst(RegAlertResetTime, nowMs - 3 * 86400000 + 240000);
            SetU64HighFirst(RegWarningResetTime, nowMs - 3 * 86400000 + 300000);

            SetU32(RegWorkHours, 1234);
            SetU32(RegWorkSeconds, 1234u * 3600u);
            Registers[RegFirmwareSlot] = 0;

            SeedSettings();
            Array.Copy(Registers, RegSettingsFirst, appliedSettings, 0, appliedSettings.Length);

            SeedMatrix(now);

            Files["/s/slog0"] = Encoding.ASCII.GetBytes(now.ToString("yyyy-MM-dd HH:mm:ss") + " system start\r\n");
            Files["/s/slog1"] = Encoding.ASCII.GetBytes(now.ToString("yyyy-MM-dd HH:mm:ss") + " log rotated\r\n");
        }

        /// <summary>
        /// Day in the top five bits, the zero-based month across the low three bits and the next
        /// byte's top bit, the year from 2000 in the low seven bits (GetDateTimeProductionDevice/PO).
        /// </summary>
        private static ushort PackDate(int day, int month0, int year2000)
        {
            return (ushort)((day << 11) | ((month0 >> 1) << 8) | ((month0 & 1) << 7) | year2000);
        }

        private void SeedSettings()
        {
            // 0x0300 x13 as the table has it: matrix frequency, RS485, CAN, id 140, matrix frequency
            // and type, din 60..200, dout 60..1200, analog 24..220, DGs, warning and alarm return
            // percent, journal size (GetJournalMaxCount reads it as the journal's length).
            ushort[] block0300 = { 1, 1, 0, 0, 1, 0, 60, 60, 24, 0, 90, 90, 1000 };
            Array.Copy(block0300, 0, Registers, 0x0300, block0300.Length);

            // 0x0311 x23: tMax 45..75, k_rs, k_prec, k_med and k_k1..k_k9 1..50, k_k10, b1..b9.
            Registers[0x0311] = 60;
            for (int i = 0x0314; i <= 0x031D; i++)
            {
                Registers[i] = 10;
            }
            Registers[0x0327] = 1;

            // 0x0330 x38 by position (s_pSETTINGS_0x0330_0x0355).
            Registers[0x0331] = 1;      // b10 1..10, DOmode2 0..1
            Registers[0x0334] = 90;     // admissibleTemp 0..120
            Registers[0x0337] = 95;     // k_back 10..100 (the app's default 95)
            Registers[RegModbusAddress] = 1;
            Registers[RegModbusSpeed] = 6;  // 115200
            Registers[0x033B] = 0;      // parity none
            Registers[0x033C] = 1;      // one stop bit
            Registers[0x033F] = 120;    // overHeatSet 120..200
            Registers[0x0340] = 60;     // warrningDelay 5..1800 s
            Registers[0x0341] = 1;      // DO1 action: warning
            Registers[0x0342] = 2;      // DO2 action: alarm
            ushort[] iec101 = { 1, 1, 1, 1, 2, 1, 2, 500, 500, 0, 30, 1, 60, 600, 0, 0 };
            Array.Copy(iec101, 0, Registers, 0x0343, iec101.Length);
            Registers[0x0353] = 60;     // warrningDelayStage2 5..1800
            Registers[0x0354] = 90;     // admissibleTempStage2 0..120
            Registers[0x0355] = 95;     // k_backStage2 10..100

            // 0x0356 x9: dTust 5..80, return coefficients 10..100, delays 5..1800, enables, NTC type.
            ushort[] block0356 = { 10, 10, 90, 90, 60, 60, 0, 0, 0 };
            Array.Copy(block0356, 0, Registers, 0x0356, block0356.Length);
            Registers[0x0362] = 1000;
            Registers[0x0364] = 1000;
            Registers[0x0366] = 1000;

            // 0x0368 x90 (45 dwords): names as cp1251, warning and alarm levels.
            SetText(RegBluetoothName, 12, "ZLS 240123");
            SetU32(0x036E, 70000);      // warning level 0..300000, 1000 = 1 degree
            SetU32(0x0370, 90000);      // alarm level
            SetText(RegOrganizationName, 32, "ООО Энергосеть");
            SetText(RegObjectName, 32, "ПС 110 кВ Северная");
            SetText(RegCaseName, 32, "Шкаф КРУ-1");
            SetText(RegComment, 64, "Стенд: эмулятор устройства");

            // NTC table 0x03C2-0x03FB: 29 points, 32 bits each.
            for (int i = 0; i < 29; i++)
            {
                SetU32((ushort)(RegNtcTable + 2 * i), (uint)(1000 + 100 * i));
            }
        }

        /// <summary>
        /// A 32x24 field of about 24 °C with a warm spot, as int16 degrees at 0x3000 and as floats
        /// (low register first) in each float block; Tmin/Ta and the maximeter follow from it.
        /// </summary>
        private void SeedMatrix(DateTime now)
        {
            float min = float.MaxValue;
            float max = float.MinValue;
            for (int row = 0; row < MatrixRows; row++)
            {
                for (int col = 0; col < MatrixColumns; col++)
                {
                    double d2 = (col - 20) * (col - 20) + (row - 10) * (row - 10);
                    float t = (float)Math.Round(24.0 + 12.0 * Math.Exp(-d2 / 18.0), 2);
                    int index = row * MatrixColumns + col;
                    Registers[RegMatrixInt + index] = (ushort)(short)Math.Round(t);
                    foreach (ushort block in RegMatrixFloat)
                    {
                        SetFloat((ushort)(block + 2 * index), t);
                    }
                    min = Math.Min(min, t);
                    max = Math.Max(max, t);
                }
            }
            // 0x0700: Tmin, Ta, N_0, raw min/max, ta min/max, Ta min/max, reserves (IdReadSign).
            float[] measures = { min, 24.5f, 0f, min, max, 24f, 25f, 24f, 25f, 0f, 0f, 0f, 0f, 0f, 0f };
            for (int i = 0; i < measures.Length; i++)
            {
                SetFloat((ushort)(RegMeasures + 2 * i), measures[i]);
            }
            // Maximeter 0x0600: temperature word at 0x0601, seconds at 0x0602-0x0603 low first.
            Registers[RegMaximetr + 1] = (ushort)Math.Round(max);
            SetU32(RegMaximetr + 2, (uint)new DateTimeOffset(now.AddHours(-1)).ToUnixTimeSeconds());
        }

        private void BeforeRead(int first, int count)
        {
            if (Overlaps(first, count, RegSoundRecord, 1) && DateTime.UtcNow - recordStart >= TimeSpan.FromSeconds(RecordSeconds))
            {
                EndRecording();
            }
            if (Overlaps(first, count, RegClock, 8) && clockRunning)
            {
                RefreshClock();
            }
        }

        private void AfterWrite(int first, int count)
        {
            if (Overlaps(first, count, RegClock, 8))
            {
                DateTime? set = ClockFromRegisters();
                clockRunning = set.HasValue;
                if (set.HasValue)
                {
                    clockOffset = set.Value - DateTime.UtcNow;
                }
            }
            if (Overlaps(first, count, RegPassword, 1))
            {
                bool match = Registers[RegPassword] == (ushort)Password;
                Registers[RegAccessLevel] = match ? GrantedAccessLevel : (ushort)0;
            }
            if (Overlaps(first, count, RegNewPassword, 1))
            {
                Password = Registers[RegNewPassword];
            }
            if (Overlaps(first, count, RegCommand, 1))
            {
                Execute(Registers[RegCommand]);
            }
        }

        private static bool Overlaps(int first, int count, int reg, int regCount)
        {
            return first < reg + regCount && reg < first + count;
        }

        /// <summary>
        /// The command register keeps the code; these codes change what the code reads back.
        /// The others (save snapshot, restart, format, freeze) are only kept.
        /// </summary>
        private void Execute(ushort command)
        {
            switch (command)
            {
                case CmdResetMaximetr:
                    for (int i = 0; i < 4; i++)
                    {
                        Registers[RegMaximetr + i] = 0;
                    }
                    break;
                case CmdStartRecord:
                    Registers[RegSoundRecord] |= 1;
                    recordStart = DateTime.UtcNow;
                    break;
                case CmdStopRecord:
                    EndRecording();
                    break;
                case CmdRestoreSettings:
                    Array.Copy(appliedSettings, 0, Registers, RegSettingsFirst, appliedSettings.Length);
                    break;
                case CmdApplySettings:
                    Array.Copy(Registers, RegSettingsFirst, appliedSettings, 0, appliedSettings.Length);
                    break;
                case CmdResetAlarm:
                    ResetAlarm();
                    break;
            }
        }

        /// <summary>
        /// Reset of the alarm: the stages that were on get their reset time, the outputs and the
        /// warning/overheat flags go off, and no snapshot stays "not reset".
        /// </summary>
        private void ResetAlarm()
        {
            ulong nowMs = (ulong)new DateTimeOffset(DateTime.UtcNow + clockOffset).ToUnixTimeMilliseconds();
            bool warning = (Registers[RegDO] & 1) != 0 || (Registers[RegWarning] & 0xFF) == 1;
            bool alert = (Registers[RegDO] & 2) != 0 || (Registers[RegOverheat] & 0xFF) == 1;
            if (warning)
            {
                SetU64HighFirst(RegWarningResetTime, nowMs);
            }
            if (alert)
            {
                SetU64HighFirst(RegAlertResetTime, nowMs);
            }
            Registers[RegDO] = 0;
            Registers[RegWarning] = 0;
            Registers[RegOverheat] = 0;
            foreach (SnapshotRecord snapshot in Snapshots)
            {
                snapshot.NotReset = false;
            }
        }

        private void EndRecording()
        {
            if ((Registers[RegSoundRecord] & 1) == 0)
            {
                return;
            }
            Registers[RegSoundRecord] &= 0xFFFE;
            double seconds = Math.Min((DateTime.UtcNow - recordStart).TotalSeconds, RecordSeconds);
            int dataBytes = 2 * (int)(seconds * SoundSampleRate);
            List<byte> wav = new List<byte>();
            wav.AddRange(Encoding.ASCII.GetBytes("RIFF"));
            Bytes.PutU32(wav, (uint)(36 + dataBytes));
            wav.AddRange(Encoding.ASCII.GetBytes("WAVEfmt "));
            Bytes.PutU32(wav, 16);
            Bytes.PutU16(wav, 1);   // PCM
            Bytes.PutU16(wav, 1);   // mono
            Bytes.PutU32(wav, SoundSampleRate);
            Bytes.PutU32(wav, 2 * SoundSampleRate);
            Bytes.PutU16(wav, 2);
            Bytes.PutU16(wav, 16);
            wav.AddRange(Encoding.ASCII.GetBytes("data"));
            Bytes.PutU32(wav, (uint)dataBytes);
            wav.AddRange(new byte[dataBytes]);
            Files[SoundFile] = wav.ToArray();
        }

        private void RefreshClock()
        {
            DateTime t = DateTime.UtcNow + clockOffset;
            Registers[RegClock] = (ushort)t.Millisecond;
            Registers[RegClock + 1] = (ushort)t.Second;
            Registers[RegClock + 2] = (ushort)t.Minute;
            Registers[RegClock + 3] = (ushort)t.Hour;
            Registers[RegClock + 4] = (ushort)((int)t.DayOfWeek + 1);
            Registers[RegClock + 5] = (ushort)t.Day;
            Registers[RegClock + 6] = (ushort)t.Month;
            Registers[RegClock + 7] = (ushort)t.Year;
        }

        private DateTime? ClockFromRegisters()
        {
            try
            {
                return new DateTime(Registers[RegClock + 7], Registers[RegClock + 6], Registers[RegClock + 5],
                    Registers[RegClock + 3], Registers[RegClock + 2], Registers[RegClock + 1], Registers[RegClock] % 1000,
                    DateTimeKind.Utc);
            }
            catch (ArgumentOutOfRangeException)
            {
                return null;
            }
        }
    }
}
