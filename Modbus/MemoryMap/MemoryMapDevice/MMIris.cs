/*
 * Drives one Modbus device through the inherited modbusTransport. Each operation becomes
 * holding-register reads and writes or a user function 65 request, and the raw reply bytes are
 * turned into dates, floats, bit arrays, strings or setting tables. Most methods are a single
 * exchange: they build an address from a fixed register base plus a channel, range, harmonic or
 * record index, send one request, and return null, 0, false or an empty value when no reply
 * arrives. The nested Ust class maps setting ids to registers, and GetUst, SetUst, GetSettings and
 * SetSettings all go through it. File transfer over function 65 follows a fixed order: OpenFile
 * returns an id in byte 0, blocks are read or written by byte offset with that id, then CloseFile
 * runs, and configuration uploads end with ApplyFileConfig.
 */
using System;
using System.Collections.Generic;
using Modbus.ModbusClient.MemoryMapDevice;
using Transport;
using Convert = Modbus.Utility.Convert;
using IManMMDevices = Modbus.MemoryMap.MemoryMapDevice;

// ReSharper disable InconsistentNaming
namespace Modbus.MemoryMap.MemoryMapDevice
{
    // ReSharper disable once InconsistentNaming
    public class MMIris : MMBaseDevice
    {
        /// <summary>
        /// Data area for the analog channels: channel n's block starts at 0x1100 + n * 96
        /// registers, so channel 1 starts at 0x1160. GetAdcChanelData and GetAdcChanelNumGarmonic
        /// compute addresses this way, and GetMaximetrs reuses the 96 as a register count.
        /// </summary>
        private const int StartAddrAosData = 0x1100;
        private const int LengthOneData = 96;

        /// <summary>
        /// Calibration area: channel n's block starts at 0x14E0 + n * 256 registers, so channel 1
        /// is at 0x15E0 and channel 5 at 0x19E0. Every Koef, range and channel-setting method below
        /// offsets into this block.
        /// </summary>
        private const int StartAddrAosSettings = 0x14E0;
        private const int LengthOneSetting = 256;

        /// <summary>
        /// One shared instance, so GetUst, GetIsUst and SetUst all resolve addresses through the
        /// same static table in Ust.
        /// </summary>
        public override IIvaUst IvaUst => Ust.Instance;

        public override string NAME_DEVICE => "Ирис";

        /// <summary>
        /// These counts size the bool and float arrays returned below. Through Math.Ceiling(count /
        /// 16) they also set how many registers are read: COUNT_BIS 24 needs 2 registers, while
        /// COUNT_BOS 11 and COUNT_DIODS 6 need 1 each.
        /// </summary>
        public override int COUNT_BLINKERS => 7;
        public override int COUNT_ADC => 6;
        public override int COUNT_AOS => 12;
        public override int COUNT_DI => 1;
        public override int COUNT_DO => 1;
        public override int COUNT_BOS => 11;
        public override int COUNT_DIODS => 6;
        public override int COUNT_BIS => 24;
        public override int COUNT_SIGN_DIAG => 17;

        public MMIris()
        {
            this.idDevice_ = 26;
        }
        #region Обработка запросов

        public override int GetSerialNum()
        {
            // Reads two registers starting one past ADDR_ID_DEVICE and joins their four bytes into
            // one value. GetDeviceDataFromBuff takes the same number from bytes 2–5 of the block
            // that starts at ADDR_ID_DEVICE, since one register is two bytes.
            return Convert.GetDWord(this.modbusTransport.SendRequest(
                    MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)(MMBaseDevice.ADDR_ID_DEVICE + 1), 0x0002), 0);
        }

        public override void SetSerialNum(uint SerialNum)
        {
            // The 32-bit number is split into register words and written to the same two registers
            // GetSerialNum reads.
            var buff = Convert.GetWords(SerialNum);
            this.modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS,
                (ushort)(MMBaseDevice.ADDR_ID_DEVICE + 1), buff.Length, buff);
        }

        public override void SetSerialNum(string SerialNum)
        {
            uint ComIdSer;
            // Text that does not parse as an unsigned 32-bit number, such as "abc", "-1" or
            // "4294967296", sends nothing and raises no error. "12345" is written as 12345.
            if (uint.TryParse(SerialNum, out ComIdSer))
            {
                this.SetSerialNum(ComIdSer);
            }
        }

        public override string GetVersionPO()
        {
            string verPO = "";
            int offset = 0;
            // Reads three registers (six bytes). Only the first four bytes are decoded into the
            // four dot-separated parts.
            var buff = this.modbusTransport.SendRequest(
                MB_Functions.MB_READ_HOLDING_REGISTERS, 0x0105, 3, null, 1000, 3);
            if (buff != null)
            {
                // A missing or short reply leaves the result as the empty string.
                if (buff.Length >= 6)
                {
                    // The first two bytes are bit-packed. Part 1 is the top five bits of byte 0.
                    // Part 2 is built from the low bits of byte 0 and the top bits of byte 1,
                    // masked to four bits. Part 3 is the low six bits of byte 1. Example: bytes
                    // 0x08, 0x41 give 1, then (0x10 | 0x01) & 0x0F = 1, then 0x41 & 0x3F = 1, so
                    // the string starts "1.1.1.".
                    int parM1 = buff[offset] >> 3;
                    int parM2 = ((buff[offset] << 1) | (buff[offset + 1] >> 6)) & 0x0F;
                    int parM3 = buff[offset + 1] & 0x3F;

                    // Part 4 is the whole word formed by bytes 2 and 3.
                    int parM4 = Convert.GetWord(buff[2], buff[3]);
                    verPO = parM1 + "." + parM2 + "." + parM3 + "." + parM4;
                }
            }
            return verPO;
        }

        public override DateTime GetDateTimeProductionDevice()
        {
            // Two registers at 0x0103. Bytes 0–1 hold day, month and year bit-packed, byte 2 holds
            // the minute and byte 3 the hour. SetDateTimeProductionDevice writes the same layout.
            var buff = this.modbusTransport.SendRequest(
                MB_Functions.MB_READ_HOLDING_REGISTERS, 0x0103, 2, null, 1000, 3);
            // No reply gives new DateTime(), the same value as DateTime.MinValue, so callers have
            // to test for that value rather than for null.
            if (buff == null)
                return new DateTime();
            int offset = 0;
            // Day is the top five bits of byte 0. Month is four bits taken from the low bits of
            // byte 0 and the top bit of byte 1. Year is 2000 plus the low seven bits of byte 1.
            // Example: 0x79, 0x95 decode to day 15, month (0xF2 | 1) & 0x0F = 3, year 2000 + 21.
            int day = (buff[offset] >> 3);
            int month = ((buff[offset] << 1) | (buff[offset + 1] >> 7)) & 0x0F;
            int year = 2000 + (buff[offset + 1] & 0x7F);
            offset += 2;
            int minute = buff[offset];
            offset++;
            int hour = buff[offset];
            // Reply fields outside the calendar or clock range, such as day 0, month 13 or hour
            // 24, make the DateTime constructor throw ArgumentOutOfRangeException.
            return new DateTime(year, month, day, hour, minute, 0);
        }

        public override void SetDateTimeProductionDevice(DateTime dateTime)
        {
            var buff = new byte[4];

            int offset = 0;
            // Packs in the reverse of GetDateTimeProductionDevice. Byte 0 is day << 3 plus the
            // month shifted right by one. Byte 1 is the lowest month bit in bit 7 plus year - 2000
            // in bits 0–6.
            buff[offset] = (byte)((dateTime.Day << 3));
            buff[offset] = (byte)((buff[offset] & 0xF8) | (dateTime.Month >> 1));
            offset++;

            buff[offset] = (byte)((dateTime.Month & 0x01) << 7);
            // Year - 2000 must lie in 0..127 to fit the seven bits beside the month bit.
            buff[offset] = (byte)((buff[offset] & 0x80) | (dateTime.Year - 2000));
            offset++;

            buff[offset] = (byte)(dateTime.Minute);
            offset++;

            buff[offset] = (byte)(dateTime.Hour);

            // The four bytes become two register words (bytes 0–1 and 2–3), written to 0x0103
            // where the getter reads them. The reply is not checked.
            var buff1 = new ushort[2];
            buff1[0] = Convert.GetWord(buff, 0);
            buff1[1] = Convert.GetWord(buff, 2);

            this.modbusTransport.SendRequest(
                MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, 0x0103, 2, buff1);
        }

        public override DateTime GetDateTimeProductionPO()
        {
            // One register at 0x0107 holds day, month and year in the same bit layout as the
            // production date. Here the month field is one lower and is incremented after
            // decoding, so field value 2 gives month 3.
            var buff = this.modbusTransport.SendRequest(
                MB_Functions.MB_READ_HOLDING_REGISTERS, 0x0107, 1, null, 1000, 3);
            if (buff == null)
                return new DateTime();
            int offset = 0;
            int day = (buff[offset] >> 3);
            int month = (((buff[offset] << 1) | (buff[offset + 1] >> 7)) & 0x0F) + 1;
            int year = 2000 + (buff[offset + 1] & 0x7F);
            return new DateTime(year, month, day);
        }

        public override DateTime GetDateTime(ref int TimeZoneOffset)
        {
            // Eight registers (16 bytes) from 0x0108, in the order SynchTime writes them:
            // millisecond, second, minute, hour, weekday, day, month, year.
            var buff = this.modbusTransport.SendRequest(
                MB_Functions.MB_READ_HOLDING_REGISTERS, 0x0108, 8, null, 1000, 3);
            if (buff == null)
            {
                return new DateTime();
            }
            // Walks backwards from byte 15. Each value is a word whose high byte sits at offset -
            // 1, so the year comes from bytes 14–15 and the milliseconds from bytes 0–1.
            int offset = 0x0F;
            var year = buff[offset - 1] << 8 | buff[offset];
            offset -= 2;
            var month = buff[offset - 1] << 8 | buff[offset];
            offset -= 2;
            var day = buff[offset - 1] << 8 | buff[offset];
            offset -= 2;
            // день недели не используется
            offset -= 2;
            // The hour is at bytes 6–7 because the step above passed over the weekday word at
            // bytes 8–9.
            var hour = buff[offset - 1] << 8 | buff[offset];
            offset -= 2;
            var minute = buff[offset - 1] << 8 | buff[offset];
            offset -= 2;
            var second = buff[offset - 1] << 8 | buff[offset];
            offset -= 2;
            var ms = buff[offset - 1] << 8 | buff[offset];
            return new DateTime(year, month, day, hour, minute, second, ms);
        }


        public bool SetTestDiods(int numBit)
        {
            // Writes one register at 0x011F with only bit numBit set: numBit 2 sends 0x0004.
            // numBit has to be 0..15; values 16 to 31 shift the bit out of the 16-bit word and
            // send 0.
            ushort StartAddr = 0x11F;
            var wdata = new ushort[1];
            wdata[0] = (ushort)(1U << numBit);

            var buff = this.modbusTransport.SendRequest(
                MB_Functions.MB_WRITE_SINGLE_REGISTER, StartAddr, wdata.Length, wdata);
            // True only means that a reply arrived.
            return buff != null;
        }

        public override UInt32 GetUst(IvaIdUst idUst)
        {


            uint result = 0;

            // GetAddrSetting returns 0 for ids with no table entry, so the request then goes to
            // register 0.
            ushort addrMb = this.IvaUst.GetAddrSetting(idUst);
            // Reads one register, so a reply is two bytes and becomes a 16-bit value.
            var buff = this.modbusTransport.SendRequest(
                MB_Functions.MB_READ_HOLDING_REGISTERS, addrMb, 1);
            // No reply returns 0, which cannot be told apart from a stored 0. GetIsUst returns
            // null in that case.
            if (buff == null)
                return 0;
            if (buff.Length == 2)
            {
                result = Convert.GetWord(buff[0], buff[1]);
            }
            else if (buff.Length == 2)
            {
                result = (uint)Convert.GetDWord(buff, 0);
            }

            return result;
        }
        public uint? GetIsUst(IvaIdUst idUst)
        {
            // Same read as GetUst, but it passes null, 150 and 5 as the extra SendRequest
            // arguments and reports no reply as null instead of 0.
            uint result = 0;

            var addrMb = this.IvaUst.GetAddrSetting(idUst);
            var buff = this.modbusTransport.SendRequest(
                MB_Functions.MB_READ_HOLDING_REGISTERS, addrMb, 1, null, 150, 5);
            if (buff == null)
            {
                return null;
            }
            if (buff.Length == 2)
            {
                result = Convert.GetWord(buff[0], buff[1]);
            }
            else if (buff.Length == 2)
            {
                result = (uint)Convert.GetDWord(buff, 0);
            }

            return result;
        }

        public override uint[] GetSettingsForService()
        {
            // 148 slots, the size (0x94) of Ust's table, indexed by setting id. Ids not covered by
            // the blocks read here stay 0.
            uint[] data = new uint[148];
            int offset = 0;
            // Block 0x0300–0x030E: 15 registers in one request. Word i goes to slot i, which the
            // table maps to register 0x0300 + i.
            int count = Ust.s_pSETTINGS_0x0300_0x030E.Length;
            var buff = this.modbusTransport.SendRequest(
                MB_Functions.MB_READ_HOLDING_REGISTERS, 0x0300, count);
            if (buff == null)
                return null;
            for (int i = 0; i < buff.Length / 2; i++)
            {
                data[i] = Convert.GetWord(buff, i * 2);
            }
            offset += count;

            // Block 0x0311–0x0328: word i goes to the slot named by the i-th id in the list. Ids
            // of 148 or more are skipped because the array has only 148 slots.
            count = Ust.s_pSETTINGS_0x0311_0x0328.Length;
            var buff1 = this.modbusTransport.SendRequest(
                MB_Functions.MB_READ_HOLDING_REGISTERS, 0x0311, count);
            if (buff1 == null)
                return null;
            for (int i = 0; i < buff1.Length / 2; i++)
            {
                if ((int)Ust.s_pSETTINGS_0x0311_0x0328[i] < 148)
                    data[(int)Ust.s_pSETTINGS_0x0311_0x0328[i]] = Convert.GetWord(buff1, i * 2);
            }
            offset += count;

            // Block 0x03B0–0x03BA, 11 registers. This loop has no bound check, so every id in that
            // list must be below 148.
            count = Ust.s_pSETTINGS_0x03B0_0x03BA.Length;
            var buff2 = this.modbusTransport.SendRequest(
                MB_Functions.MB_READ_HOLDING_REGISTERS, 0x03B0, count);
            // Any missing reply discards the blocks already read and returns null.
            if (buff2 == null)
                return null;
            for (int i = 0; i < buff2.Length / 2; i++)
            {
                data[(int)Ust.s_pSETTINGS_0x03B0_0x03BA[i]] = Convert.GetWord(buff2, i * 2);
            }
            offset += count;
            return data;
        }

        public override UInt32[] GetSettings()
        {
            // Reads every settings block into the 148-slot array in address order. The first block
            // with no reply aborts the whole read with null, so callers get either a full table or
            // nothing.
            uint[] data = new uint[148];
            int offset = 0;
            int count = Ust.s_pSETTINGS_0x0300_0x030E.Length;
            var buff = this.modbusTransport.SendRequest(
                MB_Functions.MB_READ_HOLDING_REGISTERS, 0x0300, count);
            if (buff == null)
                return null;
            for (int i = 0; i < buff.Length / 2; i++)
            {
                data[i] = Convert.GetWord(buff, i * 2);
            }
            offset += count;
            var buff4 = this.modbusTransport.SendRequest(
                MB_Functions.MB_READ_HOLDING_REGISTERS, 0x030F, 2);
            if (buff4 == null)
                return null;

            count = Ust.s_pSETTINGS_0x0311_0x0328.Length;
            var buff1 = this.modbusTransport.SendRequest(
                MB_Functions.MB_READ_HOLDING_REGISTERS, 0x0311, count);
            if (buff1 == null)
                return null;
            for (int i = 0; i < buff1.Length / 2; i++)
            {
                if ((int)Ust.s_pSETTINGS_0x0311_0x0328[i] < 148)
                    data[(int)Ust.s_pSETTINGS_0x0311_0x0328[i]] = Convert.GetWord(buff1, i * 2);
            }
            offset += count;

            // Block 0x0330–0x0338, nine registers, guarded the same way as the 0x0311 block.
            count = Ust.s_pSETTINGS_0x0330_0x0338.Length;
            var buff2 = this.modbusTransport.SendRequest(
                MB_Functions.MB_READ_HOLDING_REGISTERS, 0x0330, count);
            if (buff2 == null)
                return null;
            for (int i = 0; i < buff2.Length / 2; i++)
            {
                if ((int)Ust.s_pSETTINGS_0x0330_0x0338[i] < 148)
                    data[(int)Ust.s_pSETTINGS_0x0330_0x0338[i]] = Convert.GetWord(buff2, i * 2);
            }
            offset += count;

            // Blocks 0x033C–0x0344 and 0x0345–0x034D each hold nine registers and are stored
            // without the id bound check.
            count = Ust.s_pSETTINGS_0x033C_0x0344.Length;
            var buff3 = this.modbusTransport.SendRequest(
                MB_Functions.MB_READ_HOLDING_REGISTERS, 0x033C, count);
            if (buff3 == null)
                return null;
            for (int i = 0; i < buff3.Length / 2; i++)
            {
                data[(int)Ust.s_pSETTINGS_0x033C_0x0344[i]] = Convert.GetWord(buff3, i * 2);
            }
            offset += count;

            count = Ust.s_pSETTINGS_0x0345_0x034D.Length;
            var buff4_1 = this.modbusTransport.SendRequest(
                MB_Functions.MB_READ_HOLDING_REGISTERS, 0x0345, count);
            if (buff4_1 == null)
                return null;
            for (int i = 0; i < buff4_1.Length / 2; i++)
            {
                data[(int)Ust.s_pSETTINGS_0x0345_0x034D[i]] = Convert.GetWord(buff4_1, i * 2);
            }
            offset += count;

            count = Ust.s_pSETTINGS_0x0360_0x0366.Length;
            var buff5 = this.modbusTransport.SendRequest(
                MB_Functions.MB_READ_HOLDING_REGISTERS, 0x0360, count);
            if (buff5 == null)
                return null;
            for (int i = 0; i < buff5.Length / 2; i++)
            {
                data[(int)Ust.s_pSETTINGS_0x0360_0x0366[i]] = Convert.GetWord(buff5, i * 2);
            }
            offset += count;

            // Block 0x0370–0x037F, 16 registers. SetSettings writes all 16 back only when
            // isAccessSettings is false.
            count = Ust.s_pSETTINGS_0x0370_0x037F.Length;
            var buff6 = this.modbusTransport.SendRequest(
                MB_Functions.MB_READ_HOLDING_REGISTERS, 0x0370, count);
            if (buff6 == null)
                return null;
            for (int i = 0; i < buff6.Length / 2; i++)
            {
                data[(int)Ust.s_pSETTINGS_0x0370_0x037F[i]] = Convert.GetWord(buff6, i * 2);
            }
            offset += count;

            // 0x0380 is a 32-bit setting spanning two registers, stored as one value in slot 31
            // (the table maps index 31 to 0x0380). GetFlagOscPO and SetOscPoFlags use the same
            // register.
            var buff7 = this.modbusTransport.SendRequest(
                MB_Functions.MB_READ_HOLDING_REGISTERS, 0x0380, 2);
            if (buff7 == null)
            {
                return null;
            }

            data[31] = (uint)Convert.GetDWord(buff7, 0);

            // Likewise 0x0384 goes into slot 65, the register GetFlagPO and SetPoFlags work on.
            var buff8 = this.modbusTransport.SendRequest(
                MB_Functions.MB_READ_HOLDING_REGISTERS, 0x0384, 2);
            if (buff8 == null)
            {
                return null;
            }

            data[65] = (uint)Convert.GetDWord(buff8, 0);

            // Block 0x0390–0x039D, 14 registers.
            count = Ust.s_pSETTINGS_0x0390_0x039D.Length;
            var buff9 = this.modbusTransport.SendRequest(
                MB_Functions.MB_READ_HOLDING_REGISTERS, 0x0390, count);
            if (buff9 == null)
            {
                return null;
            }

            for (int i = 0; i < buff9.Length / 2; i++)
            {
                data[(int)Ust.s_pSETTINGS_0x0390_0x039D[i]] = Convert.GetWord(buff9, i * 2);
            }
            offset += count;
            offset++;

            // Block 0x03A0–0x03A3, four registers.
            count = Ust.s_pSETTINGS_0x03A0_0x03A3.Length;
            var buff10 = this.modbusTransport.SendRequest(
                MB_Functions.MB_READ_HOLDING_REGISTERS, 0x03A0, count);
            if (buff10 == null)
            {
                return null;
            }

            for (int i = 0; i < buff10.Length / 2; i++)
            {
                data[(int)Ust.s_pSETTINGS_0x03A0_0x03A3[i]] = Convert.GetWord(buff10, i * 2);
            }
            offset += count;

            // Block 0x03B0–0x03BA, 11 registers. SetSettings writes it back only when
            // isAccessSettings is false.
            count = Ust.s_pSETTINGS_0x03B0_0x03BA.Length;
            var buff11 = this.modbusTransport.SendRequest(
                MB_Functions.MB_READ_HOLDING_REGISTERS, 0x03B0, count);
            if (buff11 == null)
                return null;
            for (int i = 0; i < buff11.Length / 2; i++)
            {
                data[(int)Ust.s_pSETTINGS_0x03B0_0x03BA[i]] = Convert.GetWord(buff11, i * 2);
            }
            offset += count;

            // Three 32-bit values of two registers each, so count * 2 = 6 registers are read from
            // 0x03D0 and each 4-byte group fills one slot. The table maps indices 123–125 to
            // 0x03D0, 0x03D2 and 0x03D4.
            count = Ust.s_pSETTINGS_0x03D0_0x03D4.Length;
            var buff12 = this.modbusTransport.SendRequest(
                MB_Functions.MB_READ_HOLDING_REGISTERS, 0x03D0, count * 2);
            if (buff12 == null)
            {
                return null;
            }

            for (int i = 0; i < buff12.Length / 4; i++)
            {
                data[(int)Ust.s_pSETTINGS_0x03D0_0x03D4[i]] = (uint)Convert.GetDWord(buff12, i * 4);
            }
            offset += count;
            return data;
        }

        /// <summary>
        /// Writes the 148-slot array back block by block, in the order GetSettings reads it. It
        /// stops and returns false at the first write with no reply, and blocks already written
        /// stay written on the device. With isAccessSettings true (the default) it skips
        /// 0x0300–0x030C, the last two registers of 0x0370–0x037F and the whole 0x03B0 block.
        /// </summary>
        public override bool SetSettings(UInt32[] data, bool isAccessSettings = true)
        {
            int offset = 0;

            if (!isAccessSettings)
            {
                var count3 = Ust.s_pSETTINGS_0x0300_0x030E.Length;
                var buff = new ushort[count3];
                for (int i = 0; i < buff.Length; i++)
                {
                    // Each value is cast to ushort and keeps only its low 16 bits, so 70000 would
                    // be sent as 4464.
                    buff[i] = (ushort)data[(int)Ust.s_pSETTINGS_0x0300_0x030E[i]];
                }

                if (this.modbusTransport.SendRequest(
                        MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, 0x0300, count3, buff) == null)
                    return false;
                offset += count3;
            }
            else
            {
                var count3 = 2;
                // With the access flag set, only the last two entries of the block are written: 15
                // - 2 = 13, so registers 0x030D and 0x030E.
                int iFirstSettings = Ust.s_pSETTINGS_0x0300_0x030E.Length - count3;
                var buff = new ushort[count3];
                for (int i1 = 0; i1 < buff.Length; i1++)
                {
                    buff[i1] = (ushort)data[(int)Ust.s_pSETTINGS_0x0300_0x030E[iFirstSettings + i1]];
                }

                if (this.modbusTransport.SendRequest(
                        MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, (ushort)(0x0300 + iFirstSettings), count3, buff) ==
                    null
                )
                    return false;
                offset += Ust.s_pSETTINGS_0x0300_0x030E.Length;
            }

            var count = Ust.s_pSETTINGS_0x0311_0x0328.Length;
            var buff1 = new ushort[count];
            for (int i = 0; i < buff1.Length; i++)
            {
                // Ids of 148 or more leave their word at 0 in the buffer, so those registers are
                // written with 0.
                if ((int)Ust.s_pSETTINGS_0x0311_0x0328[i] < 148)
                    buff1[i] = (ushort)data[(int)Ust.s_pSETTINGS_0x0311_0x0328[i]];
            }

            if (this.modbusTransport.SendRequest(
                    MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, 0x0311, count, buff1) == null)
                return false;
            offset += count;

            var count2 = Ust.s_pSETTINGS_0x0330_0x0338.Length;
            var buff2 = new ushort[count2];
            for (int i = 0; i < buff2.Length; i++)
            {
                if ((int)Ust.s_pSETTINGS_0x0330_0x0338[i] < 148)
                {
                    buff2[i] = (ushort)data[(int)Ust.s_pSETTINGS_0x0330_0x0338[i]];
                }
            }

            if (this.modbusTransport.SendRequest(
                    MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, 0x0330, count2, buff2) == null)
                return false;
            offset += count2;

            var count3_1 = Ust.s_pSETTINGS_0x033C_0x0344.Length;
            var buff3 = new ushort[count3_1];
            for (int i = 0; i < buff3.Length; i++)
            {
                buff3[i] = (ushort)data[(int)Ust.s_pSETTINGS_0x033C_0x0344[i]];
            }

            if (this.modbusTransport.SendRequest(
                MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, 0x033C, count3_1, buff3) == null)
                return false;
            offset += count3_1;

            var count4 = Ust.s_pSETTINGS_0x0345_0x034D.Length;
            var buff4 = new ushort[count4];
            for (int i = 0; i < buff4.Length; i++)
            {
                buff4[i] = (ushort)data[(int)Ust.s_pSETTINGS_0x0345_0x034D[i]];
            }

            if (this.modbusTransport.SendRequest(
                MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, 0x0345, count4, buff4) == null)
                return false;
            offset += count4;

            var count5 = Ust.s_pSETTINGS_0x0360_0x0366.Length;
            var buff5 = new ushort[count5];
            for (int i = 0; i < buff5.Length; i++)
            {
                buff5[i] = (ushort)data[(int)Ust.s_pSETTINGS_0x0360_0x0366[i]];
            }

            if (this.modbusTransport.SendRequest(
                MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, 0x0360, count5, buff5) == null)
                return false;
            offset += count5;

            if (!isAccessSettings)
            {
                var count6 = Ust.s_pSETTINGS_0x0370_0x037F.Length;
                var buff6 = new ushort[count6];
                for (int i = 0; i < buff6.Length; i++)
                {
                    buff6[i] = (ushort)data[(int)Ust.s_pSETTINGS_0x0370_0x037F[i]];
                }

                if (this.modbusTransport.SendRequest(
                        MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, 0x0370, count6, buff6) == null)
                    return false;
                offset += count6;
            }
            else
            {
                // Drops the last two list entries, so only 0x0370–0x037D (14 registers) are
                // written.
                var count6 = Ust.s_pSETTINGS_0x0370_0x037F.Length - 2;
                var buff6 = new ushort[count6];
                for (int i = 0; i < buff6.Length; i++)
                {
                    buff6[i] = (ushort)data[(int)Ust.s_pSETTINGS_0x0370_0x037F[i]];
                }

                if (this.modbusTransport.SendRequest(
                        MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, 0x0370, count6, buff6) == null)
                    return false;
                offset += count6;
            }

            // Slot 31 is split into two words for 0x0380, and slot 65 below into two for 0x0384,
            // matching how GetSettings joined them.
            var buff7 = Convert.GetWords(data[31]);
            if (this.modbusTransport.SendRequest(
                MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, 0x0380, 2, buff7) == null)
                return false;
            offset += 1;


            var buff8 = Convert.GetWords(data[65]);
            if (this.modbusTransport.SendRequest(
                MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, 0x0384, 2, buff8) == null)
                return false;
            offset += 1;

            var count9 = Ust.s_pSETTINGS_0x0390_0x039D.Length;
            var buff9 = new ushort[count9];
            for (int i = 0; i < buff9.Length; i++)
            {
                buff9[i] = (ushort)data[(int)Ust.s_pSETTINGS_0x0390_0x039D[i]];
            }

            if (this.modbusTransport.SendRequest(
                MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, 0x0390, count9, buff9) == null)
                return false;
            offset += count9;
            var count10 = Ust.s_pSETTINGS_0x03A0_0x03A3.Length;
            var buff10 = new ushort[count10];
            for (int i = 0; i < buff10.Length; i++)
            {
                buff10[i] = (ushort)data[(int)Ust.s_pSETTINGS_0x03A0_0x03A3[i]];
            }

            if (this.modbusTransport.SendRequest(
                MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, 0x03A0, count10, buff10) == null)
                return false;
            offset += count10;

            if (!isAccessSettings)
            {
                var count11 = Ust.s_pSETTINGS_0x03B0_0x03BA.Length;
                var buff11 = new ushort[count11];
                for (int i = 0; i < buff11.Length; i++)
                {
                    buff11[i] = (ushort)data[(int)Ust.s_pSETTINGS_0x03B0_0x03BA[i]];
                }

                if (this.modbusTransport.SendRequest(
                        MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, 0x03B0, count11, buff11) == null)
                    return false;
            }


            // Each of the three name values becomes two words, so six registers go to 0x03D0 in
            // one request. These are the same registers SetBluetothName writes.
            var count12 = Ust.s_pSETTINGS_0x03D0_0x03D4.Length;
            var buff12 = new ushort[count12 * 2];
            for (int i = 0; i < count12; i++)
            {
                var words = Convert.GetWords(data[(int)Ust.s_pSETTINGS_0x03D0_0x03D4[i]]);
                buff12[i * 2] = words[0];
                buff12[i * 2 + 1] = words[1];
            }

            if (this.modbusTransport.SendRequest(
                MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, 0x03D0, buff12.Length, buff12) == null)
                return false;
            offset += count10;

            return true;
        }

        /// <summary>
        /// Reads only the 0x0311–0x0328 block through the default transport: one request instead of
        /// the fourteen GetSettings sends. All other slots stay 0.
        /// </summary>
        public override UInt32[] GetFastSettings()
        {
            uint[] data = new uint[148];
            int offset = 0;
            int count = Ust.s_pSETTINGS_0x0311_0x0328.Length;
            var buff1 = this.modbusTransport.SendRequest(
                MB_Functions.MB_READ_HOLDING_REGISTERS, 0x0311, count);
            if (buff1 == null)
                return null;
            for (int i = 0; i < buff1.Length / 2; i++)
            {
                if ((int)Ust.s_pSETTINGS_0x0311_0x0328[i] < 148)
                    data[(int)Ust.s_pSETTINGS_0x0311_0x0328[i]] = Convert.GetWord(buff1, i * 2);
            }
            offset += count;
            return data;
        }
        /// <summary>
        /// Same block, but sent through a caller-given transport and Modbus address with
        /// SendRequestToPort. GetDeviceDataFromBuff calls it with the transport it was given.
        /// </summary>
        public override UInt32[] GetFastSettings(ref ITransport serialPort, uint addrMb)
        {
            uint[] data = new uint[148];
            int offset = 0;

            // A reply to the two-register read at 0x030F is required before the block is read;
            // with none the method returns null.
            var buffDI = this.modbusTransport.SendRequestToPort(ref serialPort, addrMb,
              MB_Functions.MB_READ_HOLDING_REGISTERS, 0x030f, 2, null, 1000, 3);
            if (buffDI == null)
                return null;

            int count = Ust.s_pSETTINGS_0x0311_0x0328.Length;
            var buff1 = this.modbusTransport.SendRequestToPort(ref serialPort, addrMb,
             MB_Functions.MB_READ_HOLDING_REGISTERS, 0x0311, count);
            if (buff1 == null)
                return null;
            for (int i = 0; i < buff1.Length / 2; i++)
            {
                if ((int)Ust.s_pSETTINGS_0x0311_0x0328[i] < 148)
                    data[(int)Ust.s_pSETTINGS_0x0311_0x0328[i]] = Convert.GetWord(buff1, i * 2);
            }
            offset += count;
            return data;
        }

        public override bool SetUst(IvaIdUst idUst, uint val)
        {
            var buff = Convert.GetDWord(val);
            ushort addrMb = this.IvaUst.GetAddrSetting(idUst);
            var response = this.modbusTransport.SendRequest(
                MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, addrMb, 1, buff);
            // A reply whose first three bytes are 0xFF, 0xFF, 0x80 is treated as a refusal and
            // gives false. Any other reply gives true, and no reply gives false.
            if ((response != null) && (response.Length >= 3))
            {
                if (response[0] == 0xFF && response[1] == 0xFF && response[2] == 0x80)
                    return false;
            }
            return response != null;
        }

        public override bool SetBluetothName(string val)
        {
            // Encoding.Default turns the name into at most 12 bytes. A name that needs more throws
            // ArgumentException, a null name throws on val.Length, and a shorter name leaves the
            // remaining bytes zero.
            var buffByte = new byte[12];
            System.Text.Encoding.Default.GetBytes(val, 0, val.Length, buffByte, 0);
            var buff = new ushort[6];
            // Each register word is built from a byte pair passed to GetWord in reversed order
            // (byte 1 with byte 0, byte 3 with byte 2, and so on). The six words fill the
            // registers from 0x03D0 that also hold the three btname settings.
            buff[0] = Convert.GetWord(buffByte[1], buffByte[0]);
            buff[1] = Convert.GetWord(buffByte[3], buffByte[2]);
            buff[2] = Convert.GetWord(buffByte[5], buffByte[4]);
            buff[3] = Convert.GetWord(buffByte[7], buffByte[6]);
            buff[4] = Convert.GetWord(buffByte[9], buffByte[8]);
            buff[5] = Convert.GetWord(buffByte[11], buffByte[10]);

            ushort addrMb = 0x03D0;
            var response = this.modbusTransport.SendRequest(
                MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, addrMb, buff.Length, buff);
            // Same refusal check as SetUst.
            if ((response != null))
            {
                if (response.Length >= 3)
                {
                    if (response[0] == 0xFF && response[1] == 0xFF && response[2] == 0x80)
                        return false;
                }
            }
            return response != null;
        }

        /// <summary>
        /// Устанавливает полный доступ на устройства. ВНИМАНИЕ! Rспользуется, только для отладки. Не использовать в конечном ПО.
        /// </summary>
        public bool SetAccessAll()
        {
            var buff = new ushort[1];
            buff[0] = 0x80F7;
            // Writes its fixed value to the same 0x012A register as SetAccess and ignores the
            // reply, so it always returns true.
            this.modbusTransport.SendRequest(
                MB_Functions.MB_WRITE_SINGLE_REGISTER, 0x012a, 1, buff);
            return true;
        }


        public override bool SetAccess(ushort Pass)
        {
            // The password goes into register 0x012A; GetAccess reads register 0x0129.
            var buff = new ushort[1];
            buff[0] = Pass;
            var buff1 = this.modbusTransport.SendRequest(
                MB_Functions.MB_WRITE_SINGLE_REGISTER, 0x012a, 1, buff);
            // Only the 0xFF 0xFF 0x80 reply gives false; a missing reply still returns true.
            if ((buff1 != null))
            {
                if (buff1.Length >= 3)
                {
                    if (buff1[0] == 0xFF && buff1[1] == 0xFF && buff1[2] == 0x80)
                        return false;
                }
            }
            return true;
        }

        public override byte? GetAccess()
        {
            // Returns the second byte of the one-register reply; the first byte is dropped.
            var buff = this.modbusTransport.SendRequest(
                MB_Functions.MB_READ_HOLDING_REGISTERS, 0x0129, 1);
            if (buff == null)
            {
                return null;
            }
            return buff[1];
        }

        public override bool SynchTime(DateTime dateTime, TimeZoneInfo timeZone)
        {
            // Nine registers from 0x0108: millisecond, second, minute, hour, weekday, day, month,
            // year, then the zone offset in minutes. GetDateTime reads this layout back in
            // reverse.
            ushort addrModbus = 0x108;
            var array = new ushort[9];
            int offset = 0;
            array[offset++] = (ushort)dateTime.Millisecond;
            array[offset++] = (ushort)dateTime.Second;
            array[offset++] = (ushort)dateTime.Minute;
            array[offset++] = (ushort)dateTime.Hour;
            // DayOfWeek counts Sunday as 0, so the device receives 1 for Sunday through 7 for
            // Saturday.
            array[offset++] = (ushort)((int)dateTime.DayOfWeek + 1);
            array[offset++] = (ushort)dateTime.Day;
            array[offset++] = (ushort)dateTime.Month;
            array[offset++] = (ushort)dateTime.Year;
            // BaseUtcOffset ignores daylight saving, so a UTC+3 zone sends 180 in every season. A
            // negative offset such as -300 wraps to 65236 in the ushort cast.
            array[offset++] = (ushort)Math.Round(timeZone.BaseUtcOffset.TotalMinutes);
            // The reply is not checked; true is returned regardless.
            this.modbusTransport.SendRequest(
                MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, addrModbus, array.Length, array);
            return true;
        }

        public override byte[] ReadTime()
        {
            ushort addrModbus = 0x108;
            // Raw read of the nine clock registers (18 bytes), with no decoding.
            return this.modbusTransport.SendRequest(
                MB_Functions.MB_READ_HOLDING_REGISTERS, addrModbus, 0x09, null);
        }
        #region IvaDevice

        public override bool[] GetSignalssSelfDiagnostic()
        {
            // Two registers (four bytes) at 0x0390 hold the diagnostic bits. The 17 signals are
            // taken from bit positions 0–21, skipping positions 3, 4, 9, 10 and 11.
            ushort StartAddr = 0x0390;
            var buff = this.modbusTransport.SendRequest(
                MB_Functions.MB_READ_HOLDING_REGISTERS, StartAddr, 2);
            if (buff == null)
            {
                return null;
            }

            var retBuff = new bool[this.COUNT_SIGN_DIAG];
            int offset = 0;
            int offsetByte;
            for (int i = 0; i < this.COUNT_SIGN_DIAG;)
            {
                offsetByte = offset / 8;
                // The byte holding a bit position is offset / 8, swapped with its partner in the
                // same register (0 with 1, 2 with 3). Example: position 0 reads bit 0 of byte 1,
                // position 8 reads bit 0 of byte 0, and the last position, 21, reads bit 5 of byte
                // 3.
                offsetByte = (offsetByte % 2 == 1) ? offsetByte - 1 : offsetByte + 1;

                // i advances only on kept positions, so the loop ends after 22 positions, when all
                // 17 signals are filled.
                if (offset != 3 && offset != 4 && offset !=9 && offset != 10 && offset != 11)
                {
                    retBuff[i] = (buff[offsetByte] & (1 << (offset % 8))) > 0;
                    i++;
                }
                offset++;
            }
            return retBuff;
        }

        public override bool[] GetDI()
        {
            var retBuff = new bool[this.COUNT_DI];
            // Register 304. COUNT_DI is 1, so one register is read and only bit 0 of the first
            // byte after GetByteModbus is used.
            int startAddr = 304;
            var buff = this.modbusTransport.SendRequest(
                MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)startAddr, (int)Math.Ceiling((double)this.COUNT_DI / 16));

            if (buff == null)
            {
                return null;
            }

            buff = Convert.GetByteModbus(buff);
            for (int i = 0; i < this.COUNT_DI; i++)
            {
                var offset = i / 8;
                retBuff[i] = ((buff[offset] & (1 << i)) > 0);
            }
            return retBuff;
        }

        public override bool[] GetDO()
        {
            var retBuff = new bool[this.COUNT_DO];
            // Register 305, decoded the same way as GetDI, with the bit taken modulo 8.
            int startAddr = 305;
            var buff = this.modbusTransport.SendRequest(
                MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)startAddr,(int)Math.Ceiling((double)this.COUNT_DO / 16));
            if (buff == null)
            {
                return null;
            }
            buff = Convert.GetByteModbus(buff);
            for (int i = 0; i < this.COUNT_DO; i++)
            {
                var offset = i / 8;
                retBuff[i] = (buff[offset] & (1 << i % 8)) > 0;
            }
            return retBuff;
        }

        public override void SetDo(int numDo, bool val)
        {
            // Writes the whole of register 305, not one bit. val true sends only bit numDo % 16
            // (numDo 3 sends 0x0008); val false sends 0, which clears every output in that
            // register. The array is sized for numDo below 16.
            ushort startAddr = 305;
            var countReg = Math.Floor((double)(numDo / 16));
            var wdata = new ushort[countReg == 0 ? 1 : (int)countReg];
            if (val)
            {
                wdata[(numDo / 16)] = (ushort)(1 << numDo % 16);
            }

            this.modbusTransport.SendRequest(
                MB_Functions.MB_WRITE_SINGLE_REGISTER, startAddr, wdata.Length, wdata);
        }

        public override bool GetProcessPuskOscill()
        {
            // Register 0x0200, the same address GetAOSAdc(0) reads. Only the second reply byte is
            // tested, and no reply counts as false.
            var startAddr = 0x200;
            var buff = this.modbusTransport.SendRequest(
                MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)startAddr, 1);
            if (buff == null)
            {
                return false;
            }

            return buff[1] != 0;
        }

        public override bool[] GetPO()
        {
            // Six flags need 6 / 16 = 0.375 of a register, which Math.Ceiling rounds up to one
            // register read from 320.
            var retBuff = new bool[6];
            int startAddr = 320;
            var buff = this.modbusTransport.SendRequest(
                MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)startAddr, (int)Math.Ceiling(0.375));

            if (buff == null)
            {
                return null;
            }

            buff = Convert.GetByteModbus(buff);
            for (int i = 0; i < 6; i++)
            {
                var offset = i / 8;
                retBuff[i] = (buff[offset] & (1 << i % 8)) > 0;
            }
            return retBuff;
        }

        public override bool[] GetPOOsc()
        {
            var retBuff = new bool[6];
            // Same decoding as GetPO, from register 321.
            int startAddr = 321;
            var buff = this.modbusTransport.SendRequest(
                MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)startAddr, (int)Math.Ceiling(0.375));

            if (buff == null)
            {
                return null;
            }

            buff = Convert.GetByteModbus(buff);
            for (int i = 0; i < 6; i++)
            {
                var offset = i / 8;
                retBuff[i] = (buff[offset] & (1 << i % 8)) > 0;
            }
            return retBuff;
        }
        public override bool[] GetFlagOscPO()
        {
            var retBuff = new bool[6];
            // 0x0380 is also the 32-bit setting in slot 31 of GetSettings. Here one register is
            // read and bits 0–5 of its first byte after GetByteModbus are returned.
            int startAddr = 0x380;
            var buff = this.modbusTransport.SendRequest(
                MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)startAddr, (int)Math.Ceiling(0.375));
            if ((buff == null))
            {
                return null;
            }
            buff = Convert.GetByteModbus(buff);

            for (int i = 0; i < 6; i++)
            {
                var offset = i / 8;
                retBuff[i] = (buff[offset] & (1 << i % 8)) > 0;
            }


            return retBuff;
        }
        public override byte[] GetMaskFlagOscPO()
        {
            // Raw reply for the same register, used by SetOscPoFlags as the starting mask.
            int startAddr = 0x380;
            var buff = this.modbusTransport.SendRequest(
                MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)startAddr, (int)Math.Ceiling(0.375));
            if ((buff == null))
            {
                return null;
            }

            return buff;
        }

        public override bool[] GetFlagPO()
        {
            var retBuff = new bool[6];
            int startAddr = 0x384;
            var buff = this.modbusTransport.SendRequest(
                MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)startAddr, (int)Math.Ceiling(0.375));
            if ((buff == null))
            {
                return null;
            }
            buff = Convert.GetByteModbus(buff);

            for (int i = 0; i < 6; i++)
            {
                var offset = i / 8;
                retBuff[i] = (buff[offset] & (1 << i % 8)) > 0;
            }


            return retBuff;
        }
        public override byte[] GetMaskFlagPO()
        {
            // Raw reply for register 0x0384, used by SetPoFlags as the starting mask.
            int startAddr = 0x384;
            var buff = this.modbusTransport.SendRequest(
                MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)startAddr, (int)Math.Ceiling(0.375));
            if ((buff == null))
            {
                return null;
            }

            return buff;
        }

        /// <summary>
        /// Works like SetDo: it overwrites register 0x0384 with just one bit set, or with 0.
        /// SetPoFlags, by contrast, keeps the other bits.
        /// </summary>
        public override void SetPoFlag(int numDo, bool val)
        {
            ushort startAddr = 0x384;
            var countReg = Math.Floor((double)(numDo / 16));
            var wdata = new ushort[countReg == 0 ? 1 : (int)countReg];
            if (val)
            {
                wdata[(numDo / 16)] = (ushort)(1 << numDo % 16);
            }

            this.modbusTransport.SendRequest(
                MB_Functions.MB_WRITE_SINGLE_REGISTER, startAddr, wdata.Length, wdata);
        }

        /// <summary>
        /// Read-modify-write of the six flags at 0x0384. The current mask is read first; each bit i
        /// whose maskEdit[i] is true is set or cleared from maskVal[i], and the result is written
        /// as two registers. Both arrays need at least six entries. Example: mask 0b000101, with
        /// bit 0 edited to false and bit 1 to true, becomes 0b000110. Anything that changes the
        /// register between the read and the write is overwritten.
        /// </summary>
        public override void SetPoFlags(bool[] maskEdit, bool[] maskVal)
        {
            ushort startAddr = 0x384;
            var maskRef = this.GetMaskFlagPO();
            // With no reply to the read, nothing is written.
            if (maskRef == null)
                return;


            int mask = Convert.GetDWord(maskRef, 0);
            for (uint i = 0; i < 6; i++)
            {
                if (maskEdit[i])
                {
                    if (maskVal[i] == false)
                        mask &= ~(1 << (int)i);
                    else
                        mask |= (1 << (int)i);
                }
            }

            var wdata = Convert.GetWords((uint)mask);
            this.modbusTransport.SendRequest(
                MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, startAddr, wdata.Length, wdata);
        }

        public override void SetOscPoFlag(int numDo, bool val)
        {
            // Same one-bit overwrite as SetPoFlag, on register 0x0380.
            ushort startAddr = 0x380;
            var countReg = Math.Floor((double)(numDo / 16));
            var wdata = new ushort[countReg == 0 ? 1 : (int)countReg];
            if (val)
            {
                wdata[numDo / 16] = (ushort)(1 << numDo % 16);
            }

            this.modbusTransport.SendRequest(
                MB_Functions.MB_WRITE_SINGLE_REGISTER, startAddr, wdata.Length, wdata);
        }

        public override void SetOscPoFlags(bool[] maskEdit, bool[] maskVal)
        {
            // Same read-modify-write as SetPoFlags, on register 0x0380.
            ushort startAddr = 0x380;
            var maskRef = this.GetMaskFlagOscPO();
            if (maskRef == null)
                return;

            int mask = Convert.GetDWord(maskRef, 0);
            for (uint i = 0; i < 6; i++)
            {
                if (maskEdit[i])
                {
                    if (maskVal[i] == false)
                        mask &= ~(1 << (int)i);
                    else
                        mask |= (1 << (int)i);
                }
            }

            var wdata = Convert.GetWords((uint)mask);
            this.modbusTransport.SendRequest(
                MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, startAddr, wdata.Length, wdata);
        }

        public override Maximetr GetMaximetr(int numMaxim)
        {
            // Maximeter n starts n * CountByteMaxim / 2 registers after 0x0168, with the
            // multiplication done before the division. Eight registers are read and parsed from
            // byte 0.
            int startAddr = 0x168 + ((numMaxim * (int)Maximetr.CountByteMaxim / 2));
            var buff = this.modbusTransport.SendRequest(
                MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)startAddr, 8);
            if (buff == null)
            {
                return null;
            }

            return new Maximetr(buff, 0);
        }

        public override List<Maximetr> GetMaximetrs()
        {
            var list = new List<Maximetr>();
            int startAddr = 0x0168;
            // One read of LengthOneData = 96 registers (192 bytes) covers all 12 maximeters, each
            // parsed at i * CountByteMaxim bytes. Twelve records of CountByteMaxim bytes therefore
            // have to fit in those 192 bytes.
            int length = LengthOneData;
            var buff = this.modbusTransport.SendRequest(
                MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)startAddr, length);
            if (buff == null)
            {
                return null;
            }

            for (int i = 0; i < 12; i++)
            {
                var maxim = new Maximetr(buff, i * (int)Maximetr.CountByteMaxim);
                list.Add(maxim);
            }

            return list;
        }

        public override float GetAOSAdc(int numAos)
        {
            // Channel n's float is at 0x0200 + 2n, since numAos * 4 / 2 = 2n; channel 3 reads
            // 0x0206.
            int startAddr = 0x0200 + numAos * 4 / 2;
            var buff = this.modbusTransport.SendRequest(
                MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)startAddr, 2);
            byte temp;
            if (buff == null)
            {
                // No reply returns 0, which cannot be told apart from a measured 0.
                return 0;
            }

            // Swaps the two bytes of each register, so reply bytes A B C D become B A D C.
            // BitConverter.ToSingle then reads them in the machine's byte order.
            for (int i = 0; i < 2; i++)
            {
                var offset = i * 2;
                temp = buff[offset];
                buff[offset] = buff[offset + 1];
                buff[offset + 1] = temp;
            }
            return BitConverter.ToSingle(buff, 0);
        }
        public override float[] GetAOSAdc()
        {
            // One request per channel, six in all; a channel with no reply shows as 0.
            var aos = new float[this.COUNT_ADC];
            for (int i = 0; i < this.COUNT_ADC; i++)
            {
                aos[i] = this.GetAOSAdc(i);
            }

            return aos;
        }

        public override float GetAOSSecondary(int numAos, int baseAddr)
        {
            // Same 2n addressing as GetAOSAdc but from baseAddr, decoded with Convert.GetFloat and
            // no byte swap.
            int startAddr = baseAddr + numAos * 4 / 2;
            var buff = this.modbusTransport.SendRequest(
                MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)startAddr, 2);
            if (buff == null)
            {
                return 0;
            }

            return Convert.GetFloat(buff, 0);
        }

        public override float[] GetAOSSecondary()
        {
            // 55 floats of 4 bytes need 110 registers, read from 0x0700 in one request; this stays
            // under the 125-register limit of one Modbus holding-register read.
            int startAddr = 0x0700;
            var aos = new float[55];
            var buff = this.modbusTransport.SendRequest(
                MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)startAddr, 110);
            if (buff == null)
            {
                return null;
            }

            for (int i = 0; i < 55; i++)
            {
                aos[i] = Convert.GetFloat(buff, i * 4);
            }

            return aos;
        }

        public override float[] GetAOSPowerSecondary()
        {
            // 0x0746 is 0x46 = 70 registers past 0x0700, so these three values are elements 35–37
            // of the array GetAOSSecondary() returns. Here each is read with its own request.
            int baseAddr = 0x0746;
            var aos = new float[3];
            for (int i = 0; i < 3; i++)
            {
                aos[i] = this.GetAOSSecondary(i, baseAddr);
            }

            return aos;
        }

        public override float GetAOSPrimary(int numAos, int baseAddr)
        {
            int startAddr = baseAddr + numAos * 4 / 2;
            var buff = this.modbusTransport.SendRequest(
                MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)startAddr, 2);
            if (buff == null)
            {
                return 0;
            }

            return Convert.GetFloat(buff, 0);
        }

        public override float[] GetAOSPrimary()
        {
            // Same 110-register block read as GetAOSSecondary(), from 0x0680.
            int startAddr = 0x0680;
            var aos = new float[55];
            var buff = this.modbusTransport.SendRequest(
                MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)startAddr, 110);
            if (buff == null)
            {
                return null;
            }

            for (int i = 0; i < 55; i++)
            {
                aos[i] = Convert.GetFloat(buff, i * 4);
            }

            return aos;
        }

        public override float[] GetAOSPowerPrimary()
        {
            // 0x06C6 - 0x0680 = 70 registers, so these four values are elements 35–38 of
            // GetAOSPrimary().
            int baseAddr = 0x06C6;
            var aos = new float[4];
            for (int i = 0; i < 4; i++)
            {
                aos[i] = this.GetAOSPrimary(i, baseAddr);
            }

            return aos;
        }

        public override float GetAOSFreqPrimary()
        {
            // 0x068C - 0x0680 = 12 registers, so this is element 6 of GetAOSPrimary().
            int baseAddr = 0x068C;
            return this.GetAOSPrimary(0, baseAddr);
        }

        public override bool[] GetBOS()
        {
            var retBuff = new bool[this.COUNT_BOS];
            // Register 308; 11 bits need one register. Unlike GetDI and GetPO, the reply is used
            // without GetByteModbus: bits 0–7 come from byte 0 and bits 8–10 from bits 0–2 of byte
            // 1, as received.
            int startAddr = 308;
            var buff = this.modbusTransport.SendRequest(
                MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)startAddr, (int)Math.Ceiling((double)this.COUNT_BOS / 16));
            if (buff == null)
            {
                return null;
            }
            for (int i = 0; i < this.COUNT_BOS; i++)
            {
                var offset = i / 8;
                retBuff[i] = (buff[offset] & (1 << i % 8)) > 0;
            }

            return retBuff;
        }

        public override bool[] GetDiods()
        {
            var retBuff = new bool[this.COUNT_DIODS];
            // Register 309; the six bits come from the first reply byte as received.
            int startAddr = 309;
            var buff = this.modbusTransport.SendRequest(
                MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)startAddr, (int)Math.Ceiling((double)this.COUNT_DIODS / 16));
            if (buff == null)
            {
                return null;
            }
            for (int i = 0; i < this.COUNT_DIODS; i++)
            {
                var offset = i / 8;
                retBuff[i] = (buff[offset] & (1 << i % 8)) > 0;
            }
            return retBuff;
        }

        public override bool[] GetBIS()
        {
            var retBuff = new bool[this.COUNT_BIS];
            // Registers 311–312: the 24 bits come from the first three reply bytes, with bits
            // 16–23 in the third.
            int startAddr = 311;
            var buff = this.modbusTransport.SendRequest(
                MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)startAddr, (int)Math.Ceiling((double)this.COUNT_BIS / 16));
            if (buff == null)
            {
                return null;
            }
            for (int i = 0; i < this.COUNT_BIS; i++)
            {
                var offset = i / 8;
                retBuff[i] = (buff[offset] & (1 << i % 8)) > 0;
            }
            return retBuff;
        }

        public override AdcChanelsData[] GetAdcChanelsData()
        {
            var data = new AdcChanelsData[this.COUNT_ADC];
            for (int i = 0; i < this.COUNT_ADC; i++)
            {
                // One request per channel; each element is whatever GetAdcChanelData returns for
                // that channel.
                data[i] = this.GetAdcChanelData(i);
            }
            return data;
        }

        public override AdcChanelsData GetAdcChanelData(int numAos)
        {
            var result = new AdcChanelsData();
            // Reads the channel's whole 96-register block but decodes only the first 20 bytes:
            // constant part at 0, first-harmonic value at 4 and angle at 8, ADC minimum at 12 and
            // maximum at 16.
            int startAddr = StartAddrAosData + (numAos * LengthOneData);
            var buff1 = this.modbusTransport.SendRequest(
                MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)startAddr, LengthOneData);
            result.constVal = Convert.GetFloat(buff1, 0);

            var garm = new Garmonica();
            garm.curVal = Convert.GetFloat(buff1, 4);
            garm.ugol = Convert.GetFloat(buff1, 8);

            // Only element 0 of garmonicas is filled here.
            result.garmonicas[0] = garm;
            result.AdcMinVal = Convert.GetFloat(buff1, 12);
            result.AdcMaxVal = Convert.GetFloat(buff1, 16);
            return result;
        }

        public override float GetKoef(int numAos)
        {
            // First two registers of the channel's calibration block, the float
            // GetAdcChanelSetting stores as OffsetAdc. No reply gives 0.
            ushort startAddr = (ushort)(StartAddrAosSettings + (numAos * LengthOneSetting));
            var buff = this.modbusTransport.SendRequest(
                MB_Functions.MB_READ_HOLDING_REGISTERS, startAddr, 2);
            float val = 0;
            if (buff != null)
            {
                val = Convert.GetFloat(buff, 0);
            }

            return val;
        }

        public override bool SetKoef(int numAos, float val)
        {
            ushort startAddr = (ushort)(StartAddrAosSettings + (numAos * LengthOneSetting));
            var wdata = Convert.GetDWord(val);
            var reply = this.modbusTransport.SendRequest(
                MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, startAddr, wdata.Length, wdata);
            return reply != null;
        }

        public override bool SetKoefT(int numAos, float val)
        {
            numAos = 5;
            // numAos is replaced by 5, so only channel 5 is written: 0x14E0 + 5 * 256 + 52 =
            // 0x1A14.
            ushort startAddr = (ushort)(StartAddrAosSettings + (numAos * LengthOneSetting) + 4 + 48);
            var wdata = Convert.GetDWord(val);
            var reply = this.modbusTransport.SendRequest(
                MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, startAddr, wdata.Length, wdata);
            return reply != null;
        }

        public override bool SetKoefTransformT(int numAos, float val)
        {
            numAos = 5;
            // Also fixed to channel 5, two registers further on at 0x1A16.
            ushort startAddr = (ushort)(StartAddrAosSettings + (numAos * LengthOneSetting) + 4 + 48 + 2);
            var wdata = Convert.GetDWord(val);
            var reply = this.modbusTransport.SendRequest(
                MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, startAddr, wdata.Length, wdata);
            return reply != null;
        }

        public override float GetKoefGarmonic(int numAos)
        {
            // Registers 2–3 of the calibration block, which GetAdcChanelSetting stores as Ku1
            // (byte offset 4).
            int startAddr = StartAddrAosSettings + (numAos * LengthOneSetting) + 2;
            var buff = this.modbusTransport.SendRequest(
                MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)startAddr, 2);
            float val = 0;
            if (buff != null)
            {
                val = Convert.GetFloat(buff, 0);
            }

            return val;
        }

        public override bool SetKoefGarmonic(int numAos, float val, int numGarmonic = 0)
        {
            // numGarmonic 0 addresses the same registers as GetKoefGarmonic, and each step moves
            // two registers (one float).
            ushort startAddr = (ushort)(StartAddrAosSettings + (numAos * LengthOneSetting) + 2 + numGarmonic * 2);
            var wdata = Convert.GetDWord(val);
            var reply = this.modbusTransport.SendRequest(
                MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, startAddr, wdata.Length, wdata);
            return reply != null;
        }

        public override bool SetLeftGranRange(int numAos, int numRange, float val)
        {
            // The LeftGran table starts 4 registers (8 bytes) into the block, one float per range.
            // Range 3 of channel 0 is at 0x14E0 + 4 + 6 = 0x14EA, which is byte offset 20 in
            // GetAdcChanelSetting's layout.
            ushort startAddr = (ushort)(StartAddrAosSettings + (numAos * LengthOneSetting) + 4 + numRange * 2);
            var wdata = Convert.GetDWord(val);
            var reply = this.modbusTransport.SendRequest(
                MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, startAddr, wdata.Length, wdata);
            return reply != null;
        }

        public override bool SetKoefKRange(int numAos, int numRange, float val)
        {
            // The KoefK table starts 40 registers after the LeftGran table. That matches
            // GetAdcChanelSetting's len * 4 byte step only while Ranges has 20 entries (20 floats
            // = 40 registers).
            ushort startAddr = (ushort)(StartAddrAosSettings + (numAos * LengthOneSetting) + 4 + 40 + numRange * 2);
            var wdata = Convert.GetDWord(val);
            var reply = this.modbusTransport.SendRequest(
                MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, startAddr, wdata.Length, wdata);
            return reply != null;
        }

        public override bool SetKoefBRange(int numAos, int numRange, float val)
        {
            // The KoefB table starts 80 registers after LeftGran: the third table of 20 floats.
            ushort startAddr = (ushort)(StartAddrAosSettings + (numAos * LengthOneSetting) + 4 + 80 + numRange * 2);
            var wdata = Convert.GetDWord(val);
            var reply = this.modbusTransport.SendRequest(
                MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, startAddr, wdata.Length, wdata);
            return reply != null;
        }

        public override AdcChanelsSettings[] GetAdcChanelsSettings()
        {
            var data = new AdcChanelsSettings[this.COUNT_ADC];
            for (int i = 0; i < this.COUNT_ADC; i++)
            {
                data[i] = this.GetAdcChanelSetting(i);
            }
            return data;
        }

        public override AdcChanelsSettings GetAdcChanelSetting(int numAos)
        {
            var result = new AdcChanelsSettings();
            // The first 128 registers of the 256-register block are fetched as two 64-register
            // reads, since one Modbus holding-register read carries at most 125 registers. The two
            // replies are then joined into one byte array.
            int startAddr = StartAddrAosSettings + (numAos * LengthOneSetting);
            var buff1 = this.modbusTransport.SendRequest(
                MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)startAddr, 0x40);
            var buff2 = this.modbusTransport.SendRequest(
                MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)(startAddr + 0x40), 0x40);
            // If either half gets no reply, the whole setting is null.
            if (buff1 == null || buff2 == null)
                return null;

            var buffAll = new byte[buff1.Length + buff2.Length];

            for (int i = 0; i < buff1.Length; i++)
                buffAll[i] = buff1[i];
            for (int i = 0; i < buff2.Length; i++)
                buffAll[buff1.Length + i] = buff2[i];

            result.OffsetAdc = Convert.GetFloat(buffAll, 0);
            result.Ku1 = Convert.GetFloat(buffAll, 4);
            var offset = 8;

            // Byte layout: OffsetAdc at 0, Ku1 at 4, then three tables of len floats (LeftGran,
            // KoefK, KoefB), then OffsetAdcT and KuT. With 20 ranges the tables span bytes 8–247
            // and KuT ends at byte 256, exactly the size of the two reads.
            var len = result.Ranges.Length;
            for (int i = 0; i < len; i++)
            {
                result.Ranges[i].LeftGran = Convert.GetFloat(buffAll, offset + (i * 4));
                result.Ranges[i].KoefK = Convert.GetFloat(buffAll, offset + (i * 4) + len * 4);
                result.Ranges[i].KoefB = Convert.GetFloat(buffAll, offset + (i * 4) + len * 4 * 2);
            }

            offset += len * 4 * 3;

            result.OffsetAdcT = Convert.GetFloat(buffAll, offset);
            offset += 4;
            result.KuT = Convert.GetFloat(buffAll, offset);
            return result;
        }

        public override float GetAdcChanelNumGarmonic(int numAos, int numGarmonic)
        {
            float result = 0;
            int startAddr = StartAddrAosData + (numAos * LengthOneData);
            byte[] buff;
            if (numGarmonic == 0)
                buff = this.modbusTransport.SendRequest(
                    MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)startAddr, 2);
            else
            {
                // Harmonic 0 is the constant part at the block start. Harmonic n of 1 or more is
                // at start + 2 + (n - 1) * 4, so harmonic 1 is at +2 (byte 4, as in
                // GetAdcChanelData) and harmonic 2 at +6; each harmonic takes four registers.
                startAddr = startAddr + 2 + (numGarmonic - 1) * 4;
                buff = this.modbusTransport.SendRequest(
                    MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)startAddr, 2);
            }

            if (buff != null)
            {
                result = Convert.GetFloat(buff, 0);
            }

            return result;
        }

        public override byte[] GetSettingsUsb()
        {
            // Function 65 request with the one-byte parameter 0x01; the raw reply is returned
            // without decoding.
            ushort fun65_code = (ushort)mbuf65_SubfunctionCode.MBUF65_SC_READ_RS485_PARAMETERS;
            var param = new byte[1];
            param[0] = 0x01;
            return this.modbusTransport.SendRequest_fun65(
                MB_Functions.MB_USER_FUNCTION_65, fun65_code, 1, param);
        }

        public override byte[] SetSettingsRs485Usb(byte[] settings)
        {
            ushort fun65_code = (ushort)mbuf65_SubfunctionCode.MBUF65_SC_WRITE_RS485_PARAMETERS;
            // The settings bytes are passed through unchanged as the function 65 parameter.
            return this.modbusTransport.SendRequest_fun65(
                MB_Functions.MB_USER_FUNCTION_65, fun65_code, settings.Length, settings);
        }

        public override bool checkIsFirmware()
        {
            // Any reply to a 64-register read at 0x0100 counts as success; its content is not
            // checked.
            var buff = this.modbusTransport.SendRequest(
                MB_Functions.MB_READ_HOLDING_REGISTERS, 0x0100, 0x40);
            if (buff == null)
            {
                return false;
            }

            return true;
        }

        public override bool checkIsFirmwareForTest(int timeWaitResponse_ms)
        {
            // Same probe, with the caller's wait time passed to SendRequest.
            if (this.modbusTransport.SendRequest(
                    MB_Functions.MB_READ_HOLDING_REGISTERS, 0x0100, 0x40, null, timeWaitResponse_ms) == null)
            {
                return false;
            }

            return true;
        }

        public override bool SetTestWd()
        {
            var buff = new ushort[1];
            // Writes 0x8000 to register 0x0127; GetSostTestWd reads the same register back.
            buff[0] = 0x8000;
            var addrModBus = 0x127;
            return this.modbusTransport.SendRequest(
                       MB_Functions.MB_WRITE_SINGLE_REGISTER, (ushort)addrModBus, 0x01, buff) != null;
        }

        public override byte[] GetSostTestWd()
        {
            var addrModBus = (ushort)0x127;
            return this.modbusTransport.SendRequest(
                MB_Functions.MB_READ_HOLDING_REGISTERS, addrModBus, 0x01);
        }

        public override bool SetTestKeyboard(byte timeoutTest = 0)
        {
            var buff = new ushort[1];
            // Bit 0 is set and timeoutTest goes into the high byte, so timeoutTest 5 sends 0x0501.
            // GetSostTestKb reads the status from 0x0124, not from this register.
            buff[0] = 0x0001;
            buff[0] |= ((ushort)(timeoutTest << 8));
            ushort addrModBus = 0x125;
            return this.modbusTransport.SendRequest(
                       MB_Functions.MB_WRITE_SINGLE_REGISTER, addrModBus, 0x01, buff) != null;
        }

        public override byte[] GetSostTestKb()
        {
            ushort addrModBus = 0x124;
            return this.modbusTransport.SendRequest(
                MB_Functions.MB_READ_HOLDING_REGISTERS, addrModBus, 0x01);
        }

        public override byte[] get4toto()
        {
            return this.modbusTransport.SendRequest(
                MB_Functions.MB_READ_HOLDING_REGISTERS, 0x1000, 0x01);
        }

        public override byte[] GetDevInfo(byte[] listParam)
        {
            ushort fun65_code = (ushort)mbuf65_SubfunctionCode.MBUF65_SC_GET_DEVICE_INFO;
            // listParam is sent as the function 65 parameter, and the raw reply is returned.
            return this.modbusTransport.SendRequest_fun65(
                MB_Functions.MB_USER_FUNCTION_65, fun65_code, listParam.Length, listParam);
        }

        public override bool RebootToBootloader()
        {
            ushort fun65_code = (ushort)mbuf65_SubfunctionCode.MBUF65_SC_UPDATE_FIRMWARE;
            // The reply is ignored and true is returned in every case.
            this.modbusTransport.SendRequest_fun65(
                MB_Functions.MB_USER_FUNCTION_65, fun65_code, 0);
            return true;
        }

        public override bool SetSostDiods(int Sost)
        {
            ushort addrModBus = 0x122;
            var buff = new ushort[1];
            // Copies the 2-bit state into three 2-bit fields: Sost 2 gives 2 | 8 | 32 = 0x2A. Sost
            // must be 0–3, or the fields overlap.
            buff[0] = (ushort)(Sost | (Sost << 2) | (Sost << 4));
            return this.modbusTransport.SendRequest(
                       MB_Functions.MB_WRITE_SINGLE_REGISTER, addrModBus, 0x01, buff) != null;
        }

        public override bool SetSostDiod(int Sost, int numSign)
        {
            ushort addrModBus = 0x122;
            var buff = new ushort[1];
            // Sets the 2-bit field of one diode and writes zero to the others in the same
            // register: numSign 1 with Sost 3 sends 0x000C.
            buff[0] = (ushort)(Sost << (numSign * 2));
            return this.modbusTransport.SendRequest(
                       MB_Functions.MB_WRITE_SINGLE_REGISTER, addrModBus, 0x01, buff) != null;
        }

        public override bool SetSostBlinkers(int Sost)
        {
            ushort addrModBus = 0x120;
            var buff = new ushort[1];
            // ORs Sost into bits 0–6, one bit per blinker: Sost 1 sends 0x007F. A Sost above 1
            // spills into neighbouring bits.
            for (int i = 0; i < this.COUNT_BLINKERS; i++)
            {
                buff[0] |= (ushort)(Sost << (i));
            }

            return this.modbusTransport.SendRequest(
                       MB_Functions.MB_WRITE_SINGLE_REGISTER, addrModBus, 0x01, buff) != null;
        }

        public override bool SetSostBlinkers(int numBlinker, int Sost)
        {
            ushort addrModBus = 0x120;
            var buff = new ushort[1];
            // Only the chosen blinker's bit is sent; the other bits of register 0x0120 are written
            // as 0.
            buff[0] |= (ushort)(Sost << (numBlinker));
            return this.modbusTransport.SendRequest(
                       MB_Functions.MB_WRITE_SINGLE_REGISTER, addrModBus, 0x01, buff) != null;
        }


        public override FileInfomations OpenFileInf(byte typeOpen, string pathFile)
        {
            // Wraps the raw open reply in FileInfomations; no reply gives null.
            var result = this.OpenFile(typeOpen, pathFile);
            if (result == null)
                return null;
            return new FileInfomations(result);
        }

        public override bool PuskOscill()
        {
            // Command register 0x0001: each of these methods writes one code (1, 4, 5, 6, 7, 8, 9
            // in order below). PuskOscill, ResetMaxim and RestartDevice report whether a reply
            // came; the others always return true.
            var wdata = new ushort[1];
            wdata[0] = 0x0001;
            ushort StartAddr = 0x01;
            return this.modbusTransport.SendRequest(
                       MB_Functions.MB_WRITE_SINGLE_REGISTER, StartAddr, wdata.Length, wdata) != null;
        }

        public override bool ResetMaxim()
        {
            var wdata = new ushort[1];
            wdata[0] = 0x0004;
            ushort StartAddr = 0x01;
            return this.modbusTransport.SendRequest(
                       MB_Functions.MB_WRITE_SINGLE_REGISTER, StartAddr, wdata.Length, wdata) != null;
        }

        public override bool RestartDevice()
        {
            var wdata = new ushort[1];
            wdata[0] = 0x0005;
            ushort StartAddr = 0x01;
            return this.modbusTransport.SendRequest(
                       MB_Functions.MB_WRITE_SINGLE_REGISTER, StartAddr, wdata.Length, wdata) != null;
        }

        public override bool DeleteAllOscill()
        {
            var wdata = new ushort[1];
            wdata[0] = 0x0006;
            ushort StartAddr = 0x01;
            this.modbusTransport.SendRequest(
                       MB_Functions.MB_WRITE_SINGLE_REGISTER, StartAddr, wdata.Length, wdata);
            return true;
        }

        public override bool SaveTableCalibr()
        {
            var wdata = new ushort[1];
            wdata[0] = 0x0007;
            ushort StartAddr = 0x01;
            // Only the two calibration-table commands pass the extra 1500 argument to SendRequest.
            this.modbusTransport.SendRequest(
                       MB_Functions.MB_WRITE_SINGLE_REGISTER, StartAddr, wdata.Length, wdata, 1500);
            return true;
        }

        public override bool RecoveryFactoryTableCalibr()
        {
            var wdata = new ushort[1];
            wdata[0] = 0x0008;
            ushort StartAddr = 0x01;
            this.modbusTransport.SendRequest(
                       MB_Functions.MB_WRITE_SINGLE_REGISTER, StartAddr, wdata.Length, wdata, 1500);
            return true;
        }

        public override bool RecoveryDefaultUst()
        {
            var wdata = new ushort[1];
            wdata[0] = 0x0009;
            ushort StartAddr = 0x01;
            this.modbusTransport.SendRequest(
                       MB_Functions.MB_WRITE_SINGLE_REGISTER, StartAddr, wdata.Length, wdata);
            return true;
        }

        public override ushort? ReadCountOscill()
        {
            ushort fun65_code = (ushort)mbuf65_SubfunctionCode.MBUF65_SC_GET_PICTURE_RECORDS_COUNT; // Кол-во осциллограмм

            var buff = this.modbusTransport.SendRequest_fun65(MB_Functions.MB_USER_FUNCTION_65,
                fun65_code, 0);

            if (buff == null)
            {
                return null;
            }

            // The count is the first word of the function 65 reply; no reply gives null.
            return Convert.GetWord(buff, 0);
        }

        public override List<OscillInfomations> GetOscillsList(ushort count, ushort idxBaseOscil)
        {
            var ret = new List<OscillInfomations>();
            ushort fun65_code = (ushort)mbuf65_SubfunctionCode.MBUF65_SC_GET_PICTURE_RECORDS; // Список осциллограмм + Доступна ли для скачивания (0 - доступна)

            ushort cur = 0;

            // Requests records from idxBaseOscil + cur onward until count records are collected.
            // cur advances once per record actually parsed, so a reply with fewer records than
            // remain leads to another request for the rest.
            while (count > cur)
            {
                ushort numOsc = (ushort)(idxBaseOscil + cur);
                ushort limitCount = (ushort)((count - cur) / 10 < 0 ? (count % 10) : 10); // Кол-во записей с учетом лимита.

                // The parameter is four bytes: the first record number and the record limit, two
                // bytes each.
                var paramNumOsc = Convert.GetByte(numOsc);
                var paramLimitCount = Convert.GetByte(limitCount);
                var param = new byte[4];
                param[0] = paramNumOsc[0];
                param[1] = paramNumOsc[1];
                param[2] = paramLimitCount[0];
                param[3] = paramLimitCount[1];

                var buff = this.modbusTransport.SendRequest_fun65(MB_Functions.MB_USER_FUNCTION_65, fun65_code, param.Length, param);

                if (buff == null || buff.Length == 0) // Нельзя, чтоб его не было
                {
                    return null;
                }

                // Reply length divided by CountByteOscillograms gives the number of records; bytes
                // of a trailing partial record are ignored.
                for (int i = 0; i < buff.Length / OscillInfomations.CountByteOscillograms; i++)
                {
                    cur++;
                    ret.Add(new OscillInfomations(buff, i * (int)OscillInfomations.CountByteOscillograms));
                }
            }

            return ret;
        }

        public override byte[] OpenFile(byte typeOpen, string pathFile)
        {
            ushort Code_fun65 = (ushort)mbuf65_SubfunctionCode.MBUF65_SC_OPEN_FILE;
            // Parameter layout: the typeOpen byte, the path in ASCII, then a terminating zero, so
            // "/PRJ/project.bin" gives 1 + 16 + 1 = 18 bytes. Under Encoding.ASCII, non-ASCII
            // characters become '?'.
            var param = System.Text.Encoding.ASCII.GetBytes(pathFile);
            var configs = new byte[1 + param.Length + 1];
            configs[0] = typeOpen;
            Array.Copy(param, 0, configs, 1, param.Length);
            configs[configs.Length - 1] = 0;
            return this.modbusTransport.SendRequest_fun65(MB_Functions.MB_USER_FUNCTION_65, Code_fun65, configs.Length, configs);
        }

        public override byte[] CloseFile(byte id)
        {
            ushort Code_fun65 = (ushort)mbuf65_SubfunctionCode.MBUF65_SC_CLOSE_FILE;
            var param = new byte[1];
            // The only parameter is the id that OpenFile returned.
            param[0] = id;
            return this.modbusTransport.SendRequest_fun65(MB_Functions.MB_USER_FUNCTION_65, Code_fun65, param.Length, param);
        }

        public override byte[] GetBlockFile(byte id, int offset, byte lenghtData)
        {
            ushort Code_fun65 = (ushort)mbuf65_SubfunctionCode.MBUF65_SC_READ_FILE;
            // Six bytes: the file id, the byte offset as four bytes, then the length to read.
            var param = new byte[6];
            param[0] = id;
            var buffOffset = Convert.GetByte(offset);
            Array.Copy(buffOffset, 0, param, 1, buffOffset.Length);
            param[5] = lenghtData;
            return this.modbusTransport.SendRequest_fun65(MB_Functions.MB_USER_FUNCTION_65, Code_fun65, param.Length, param);
        }

        public override byte[] GetFile(FileInfomations inf)
        {
            // A sizeFile of 0 returns an empty array without sending any request.
            int sizeFile = (int)inf.sizeFile;

            var data = new byte[sizeFile];

            int curRead = 0;
            while (curRead < sizeFile)
            {
                // Chunks are at most 241 bytes, so a 500-byte file is read as 241, 241 and 18.
                byte size = (((sizeFile - curRead) / (241) > 0) ?
                    (byte)241 : (byte)((sizeFile - curRead) % (241)));
                var buff = this.GetBlockFile(inf.id, curRead, size);
                if (buff == null || buff.Length == 0)
                {
                    return null;
                }

                // File data starts at byte 5 of each reply; the first five bytes are skipped. Any
                // chunk with no reply makes the whole result null.
                Array.Copy(buff, 5, data, curRead, size);
                curRead += size;
            }

            return data;
        }

        public override byte[] SetBlockFile(byte id, int offset, byte[] data, int lenghtData)
        {
            ushort Code_fun65 = (ushort)mbuf65_SubfunctionCode.MBUF65_SC_WRITE_FILE;

            // Parameter layout: the file id, four offset bytes, then lenghtData bytes taken from
            // the start of data.
            var param = new byte[5 + lenghtData];
            param[0] = id;
            Array.Copy(Convert.GetByte(offset), 0, param, 1, 4);
            Array.Copy(data, 0, param, 5, lenghtData);
            return this.modbusTransport.SendRequest_fun65(MB_Functions.MB_USER_FUNCTION_65, Code_fun65, param.Length, param);
        }

        public override bool SetFileConfiguration(System.IO.FileStream fileFk)
        {
            // The configuration is always written to this fixed path. The returned byte 0 is used
            // as the file id for every block and for the close; no reply fails the upload.
            byte[] fileInfBytes = this.OpenFile(0, "/PRJ/project.bin");
            if (fileInfBytes == null)
                return false;

            // Blocks of 235 (0xEB) bytes: a 500-byte file goes out at offsets 0, 235 and 470, the
            // last with 30 bytes. Only countRead bytes are sent, so leftovers from the previous
            // block in the buffer never go out.
            var block = new byte[235];
            int curAddr = 0;
            while (curAddr < fileFk.Length)
            {
                var countRead = fileFk.Read(block, 0, 0x00eb);
                // Each block gets up to three attempts. After the third failure the method returns
                // false without closing or applying the file.
                for (int i = 1; i <= 3; i++)
                {
                    var buff = this.SetBlockFile(fileInfBytes[0], curAddr, block, countRead);
                    if (buff != null)
                        break;
                    if (i == 3)
                        return false;
                }
                curAddr += countRead;
            }
            // Close and apply run only after every block was accepted, and their replies are not
            // checked.
            this.CloseFile(fileInfBytes[0]);

            this.ApplyFileConfig();
            return true;
        }

        public override bool SetFileConfiguration(byte[] fileFk)
        {
            // Same upload as the FileStream overload, reading the array through a MemoryStream.
            var stream = new System.IO.MemoryStream(fileFk);

            byte[] fileInfBytes = this.OpenFile(0, "/PRJ/project.bin");
            if (fileInfBytes == null)
                return false;

            var block = new byte[235];
            int curAddr = 0;
            while (curAddr < fileFk.Length)
            {
                var countRead = stream.Read(block, 0, 0x00eb);
                for (int i = 1; i <= 3; i++)
                {
                    var buff = this.SetBlockFile(fileInfBytes[0], curAddr, block, countRead);
                    if (buff != null)
                        break;
                    if (i == 3)
                        return false;
                }
                curAddr += countRead;
            }
            this.CloseFile(fileInfBytes[0]);

            ApplyFileConfig();
            return true;
        }

        public override byte[] ApplyFileConfig(byte typeApply = 0)
        {
            ushort Code_fun65 = (ushort)mbuf65_SubfunctionCode.MBUF65_SC_APPLY_PROJECT;

            var param = new byte[1];
            param[0] = typeApply;
            // typeApply is sent as the single parameter byte; both SetFileConfiguration overloads
            // use the default 0.
            return this.modbusTransport.SendRequest_fun65(MB_Functions.MB_USER_FUNCTION_65, Code_fun65, param.Length, param);
        }

        public override bool SetModeTestCan()
        {
            // Writes 1 into 0x2014. SetSpeedTestCan writes the speed number into 0x2020, and both
            // report whether a reply came.
            ushort StartAddr = 0x2014;
            var wdata = new ushort[1];
            wdata[0] = 0x0001;
            return this.modbusTransport.SendRequest(
                       MB_Functions.MB_WRITE_SINGLE_REGISTER, StartAddr, 0x01, wdata) != null;
        }

        public override bool SetSpeedTestCan(ushort numSpeed)
        {
            ushort StartAddr = 0x2020;
            var wdata = new ushort[1];
            wdata[0] = numSpeed;
            return this.modbusTransport.SendRequest(
                       MB_Functions.MB_WRITE_SINGLE_REGISTER, StartAddr, 0x01, wdata) != null;
        }

        public override bool ResetModeTestCan()
        {
            var wdata = new ushort[1];
            // Writes the value 0x2015 into command register 0x0001, which the command methods
            // above use, rather than into 0x2014. The reply is ignored.
            wdata[0] = 0x2015;
            ushort StartAddr = 0x01;
            this.modbusTransport.SendRequest(
                       MB_Functions.MB_WRITE_SINGLE_REGISTER, StartAddr, 0x01, wdata);
            return true;
        }

        public override string GetBluetothName()
        {
            string bluetothName = "";
            // Six registers at 0x03D0 give 12 bytes, decoded with Encoding.Default as received, so
            // trailing zero bytes become '\0' characters. No reply gives an empty string.
            ushort addrBtName = 0x3D0;
            var buff = this.modbusTransport.SendRequest(
                MB_Functions.MB_READ_HOLDING_REGISTERS, addrBtName, 0x6);
            if (buff != null)
            {
                bluetothName = System.Text.Encoding.Default.GetString(buff, 0, buff.Length);
            }

            return bluetothName;
        }

        public override string GetOrganizationName()
        {
            string organizationName = "";
            // Same 12-byte read and decoding, from 0x0372. GetObjectName, GetCaseName and
            // GetComment do the same from 0x0382, 0x0392 and 0x03A2.
            ushort addrOrgName = 0x372;
            var buff = this.modbusTransport.SendRequest(
                MB_Functions.MB_READ_HOLDING_REGISTERS, addrOrgName, 0x6);
            if (buff != null)
            {
                organizationName = System.Text.Encoding.Default.GetString(buff, 0, buff.Length);
            }

            return organizationName;
        }

        public override string GetObjectName()
        {
            string objectName = "";
            ushort addrName = 0x382;
            var buff = this.modbusTransport.SendRequest(
                MB_Functions.MB_READ_HOLDING_REGISTERS, addrName, 0x6);
            if (buff != null)
            {
                objectName = System.Text.Encoding.Default.GetString(buff, 0, buff.Length);
            }

            return objectName;
        }

        public override string GetCaseName()
        {
            string caseName = "";
            ushort addrName = 0x392;
            var buff = this.modbusTransport.SendRequest(
                MB_Functions.MB_READ_HOLDING_REGISTERS, addrName, 0x6);
            if (buff != null)
            {
                caseName = System.Text.Encoding.Default.GetString(buff, 0, buff.Length);
            }

            return caseName;
        }

        public override string GetComment()
        {
            string nameComment = "";
            ushort addrName = 0x3A2;
            var buff = this.modbusTransport.SendRequest(
                MB_Functions.MB_READ_HOLDING_REGISTERS, addrName, 0x6);
            if (buff != null)
            {
                nameComment = System.Text.Encoding.Default.GetString(buff, 0, buff.Length);
            }

            return nameComment;
        }

        public override DevData GetDeviceData()
        {
            // Получить информацию об устройстве     
            var buff = this.modbusTransport.SendRequest(
                MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)MMBaseDevice.ADDR_ID_DEVICE, 0x40, null, 1000, 2);

            // Получить информацию об устройстве     
            var buff1 = this.modbusTransport.SendRequest(
                MB_Functions.MB_READ_HOLDING_REGISTERS, 0x368, 0x0040, null, 1000, 10);

            // The identity fields and settings are filled by GetDeviceDataFromBuff, which gets the
            // active transport and the current Modbus address.
            return this.GetDeviceDataFromBuff(buff, buff1, null, this.modbusTransport.SerialPortActive, this.modbusTransport.AddrMb);
        }

        public override DevData GetDeviceDataFromBuff(byte[] buff, byte[] buff1, byte[] buffSign, ITransport transport, uint addrMb)
        {
            // Returns null unless buff holds at least 40 bytes and a transport is given.
            IrisDevData dev = null;
            if ((buff != null) && (transport != null))
            {
                if (buff.Length >= 40)
                {
                    dev = new IrisDevData()
                    {
                        Id = this.IdDevice,
                        Name = this.NAME_DEVICE,
                        AddrMb = addrMb
                    };
                    // Port name, baud rate, parity and stop bits are copied only for serial
                    // transports.
                    if (transport.Type == TransportType.SERIAL)
                    {
                        dev.PortName = (transport as SerialTransport).serialPort.PortName;
                        dev.Baudrate = (transport as SerialTransport).serialPort.BaudRate;
                        dev.Parity = (int)(transport as SerialTransport).serialPort.Parity;
                        dev.StopBit = (int)(transport as SerialTransport).serialPort.StopBits;
                    }

                    // Bytes 2–5 of the identity block are the same two registers GetSerialNum
                    // reads at ADDR_ID_DEVICE + 1.
                    dev.SerialNum = Convert.GetDWord(buff, 2);

                    // Reads the fast settings through the given transport and address. If that
                    // fails, the device is still returned without I1n, I2n and ModeView.
                    var ust = this.GetFastSettings(ref transport, addrMb);
                    if (ust != null)
                    {
                        dev.I1n = ust[(int)IvaIdUst.IVA_ID_SET_I1n];
                        dev.I2n = ust[(int)IvaIdUst.IVA_ID_SET_I2n];
                        dev.ModeView = ust[(int)IvaIdUst.IVA_ID_SET_md];
                    }
                }
            }
            return dev;
        }
        #endregion



        #endregion

        /// <summary>
        /// Settings register map for this device. A static 148-entry table maps each setting index
        /// to a Settings entry, whose AddrMb GetAddrSetting returns. Ordered id lists, one per
        /// contiguous register block, tell MMIris which slot each register of a block belongs to.
        /// </summary>
        public class Ust : IIvaUst
        {
            #region Private Static Fields

            /// <summary>
            /// Single shared instance, created in the static constructor; Instance creates one only
            /// if the field is still null.
            /// </summary>
            protected static Ust _model;

            #endregion

            #region Public Static Fields

            /// <summary>
            /// List position i stands for register 0x0300 + i. Order matters because GetSettings
            /// and SetSettings move whole blocks and match words to ids by position.
            /// </summary>
            public static IvaIdUst[] s_pSETTINGS_0x0300_0x030E = new IvaIdUst[]{
        IvaIdUst.IVA_ID_SET_SYS_RS485,
        IvaIdUst.IVA_ID_SET_SYS_COLOR,
        IvaIdUst.IVA_ID_SET_SYS_OSC,
        IvaIdUst.IVA_ID_SET_SYS_time_bt,
        IvaIdUst.IVA_ID_SET_SYS_time_2,
        IvaIdUst.IVA_ID_SET_SYS_time_lpress,
        IvaIdUst.IVA_ID_SET_SYS_time_dbl,
        IvaIdUst.IVA_ID_SET_SYS_time_dbl2,
        IvaIdUst.IVA_ID_SET_SYS_time_dvr,
        IvaIdUst.IVA_ID_SET_SYS_time_r1,
        IvaIdUst.IVA_ID_SET_SYS_time_r2,
        IvaIdUst.IVA_ID_SET_SYS_DGs,
        IvaIdUst.IVA_ID_SET_SYS_DGt,
        IvaIdUst.IVA_ID_SET_tn,
        IvaIdUst.IVA_ID_SET_tt
            };

            /// <summary>
            /// 24 ids for registers 0x0311–0x0328. GetSettings and SetSettings skip entries whose
            /// id is 148 or more.
            /// </summary>
            public static IvaIdUst[] s_pSETTINGS_0x0311_0x0328 = new IvaIdUst[]{
        IvaIdUst.IVA_ID_SET_U2n,
        IvaIdUst.IVA_ID_SET_U2nd,
        IvaIdUst.IVA_ID_SET_I1n,
        IvaIdUst.IVA_ID_SET_I2n,
        IvaIdUst.IVA_ID_SET_pwd,
        IvaIdUst.IVA_ID_SET_md,
        IvaIdUst.IVA_ID_SET_dP,

        IvaIdUst.IVA_ID_SET_f,
        IvaIdUst.IVA_ID_SET_m,
        IvaIdUst.IVA_ID_SET_k,
        IvaIdUst.IVA_ID_SET_auto,
        IvaIdUst.IVA_ID_SET_dummy,
        IvaIdUst.IVA_ID_SET_OSCt_a  /* аварийного события */,
        IvaIdUst.IVA_ID_SET_OSCt          , /* доаварийная */
        IvaIdUst.IVA_ID_SET_DSP              ,
        IvaIdUst.IVA_ID_SET_zero             ,
        IvaIdUst.IVA_ID_SET_update           ,
        IvaIdUst.IVA_ID_SET_hyst             ,

        IvaIdUst.IVA_ID_SET_bright           ,
        IvaIdUst.IVA_ID_SET_tau              ,

        IvaIdUst.IVA_ID_SET_OSCd         ,
        IvaIdUst.IVA_ID_SET_OSCch        ,
        IvaIdUst.IVA_ID_SET_Iinv         ,
        IvaIdUst.IVA_ID_SET_tn_type         
            };

            /// <summary>
            /// Nine ids for 0x0330–0x0338, with the same 148 guard applied when reading and
            /// writing.
            /// </summary>
            public static IvaIdUst[] s_pSETTINGS_0x0330_0x0338 = new IvaIdUst[]{
        IvaIdUst.IVA_ID_SET_d_m,
        IvaIdUst.IVA_ID_SET_d_c,
        IvaIdUst.IVA_ID_SET_d_ic1,
        IvaIdUst.IVA_ID_SET_d_ic2,
        IvaIdUst.IVA_ID_SET_d_ic3,
        IvaIdUst.IVA_ID_SET_dummy,
        IvaIdUst.IVA_ID_SET_dummy,
        IvaIdUst.IVA_ID_SET_i_stp1,
        IvaIdUst.IVA_ID_SET_i_stp2
            };

            public static IvaIdUst[] s_pSETTINGS_0x033C_0x0344 = new IvaIdUst[]{
        IvaIdUst.IVA_ID_SET_u_stp1,
        IvaIdUst.IVA_ID_SET_u_stp2,
        IvaIdUst.IVA_ID_SET_u_stp3,
        IvaIdUst.IVA_ID_SET_u_stp4,
        IvaIdUst.IVA_ID_SET_d_uc1,
        IvaIdUst.IVA_ID_SET_d_uc2,
        IvaIdUst.IVA_ID_SET_d_uc3,
        IvaIdUst.IVA_ID_SET_d_uc4,
        IvaIdUst.IVA_ID_SET_d_uc5
            };

            public static IvaIdUst[] s_pSETTINGS_0x0345_0x034D = new IvaIdUst[]{
        IvaIdUst.IVA_ID_SET_prot_60870_5_101,
        IvaIdUst.IVA_ID_SET_chAd,
        IvaIdUst.IVA_ID_SET_asduAd,
        IvaIdUst.IVA_ID_SET_chL,
        IvaIdUst.IVA_ID_SET_asduL,
        IvaIdUst.IVA_ID_SET_cotL,
        IvaIdUst.IVA_ID_SET_ioaL,
        IvaIdUst.IVA_ID_SET_acceptTimeout,
        IvaIdUst.IVA_ID_SET_repeatTimeout
             };

            public static IvaIdUst[] s_pSETTINGS_0x0360_0x0366 = new IvaIdUst[]{
             };

            /// <summary>
            /// 16 ids for 0x0370–0x037F. With access settings on, SetSettings writes only the first
            /// 14.
            /// </summary>
            public static IvaIdUst[] s_pSETTINGS_0x0370_0x037F = new IvaIdUst[]{
        IvaIdUst.IVA_ID_SET_Imax,
        IvaIdUst.IVA_ID_SET_3I0max,
        IvaIdUst.IVA_ID_SET_Imin,
        IvaIdUst.IVA_ID_SET_Iu,
        IvaIdUst.IVA_ID_SET_Iuh,

        IvaIdUst.IVA_ID_SET_Umax,
        IvaIdUst.IVA_ID_SET_Umin,
        IvaIdUst.IVA_ID_SET_Uu,
        IvaIdUst.IVA_ID_SET_Uuh,

        IvaIdUst.IVA_ID_SET_Ulmax,
        IvaIdUst.IVA_ID_SET_3U0max,
        IvaIdUst.IVA_ID_SET_Ulmin,
        IvaIdUst.IVA_ID_SET_Ulu,
        IvaIdUst.IVA_ID_SET_Uluh,

        IvaIdUst.IVA_ID_SET_SYS_Iconstmax,
        IvaIdUst.IVA_ID_SET_SYS_Uconstmax
            };

            /// <summary>
            /// 14 ids for 0x0390–0x039D, stored without the 148 guard.
            /// </summary>
            public static IvaIdUst[] s_pSETTINGS_0x0390_0x039D = new IvaIdUst[]{
        IvaIdUst.IVA_ID_SET_osc_Imax,
        IvaIdUst.IVA_ID_SET_osc_3I0max,
        IvaIdUst.IVA_ID_SET_osc_Imin,
        IvaIdUst.IVA_ID_SET_osc_Iu,
        IvaIdUst.IVA_ID_SET_osc_Iuh,

        IvaIdUst.IVA_ID_SET_osc_Umax,
        IvaIdUst.IVA_ID_SET_osc_Umin,
        IvaIdUst.IVA_ID_SET_osc_Uu,
        IvaIdUst.IVA_ID_SET_osc_Uuh,

        IvaIdUst.IVA_ID_SET_osc_Ulmax,
        IvaIdUst.IVA_ID_SET_osc_3U0max,
        IvaIdUst.IVA_ID_SET_osc_Ulmin,
        IvaIdUst.IVA_ID_SET_osc_Ulu,

        IvaIdUst.IVA_ID_SET_osc_Uluh,
            };

            public static IvaIdUst[] s_pSETTINGS_0x03A0_0x03A3 = new IvaIdUst[]{
        IvaIdUst.IVA_ID_SET_address,	//0x03A0	{} 	Сетевой адрес
        IvaIdUst.IVA_ID_SET_speed,	//0x03A1	{} 	Скорость обмена в сети
        IvaIdUst.IVA_ID_SET_parity,	//0x03A2	{} 	Проверка четности
        IvaIdUst.IVA_ID_SET_stopbits,	//0x03A3	{} 	Стоп-биты
            };

            /// <summary>
            /// 11 ids for 0x03B0–0x03BA. SetSettings writes them only when isAccessSettings is
            /// false.
            /// </summary>
            public static IvaIdUst[] s_pSETTINGS_0x03B0_0x03BA = new IvaIdUst[]{
        IvaIdUst.IVA_ID_SET_SYS_size,
        IvaIdUst.IVA_ID_SET_SYS_power,
        IvaIdUst.IVA_ID_SET_SYS_dinCount,
        IvaIdUst.IVA_ID_SET_SYS_doutCount,
        IvaIdUst.IVA_ID_SET_SYS_analogCount,
        IvaIdUst.IVA_ID_SET_SYS_special,
        IvaIdUst.IVA_ID_SET_SYS_Tcomp,
        IvaIdUst.IVA_ID_SET_SYS_sec_sign,
        IvaIdUst.IVA_ID_SET_SYS_ADCcomp,
        IvaIdUst.IVA_ID_SET_SYS_Icount,
        IvaIdUst.IVA_ID_SET_SYS_Ucount
            };

            /// <summary>
            /// Each entry is a 32-bit value over two registers, which is why GetSettings reads
            /// count * 2 registers and SetSettings writes two words per entry.
            /// </summary>
            public static IvaIdUst[] s_pSETTINGS_0x03D0_0x03D4 = {
                IvaIdUst.IVA_ID_SET_btname0,        //0x03D0  {0..268435455} 1=1 Имя ВОС
                IvaIdUst.IVA_ID_SET_btname1,        //0x03D2  {0..268435455} 1=1 Имя ВОС
                IvaIdUst.IVA_ID_SET_btname2,        //0x03D4  {0..268435455} 1=1 Имя ВОС
             };
            #endregion

            #region Private Static Methods

            /// <summary>
            /// 148 (0x94) slots, the same size as the data arrays of GetSettings. Indices with no
            /// entry stay null.
            /// </summary>
            private static Settings[] AddrToUst = new IManMMDevices.Settings[0x94];

            #endregion

            #region Properties

            public static Ust Instance
            {
                get
                {
                    // Normally already set by the static constructor.
                    if (_model == null)
                    {
                        _model = new Ust();
                    }
                    return _model;
                }
            }

            #endregion

            #region Public Methods and Operators

            public IManMMDevices.Settings GetSetting(IvaIdUst ivaId)
            {
                // Returns null for an index with no entry and throws IndexOutOfRangeException for
                // 148 or more.
                return AddrToUst[(int)ivaId];
            }

            /// <summary>
            /// KakIdUst values index the same table after a cast to int.
            /// </summary>
            public Settings GetSetting(KakIdUst ivaId)
            {
                return AddrToUst[(int)ivaId];
            }

            public Settings GetSetting(int ivaId)
            {
                return AddrToUst[ivaId];
            }

            public Settings[] GetSettings()
            {

                // Returns the table array itself, so any change a caller makes is seen by every
                // user of Ust.
                return AddrToUst;
            }

            public UInt16 GetAddrSetting(IvaIdUst ivaId)
            {
                // Unmapped ids give 0, which callers such as GetUst and SetUst then use as a
                // register address.
                if (AddrToUst[(int)ivaId] != null)
                {
                    return AddrToUst[(int)ivaId].AddrMb;
                }

                return 0;
            }

            public UInt16 GetAddrSetting(KakIdUst ivaId)
            {
                if (AddrToUst[(int)ivaId] != null)
                {
                    return AddrToUst[(int)ivaId].AddrMb;
                }

                return 0;
            }
            #endregion

            #region Constructors and Destructors

            /// <summary>
            /// Fills the table as index → Settings, with the register in the 0x0300–0x03D4 area as
            /// the first argument. Indices do not follow address order (0x0325 is index 33, 0x0328
            /// index 15). Indices 16, 17, 63, 67, 68, 100 and 126–147 get no entry and stay null.
            /// </summary>
            static Ust()
            {
                _model = new Ust();
                Ust.AddrToUst[0] = new Settings(0x0300, 0, 1, 1, 1);
                Ust.AddrToUst[1] = new Settings(0x0301, 0, 1, 1, 1);
                Ust.AddrToUst[2] = new Settings(0x0302, 0, 1, 1, 1);
                Ust.AddrToUst[3] = new Settings(0x0303, 1, 3600, 1, 1);
                Ust.AddrToUst[4] = new Settings(0x0304, 1, 180, 1, 1);
                Ust.AddrToUst[5] = new Settings(0x0305, 1, 180, 1, 1);
                Ust.AddrToUst[6] = new Settings(0x0306, 1, 180, 1, 1);
                Ust.AddrToUst[7] = new Settings(0x0307, 1, 180, 1, 1);
                Ust.AddrToUst[8] = new Settings(0x0308, 1, 180, 1, 1);
                Ust.AddrToUst[9] = new Settings(0x0309, 60, 200, 1, 1);
                Ust.AddrToUst[10] = new Settings(0x030A, 60, 1200, 1, 1);
                Ust.AddrToUst[11] = new Settings(0x030B, 50, 50, 1, 1);
                Ust.AddrToUst[12] = new Settings(0x030C, 10, 10, 1, 1);
                Ust.AddrToUst[13] = new Settings(0x030D, 0, 1, 1, 1);
                Ust.AddrToUst[14] = new Settings(0x030E, 0, 1, 1, 1);
                Ust.AddrToUst[18] = new Settings(0x0312, 0, 2, 1, 1);
                Ust.AddrToUst[19] = new Settings(0x0313, 1, 40000, 1, 1);
                Ust.AddrToUst[20] = new Settings(0x0314, 0, 1, 1, 1);
                Ust.AddrToUst[21] = new Settings(0x0315, 0, 9999, 1, 1);
                Ust.AddrToUst[22] = new Settings(0x0316, 0, 5, 1, 1);
                Ust.AddrToUst[23] = new Settings(0x0317, 0, 3, 1, 1);
                Ust.AddrToUst[24] = new Settings(0x0318, 0, 1, 1, 1);
                Ust.AddrToUst[25] = new Settings(0x0319, 0, 1, 1, 1);
                Ust.AddrToUst[26] = new Settings(0x031A, 0, 1, 1, 1);
                Ust.AddrToUst[27] = new Settings(0x031B, 0, 1, 1, 1);
                Ust.AddrToUst[34] = new Settings(0x031D, 1, 5, 1, 10);
                Ust.AddrToUst[35] = new Settings(0x031E, 5, 20, 1, 10);
                Ust.AddrToUst[37] = new Settings(0x031F, 0, 1, 1, 1);
                Ust.AddrToUst[38] = new Settings(0x0320, 0, 20, 1, 10);
                Ust.AddrToUst[39] = new Settings(0x0321, 1, 300, 1, 10);
                Ust.AddrToUst[40] = new Settings(0x0322, 0, 50, 1, 10);
                Ust.AddrToUst[41] = new Settings(0x0323, 25, 100, 25, 1);
                Ust.AddrToUst[42] = new Settings(0x0324, 0, 300, 1, 10);
                Ust.AddrToUst[33] = new Settings(0x0325, 0, 1, 1, 1);
                Ust.AddrToUst[36] = new Settings(0x0326, 0, 128, 1, 1);
                Ust.AddrToUst[114] = new Settings(0x0327, 0, 65535, 1, 1);
                Ust.AddrToUst[15] = new Settings(0x0328, 0, 1, 1, 1);
                Ust.AddrToUst[43] = new Settings(0x0330, 0, 1, 1, 1);
                Ust.AddrToUst[44] = new Settings(0x0331, 0, 2, 1, 1);
                Ust.AddrToUst[45] = new Settings(0x0332, 0, 2, 1, 1);
                Ust.AddrToUst[46] = new Settings(0x0333, 0, 2, 1, 1);
                Ust.AddrToUst[47] = new Settings(0x0334, 0, 2, 1, 1);
                Ust.AddrToUst[53] = new Settings(0x0337, 100, 5000, 1, 1000);
                Ust.AddrToUst[54] = new Settings(0x0338, 1000, 10000, 1, 1000);
                Ust.AddrToUst[55] = new Settings(0x033C, 10, 4800, 1, 10);
                Ust.AddrToUst[56] = new Settings(0x033D, 10, 4800, 1, 10);
                Ust.AddrToUst[57] = new Settings(0x033E, 10, 4800, 1, 10);
                Ust.AddrToUst[58] = new Settings(0x033F, 10, 4800, 1, 10);
                Ust.AddrToUst[48] = new Settings(0x0340, 0, 2, 1, 1);
                Ust.AddrToUst[49] = new Settings(0x0341, 0, 2, 1, 1);
                Ust.AddrToUst[50] = new Settings(0x0342, 0, 2, 1, 1);
                Ust.AddrToUst[51] = new Settings(0x0343, 0, 2, 1, 1);
                Ust.AddrToUst[52] = new Settings(0x0344, 0, 2, 1, 1);
                Ust.AddrToUst[101] = new Settings(0x0345, 0, 1, 1, 1);
                Ust.AddrToUst[106] = new Settings(0x0346, 1, 65534, 1, 1);
                Ust.AddrToUst[107] = new Settings(0x0347, 1, 65534, 1, 1);
                Ust.AddrToUst[108] = new Settings(0x0348, 1, 2, 1, 1);
                Ust.AddrToUst[109] = new Settings(0x0349, 1, 2, 1, 1);
                Ust.AddrToUst[110] = new Settings(0x034A, 1, 2, 1, 1);
                Ust.AddrToUst[111] = new Settings(0x034B, 2, 3, 1, 1);
                Ust.AddrToUst[112] = new Settings(0x034C, 50, 2000, 1, 1);
                Ust.AddrToUst[113] = new Settings(0x034D, 50, 2000, 1, 1);
                Ust.AddrToUst[59] = new Settings(0x0360, 0, 1, 1, 1);
                Ust.AddrToUst[60] = new Settings(0x0361, 0, 1, 1, 1);
                Ust.AddrToUst[61] = new Settings(0x0362, 0, 1, 1, 1);
                Ust.AddrToUst[62] = new Settings(0x0363, 0, 1, 1, 1);
                Ust.AddrToUst[64] = new Settings(0x0365, 0, 9999, 1, 100);
                Ust.AddrToUst[69] = new Settings(0x0366, 0, 3, 1, 1);
                Ust.AddrToUst[70] = new Settings(0x0370, 10, 9900, 1, 100);
                Ust.AddrToUst[71] = new Settings(0x0371, 1, 9900, 1, 100);
                Ust.AddrToUst[72] = new Settings(0x0372, 10, 9900, 1, 100);
                Ust.AddrToUst[73] = new Settings(0x0373, 10, 9900, 1, 100);
                Ust.AddrToUst[74] = new Settings(0x0374, 0, 1000, 1, 10);
                Ust.AddrToUst[75] = new Settings(0x0375, 100, 999900, 1, 100);
                Ust.AddrToUst[76] = new Settings(0x0376, 100, 999900, 1, 100);
                Ust.AddrToUst[77] = new Settings(0x0377, 100, 999900, 1, 100);
                Ust.AddrToUst[78] = new Settings(0x0378, 0, 1000, 1, 10);
                Ust.AddrToUst[79] = new Settings(0x0379, 100, 999900, 1, 100);
                Ust.AddrToUst[80] = new Settings(0x037A, 100, 999900, 1, 100);
                Ust.AddrToUst[81] = new Settings(0x037B, 100, 999900, 1, 100);
                Ust.AddrToUst[82] = new Settings(0x037C, 100, 999900, 1, 100);
                Ust.AddrToUst[83] = new Settings(0x037D, 0, 1000, 1, 10);
                Ust.AddrToUst[98] = new Settings(0x037E, 10, 9900, 1, 100);
                Ust.AddrToUst[99] = new Settings(0x037F, 100, 999900, 1, 100);
                // These four entries span two registers each (0x0380, 0x0382, 0x0384, 0x0386) and
                // have UInt32.MaxValue as third argument. Indices 31 and 65 are the two that
                // GetSettings and SetSettings move as 32-bit words.
                Ust.AddrToUst[31] = new Settings(0x0380, 0, UInt32.MaxValue, 1, 1);
                Ust.AddrToUst[32] = new Settings(0x0382, 0, UInt32.MaxValue, 1, 1);
                Ust.AddrToUst[65] = new Settings(0x0384, 0, UInt32.MaxValue, 1, 1);
                Ust.AddrToUst[66] = new Settings(0x0386, 0, UInt32.MaxValue, 1, 1);
                Ust.AddrToUst[84] = new Settings(0x0390, 10, 9900, 1, 100);
                Ust.AddrToUst[85] = new Settings(0x0391, 1, 9900, 1, 100);
                Ust.AddrToUst[86] = new Settings(0x0392, 10, 9900, 1, 100);
                Ust.AddrToUst[87] = new Settings(0x0393, 10, 9900, 1, 100);
                Ust.AddrToUst[88] = new Settings(0x0394, 0, 1000, 1, 10);
                Ust.AddrToUst[89] = new Settings(0x0395, 100, 999900, 1, 100);
                Ust.AddrToUst[90] = new Settings(0x0396, 100, 999900, 1, 100);
                Ust.AddrToUst[91] = new Settings(0x0397, 100, 999900, 1, 100);
                Ust.AddrToUst[92] = new Settings(0x0398, 0, 1000, 1, 10);
                Ust.AddrToUst[93] = new Settings(0x0399, 100, 999900, 1, 100);
                Ust.AddrToUst[94] = new Settings(0x039A, 100, 999900, 1, 100);
                Ust.AddrToUst[95] = new Settings(0x039B, 100, 999900, 1, 100);
                Ust.AddrToUst[96] = new Settings(0x039C, 100, 999900, 1, 100);
                Ust.AddrToUst[97] = new Settings(0x039D, 0, 1000, 1, 10);
                Ust.AddrToUst[102] = new Settings(0x03A0, 1, 246, 1, 1);
                Ust.AddrToUst[103] = new Settings(0x03A1, 0, 6, 1, 1);
                Ust.AddrToUst[104] = new Settings(0x03A2, 0, 2, 1, 1);
                Ust.AddrToUst[105] = new Settings(0x03A3, 0, 2, 1, 1);
                Ust.AddrToUst[115] = new Settings(0x03B0, 96, 120, 1, 1);
                Ust.AddrToUst[116] = new Settings(0x03B1, 24, 220, 1, 1);
                Ust.AddrToUst[117] = new Settings(0x03B2, 0, 1, 1, 1);
                Ust.AddrToUst[118] = new Settings(0x03B3, 0, 1, 1, 1);
                Ust.AddrToUst[119] = new Settings(0x03B4, 0, 0, 1, 1);
                Ust.AddrToUst[120] = new Settings(0x03B5, 0, 1, 1, 1);
                Ust.AddrToUst[28] = new Settings(0x03B6, 0, 1, 1, 1);
                Ust.AddrToUst[29] = new Settings(0x03B7, 0, 1, 1, 1);
                Ust.AddrToUst[30] = new Settings(0x03B8, 0, 1, 1, 1);
                Ust.AddrToUst[121] = new Settings(0x03B9, 0, 3, 1, 1);
                Ust.AddrToUst[122] = new Settings(0x03BA, 0, 3, 1, 1);
                Ust.AddrToUst[123] = new Settings(0x03D0, 0, 268435455, 1, 1); /** буквенное имя устройства (часть 1)*/
                Ust.AddrToUst[124] = new Settings(0x03D2, 0, 268435455, 1, 1); /** буквенное имя устройства (часть 2)*/
                Ust.AddrToUst[125] = new Settings(0x03D4, 0, 268435455, 1, 1); /** буквенное имя устройства (часть 3)*/
            }

            #endregion
        }
    }
}
