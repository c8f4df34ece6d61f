/*
 * Drives one kind of Modbus device through the inherited modbusTransport. Plain holding-register
 * reads and writes get the clock, the input and output bit sets, the diagnostic signals and the
 * analog channel values, and they set the LEDs, blinkers, test modes and per-channel coefficients.
 * User function 65 subfunctions handle serial settings, device info, the bootloader jump and a
 * file upload. The upload runs in a fixed order: OpenFile, then SetBlockFile for each 235-byte
 * block, then CloseFile, then ApplyFileConfig. Most reads give null or 0 when the transport
 * returns null. The nested Ust class holds one static table that maps setting ids to Settings
 * objects, and IvaUst exposes it.
 */
#region

using System;
using System.IO;
using System.Text;
using Modbus.ModbusClient.MemoryMapDevice;
using Modbus.Utility;
using Convert = Modbus.Utility.Convert;

#endregion

namespace Modbus.MemoryMap.MemoryMapDevice
{
    /// <summary>
    /// Sets this device's channel counts and register addresses on top of MMBaseDevice. Each method
    /// builds its own request and decodes the reply without touching shared state, so the methods
    /// can be called in any order. The loop overloads (GetAOSAdc(), GetAOSSecondary(),
    /// GetAdcChanelsData(), GetAdcChanelsSettings()) and the file upload are the only members that
    /// send more than one request.
    /// </summary>
    public class MMLutik : MMBaseDevice
    {
        /// <summary>
        /// Channel n's measurement block starts at 0x1100 + n*96 registers. For example, channel 2
        /// starts at 0x1100 + 192 = 0x11C0. GetAdcChanelData and GetAdcChanelNumGarmonic both
        /// derive their addresses from this pair.
        /// </summary>
        private const int StartAddrAosData = 0x1100;
        private const int LengthOneData = 96;
        /// <summary>
        /// Channel n's settings block starts at 0x14E0 + n*128 registers, so channel 1 starts at
        /// 0x1560. SetKoef writes at offset 0, GetKoefGarmonic reads at offset 2, and
        /// SetKoefGarmonic writes at offset 2 + numGarmonic*2.
        /// </summary>
        private const int StartAddrAosSettings = 0x14E0;
        private const int LengthOneSetting = 128;

        /// <summary>
        /// Every MMLutik instance returns the same static Ust object, so all devices of this type
        /// share one settings table.
        /// </summary>
        public override IIvaUst IvaUst { get { return Ust.Instance; } }
      
        public override String NAME_DEVICE { get { return "Лютик"; } }

        /// <summary>
        /// SetSostBlinkers(int) sets one bit per blinker for this many blinkers, which gives bits
        /// 0..6 of register 0x0120.
        /// </summary>
        public override int COUNT_BLINKERS
        {
            get { return 7; }
        }

        /// <summary>
        /// Sizes the per-channel loops. Each loop sends one request per channel, so a full pass is
        /// 12 requests, and a channel whose request fails still takes its slot.
        /// </summary>
        public override int COUNT_ADC
        {
            get { return 12; }
        }

        /// <summary>
        /// GetDI asks for Math.Ceiling(4/16.0) = 1 register and decodes bits 0..3 of it.
        /// </summary>
        public override int COUNT_DI
        {
            get { return 4; }
        }

        /// <summary>
        /// GetDO decodes this many bits from register 0x0134, the register SetDo writes.
        /// </summary>
        public override int COUNT_DO
        {
            get { return 4; }
        }

        /// <summary>
        /// GetBOS decodes 11 bits from register 0x0134. Its first four bits are therefore the same
        /// bits GetDO returns.
        /// </summary>
        public override int COUNT_BOS
        {
            get { return 11; }
        }

        /// <summary>
        /// GetDiods reads Math.Ceiling(6/16.0) = 1 register at 0x0135 and decodes bits 0..5 of it.
        /// </summary>
        public override int COUNT_DIODS
        {
            get { return 6; }
        }

        /// <summary>
        /// GetBIS reads Math.Ceiling(24/16.0) = 2 registers (4 bytes) at 0x0137 and decodes the
        /// first three bytes.
        /// </summary>
        public override int COUNT_BIS
        {
            get { return 24; }
        }

        /// <summary>
        /// GetSignalssSelfDiagnostic fills this many entries from 22 bit positions, because it
        /// skips positions 3, 4, 9, 10 and 11.
        /// </summary>
        public override int COUNT_SIGN_DIAG
        {
            get { return 17; }
        }

        /// <summary>
        /// The only instance state this constructor sets is the inherited idDevice_ field.
        /// </summary>
        public MMLutik()
        {
            idDevice_ = 255;
        }

        /// <summary>
        /// Reads the device clock as eight 16-bit registers and builds a DateTime from seven of
        /// them. The TimeZoneOffset argument is neither read nor assigned here.
        /// </summary>
        public override DateTime GetDateTime(ref int TimeZoneOffset)
        {
            // Eight registers arrive as 16 bytes. Each field below joins byte i-1 as the high byte
            // with byte i as the low byte.
            byte[] data = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 0x0108, 8);
            // On no reply the result is DateTime.MinValue, because new DateTime() is the default
            // value. Callers can only detect the failure by checking for that value.
            if (data == null)
                return new DateTime();

            // The decode walks backwards from the last register. Year is register 7 (bytes 14-15),
            // month register 6 (12-13) and day register 5 (10-11). Hours, minutes, seconds and
            // milliseconds are registers 3, 2, 1 and 0.
            int i = 15;
            int yearOfTime = (data[i - 1] << 8) | data[i];
            i -= 2;
            int monthOfTime = (data[i - 1] << 8) | data[i];
            i -= 2;
            int dayOfTime = (data[i - 1] << 8) | data[i];
            i -= 2;
            // The second decrement skips register 4 (bytes 8-9), so its value is never decoded.
            i -= 2;
            int hoursOfTime = (data[i - 1] << 8) | data[i];
            i -= 2;
            int minutesOfTime = (data[i - 1] << 8) | data[i];
            i -= 2;
            int secondsOfTime = (data[i - 1] << 8) | data[i];
            i -= 2;
            int msecondsOfTime = (data[i - 1] << 8) | data[i];

            // The DateTime constructor throws ArgumentOutOfRangeException for fields outside their
            // ranges, such as a month of 0, milliseconds above 999, or an all-zero reply.
            return new DateTime(yearOfTime, monthOfTime, dayOfTime,
                hoursOfTime, minutesOfTime, secondsOfTime, msecondsOfTime);
        }

        /// <summary>
        /// Decodes 17 diagnostic flags from two registers, skipping five bit positions, and returns
        /// null when there is no reply.
        /// </summary>
        public override bool[] GetSignalssSelfDiagnostic()
        {
            ushort startAddr = 0x0390;
            // Two registers give 4 bytes, which covers bit positions 0..31. Only positions 0..21
            // are used.
            byte[] data = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, startAddr, 2);
            if (data == null)
            {
                return null;
            }

            var signals = new bool[COUNT_SIGN_DIAG];

            // lengthSignBmp is the bit position in the reply, and i is the signal index. The two
            // advance separately because skipped positions fill no signal.
            int lengthSignBmp = 0;
            for (int i = 0; i < COUNT_SIGN_DIAG;)
            {
                // The byte index is the position divided by 8, with each even/odd pair swapped:
                // 0↔1 and 2↔3. Bits 0..7 are taken from byte 1, bits 8..15 from byte 0 and bits
                // 16..21 from byte 3, so byte 2 is never read. GetDateTime decodes the second byte
                // of each register as the low byte.
                int numBmp = (lengthSignBmp/8);
                numBmp = numBmp%2 == 1 ? numBmp - 1 : numBmp + 1;

                // Positions 3, 4, 9, 10 and 11 produce no signal. Signals 0..2 come from positions
                // 0..2, signal 3 from position 5, and signal 16 from position 21, which is bit 5
                // of byte 3.
                if ((lengthSignBmp != 3
                     && lengthSignBmp != 4
                     && lengthSignBmp != 9
                     && lengthSignBmp != 10
                     && lengthSignBmp != 11))
                {
                    signals[i] = (data[numBmp] & (1 << (lengthSignBmp%8))) > 0;
                    i++;
                }
                lengthSignBmp ++;
            }

            return signals;
        }

        /// <summary>
        /// Reads the discrete-input register at 0x0130 and returns 4 flags, or null when there is
        /// no reply.
        /// </summary>
        public override bool[] GetDI()
        {
            var data = new bool[COUNT_DI];

            int startAddr = 0x0130;

            // Only one register is requested. Unlike GetDO and GetBOS, the reply is not passed
            // through Convert.GetByteModbus.
            byte[] d = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort) startAddr,
                (int) Math.Ceiling(COUNT_DI/16.0));
            if (d == null)
            {
                return null;
            }

            for (int i = 0; i < COUNT_DI; i++)
            {
                // Inputs 0..3 are bits 0..3 of d[1], the second byte of the register, which
                // GetDateTime's decoding treats as the low byte.
                data[i] = (d[1] & (1 << i)) > 0;
            }
            return data;
        }

        /// <summary>
        /// Returns the four output flags, or null when there is no reply.
        /// </summary>
        public override bool[] GetDO()
        {
            var data = new bool[COUNT_DO];

            int startAddr = 0x0134;

            // It reads the same register, 0x0134, that GetBOS reads and that SetDo writes.
            byte[] d = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort) startAddr,
                (int) Math.Ceiling(COUNT_DO/16.0));
            if (d == null)
            {
                return null;
            }
            d = Convert.GetByteModbus(d);
            for (int i = 0; i < COUNT_DO; i++)
            {
                // Output n is bit n of the register, the bit SetDo writes; GetByteModbus puts the
                // low byte first.
                int numberByte = i/8;
                data[i] = (d[numberByte] & (1 << (i%8))) > 0;
            }
            return data;
        }

        /// <summary>
        /// Writes register 0x0134 so that its only set bit is output numDo, or writes 0 when val is
        /// false.
        /// </summary>
        public override void SetDo(int numDo, bool val)
        {
            // numDo/16 is already integer division, so Math.Floor has no further effect. For numDo
            // 0..15 the result is 0, and the array below gets length 1.
            double countReg = Math.Floor((double) (numDo/16));

            var mass = new ushort[countReg == 0 ? 1 : (int) countReg];
            // For example, numDo = 2 with val true writes 0x0004. When val is false the array
            // keeps its default 0, so the whole register is written as 0.
            if (val)
                mass[numDo/16] = (ushort) (1 << (numDo%16));

            // mass.Length is the register count passed to the transport. It is 1 for numDo below
            // 16.
            modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, 0x0134, mass.Length, mass);
        }

        /// <summary>
        /// Reads channel numAos's float from two registers at 0x021C + numAos*4. For example,
        /// channel 3 is at 0x0228. Channels are four registers apart, and only the first two of
        /// each group are read.
        /// </summary>
        public override float GetAOSAdc(int numAos)
        {
            int startAddr = 0x021C + numAos*4;

            byte[] data = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort) startAddr, 2);
            if (data == null)
            {
                // 0 is returned on no reply, and it cannot be told apart from a channel that
                // really reads 0.
                return 0;
            }
            // Swaps the two bytes inside each register. Bytes A B C D become B A D C before
            // BitConverter decodes them.
            for (int i = 0; i < 2; i++)
            {
                int j = i*2;
                byte buf = data[j];
                data[j] = data[j + 1];
                data[j + 1] = buf;
            }

            // BitConverter.ToSingle uses the host's byte order. On a little-endian host the
            // swapped bytes make register 0 the low half of the float.
            return BitConverter.ToSingle(data, 0);
        }

        /// <summary>
        /// Reads all 12 channels with one request each. A failed channel becomes 0 and does not
        /// stop the loop.
        /// </summary>
        public override float[] GetAOSAdc()
        {
            var data = new float[COUNT_ADC];

            for (int i = 0; i < COUNT_ADC; i++)
            {
                data[i] = GetAOSAdc(i);
            }
            return data;
        }

        /// <summary>
        /// The same decoding as GetAOSAdc(int), but the channel groups start at 0x0260 + numAos*4.
        /// For example, channel 1 is at 0x0264.
        /// </summary>
        public override float GetAOSSecondary(int numAos)
        {
            int startAddr = 0x0260 + numAos*4;

            byte[] data = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort) startAddr, 2);

            if (data == null)
            {
                return 0;
            }

            for (int i = 0; i < 2; i++)
            {
                int j = i*2;
                byte buf = data[j];
                data[j] = data[j + 1];
                data[j + 1] = buf;
            }

            return BitConverter.ToSingle(data, 0);
        }

        /// <summary>
        /// Reads every channel of the 0x0260 range with one request each. A failed channel becomes
        /// 0.
        /// </summary>
        public override float[] GetAOSSecondary()
        {
            var data = new float[COUNT_ADC];

            for (int i = 0; i < COUNT_ADC; i++)
            {
                data[i] = GetAOSSecondary(i);
            }
            return data;
        }

        /// <summary>
        /// Returns 11 flags from register 0x0134, or null when there is no reply.
        /// </summary>
        public override bool[] GetBOS()
        {
            var data = new bool[COUNT_BOS];

            int startAddr = 0x0134;

            // 11 bits need Math.Ceiling(11/16.0) = 1 register. Bits 0..7 come from the low byte and
            // bits 8..10 from the high byte, as GetDO reads the same register.
            byte[] d = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort) startAddr,
                (int) Math.Ceiling(COUNT_BOS/16.0));
            if (d == null)
            {
                return null;
            }
            d = Convert.GetByteModbus(d);
            for (int i = 0; i < COUNT_BOS; i++)
            {
                int numberByte = i/8;
                data[i] = (d[numberByte] & (1 << (i%8))) > 0;
            }
            return data;
        }

        /// <summary>
        /// Reads the LED state register 0x0135 and returns 6 flags, or null when there is no reply.
        /// </summary>
        public override bool[] GetDiods()
        {
            var data = new bool[COUNT_DIODS];

            int startAddr = 0x0135;

            // The raw reply is decoded without Convert.GetByteModbus.
            byte[] d = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort) startAddr,
                (int) Math.Ceiling(COUNT_DIODS/16.0));
            if (d == null)
            {
                return null;
            }
            for (int i = 0; i < COUNT_DIODS; i++)
            {
                // All six LEDs fall in byte 0, so flag i is bit i of d[0], the first byte of the
                // register. GetDateTime's decoding treats that byte as the high byte.
                int numberByte = i/8;
                data[i] = (d[numberByte] & (1 << (i%8))) > 0;
            }
            return data;
        }

        /// <summary>
        /// Reads two registers from 0x0137 and returns 24 flags, or null when there is no reply.
        /// </summary>
        public override bool[] GetBIS()
        {
            var data = new bool[COUNT_BIS];

            int startAddr = 0x0137;

            byte[] d = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort) startAddr,
                (int) Math.Ceiling(COUNT_BIS/16.0));
            if (d == null)
            {
                return null;
            }
            for (int i = 0; i < COUNT_BIS; i++)
            {
                // Flags 0..7 come from d[0], 8..15 from d[1] and 16..23 from d[2], all in raw
                // reply order. d[3] is read but not decoded.
                int numberByte = i/8;
                data[i] = (d[numberByte] & (1 << (i%8))) > 0;
            }
            return data;
        }


        /// <summary>
        /// Sends one 96-register request per channel, 12 in all, and keeps each result in channel
        /// order.
        /// </summary>
        public override AdcChanelsData[] GetAdcChanelsData()
        {
            var arrChanelData = new AdcChanelsData[COUNT_ADC];
            for (int i = 0; i < COUNT_ADC; i++)
            {
                arrChanelData[i] = GetAdcChanelData(i);
            }
            return arrChanelData;
        }

        /// <summary>
        /// Reads channel numAos's whole 96-register measurement block but decodes only its first 12
        /// bytes.
        /// </summary>
        public override AdcChanelsData GetAdcChanelData(int numAos)
        {
            var adc = new AdcChanelsData();
            // For example, numAos = 1 gives 0x1100 + 96 = 0x1160.
            int startAddr = StartAddrAosData + numAos*LengthOneData;

            // Each call reads 96 registers, which is 192 bytes, for the three floats below.
            byte[] data = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort) startAddr, LengthOneData);
     
                // Bytes 0..3 become constVal, bytes 4..7 the first harmonic's curVal and bytes
                // 8..11 its ugol. GetAdcChanelNumGarmonic reads these same offsets one float at a
                // time.
                adc.constVal = Convert.GetFloat(data, 0);
                var gar = new Garmonica();
                gar.curVal = Convert.GetFloat(data, 4);
                gar.ugol = Convert.GetFloat(data, 8);
                adc.garmonicas[0] = gar;

               return adc;
        }

        /// <summary>
        /// Writes val as a DWord at the start of channel numAos's settings block. That is the float
        /// GetAdcChanelSetting returns as OffsetAdc. Returns true when the transport gives a reply.
        /// </summary>
        public override bool SetKoef(int numAos, float val)
        {
            // For example, numAos = 2 gives 0x14E0 + 256 = 0x15E0. The ushort cast keeps only the
            // low 16 bits of the sum.
            ushort startAddr = (ushort) (StartAddrAosSettings + numAos*LengthOneSetting);

            // Convert.GetDWord supplies the registers, and mass.Length tells the transport how
            // many of them to write.
            ushort[] mass = Convert.GetDWord(val);
            return modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, startAddr, mass.Length, mass) != null;
        }

        /// <summary>
        /// Reads the float two registers into the settings block, which is bytes 4..7 of
        /// GetAdcChanelSetting's read (Ku1). Returns 0 when there is no reply.
        /// </summary>
        public override float GetKoefGarmonic(int numAos)
        {
            // For example, channel 0 reads 0x14E2 and channel 1 reads 0x1562.
            int startAddr = StartAddrAosSettings + numAos*LengthOneSetting + 2;
            byte[] data = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort) startAddr, 2);

            float val = 0;
            if (data != null)
                val = Convert.GetFloat(data, 0);

            return val;
        }

        /// <summary>
        /// With the default numGarmonic = 0 this writes the same two registers GetKoefGarmonic
        /// reads. Each further harmonic is two registers on.
        /// </summary>
        public override bool SetKoefGarmonic(int numAos, float val, int numGarmonic = 0)
        {
            // For example, numAos = 0 and numGarmonic = 3 gives 0x14E0 + 2 + 6 = 0x14E8.
            ushort startAddr = (ushort) (StartAddrAosSettings + numAos*LengthOneSetting + 2 + numGarmonic*2);

            ushort[] mass = Convert.GetDWord(val);
            return modbusTransport.SendRequest(MB_Functions.MB_WRITE_MULTIPLE_REGISTERS, startAddr, mass.Length, mass) != null;
        }

        /// <summary>
        /// Sends one request per channel. A channel without a reply leaves null in its slot.
        /// </summary>
        public override AdcChanelsSettings[] GetAdcChanelsSettings()
        {
            var arrChanelData = new AdcChanelsSettings[COUNT_ADC];
            for (int i = 0; i < COUNT_ADC; i++)
            {
                arrChanelData[i] = GetAdcChanelSetting(i);
            }
            return arrChanelData;

        }

        /// <summary>
        /// Returns channel numAos's OffsetAdc and Ku1, or null when there is no reply.
        /// </summary>
        public override AdcChanelsSettings GetAdcChanelSetting(int numAos)
        {
            var adc = new AdcChanelsSettings();
            // For example, numAos = 3 gives 0x14E0 + 384 = 0x1660.
            int startAddr = StartAddrAosSettings + numAos*LengthOneSetting;

            // Only the two floats decoded here are read: 4 registers from the start of the
            // 128-register block, which is more than one request may ask for.
            byte[] data = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort) startAddr, 4);
            if (data == null)
                return null;

            adc.OffsetAdc = Convert.GetFloat(data, 0);
            adc.Ku1 = Convert.GetFloat(data, 4);
            
            return adc;
            
        }

        /// <summary>
        /// Returns one float from channel numAos's measurement block. Harmonic 0 is the value at
        /// the block start, and harmonic n ≥ 1 is the first float of its four-register group.
        /// Returns 0 when there is no reply.
        /// </summary>
        public override float GetAdcChanelNumGarmonic(int numAos, int numGarmonic)
        {
            float ValGarmonic = 0;
            int startAddr = StartAddrAosData + numAos*LengthOneData;
            byte[] data;

            // Harmonic 0 reads the first two registers of the block, which GetAdcChanelData
            // decodes as constVal.
            if (numGarmonic == 0)
            {
                data = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort) startAddr, 2);
            }
            else
            {
                // Harmonic groups start two registers into the block and are four registers apart.
                // Harmonic 1 lands at offset 2, the float GetAdcChanelData stores as curVal. For
                // channel 1, harmonic 3 gives 0x1160 + 2 + 8 = 0x116A.
                startAddr = startAddr + 2 + (numGarmonic - 1)*4;
                data = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort) startAddr, 2);
            }
            if (data != null)
                ValGarmonic = Convert.GetFloat(data, 0);

            return ValGarmonic;
        }

        /// <summary>
        /// Sends the read-parameters subfunction with a one-byte selector. GetSettingsUsb uses the
        /// same subfunction with selector 1. The reply bytes are returned undecoded.
        /// </summary>
        public override byte[] GetSettingsRs485()
        {
            ushort fun65_code = (ushort)mbuf65_SubfunctionCode.MBUF65_SC_READ_RS485_PARAMETERS;
            var forSend = new byte[1];
            forSend[0] = 0; //0-получить настройки для 485

            return modbusTransport.SendRequest_fun65(MB_Functions.MB_USER_FUNCTION_65, fun65_code, 1, forSend);
        }

        /// <summary>
        /// The same request as GetSettingsRs485, so the selector byte alone chooses which port's
        /// settings come back.
        /// </summary>
        public override byte[] GetSettingsUsb()
        {
            ushort fun65_code = (ushort)mbuf65_SubfunctionCode.MBUF65_SC_READ_RS485_PARAMETERS;
            var forSend = new byte[1];
            forSend[0] = 1; //1-получить настройки для usb

            return modbusTransport.SendRequest_fun65(MB_Functions.MB_USER_FUNCTION_65, fun65_code, 1, forSend);
        }

        /// <summary>
        /// Passes settings as the whole payload, with its length as the count. A null array throws
        /// NullReferenceException at settings.Length before any request is sent.
        /// </summary>
        public override byte[] SetSettingsRs485Usb(byte[] settings)
        {
            const ushort fun65_code = (ushort)mbuf65_SubfunctionCode.MBUF65_SC_WRITE_RS485_PARAMETERS;
            return modbusTransport.SendRequest_fun65(MB_Functions.MB_USER_FUNCTION_65, fun65_code, settings.Length,
                settings);
        }


        /// <summary>
        /// Success means only that a 64-register read from 0x0100 got a reply. The data itself is
        /// not examined.
        /// </summary>
        public override bool checkIsFirmware()
        {
            ushort startAddr = 0x0100;
            byte[] data = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, startAddr, 64);
            return data != null;
        }

        /// <summary>
        /// The same probe as checkIsFirmware, but it passes no write data and hands
        /// timeWaitResponse_ms to the transport.
        /// </summary>
        public override bool checkIsFirmwareForTest(int timeWaitResponse_ms)
        {
            ushort startAddr = 0x0100;
            byte[] data = modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, startAddr, 64, null,
                timeWaitResponse_ms);
            return data != null;
        }

        /// <summary>
        /// Запуск теста сторожа
        /// </summary>
        /// <returns>true-успех</returns>
        public override bool SetTestWd()
        {
            var data = new ushort[1];
            data[0] = 0x8000; //start//

            // The start word 0x8000 goes to the same register that GetSostTestWd later reads back.
            ushort startAddr = 0x0127;

            return modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, startAddr, 1, data) != null;
        }

        /// <summary>
        /// Чтение результата теста wd
        /// </summary>
        /// <returns>результат "ошибка...логика"</returns>
        public override byte[] GetSostTestWd()
        {
            // Returns the raw bytes of register 0x0127, the register SetTestWd writes, or null
            // when there is no reply.
            ushort startAddr = 0x0127;
            return modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, startAddr, 1);
        }

        /// <summary>
        /// запуск теста клавиатуры
        /// </summary>
        /// <returns>true-успех</returns>
        public override bool SetTestKeyboard(byte timeoutTest = 0)
        {
            // The low byte 0x01 starts the test and the high byte carries timeoutTest. For
            // example, timeoutTest = 10 writes 0x0A01.
            var data = new ushort[1];
            // start
            data[0] = (ushort) (0x0001 | (timeoutTest << 8));

            // The start command goes to 0x0125, while GetSostTestKb reads its result from 0x0124.
            const ushort startAddr = 0x0125;
            return modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, startAddr, 1, data) != null;
        }

        /// <summary>
        /// Чтение результата теста клавиатуры
        /// </summary>
        public override byte[] GetSostTestKb()
        {
            // Returns the raw bytes of register 0x0124, or null when there is no reply.
            ushort startAddr = 0x0124;
            return modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, startAddr, 1);
        }


        public override byte[] get4toto()
        {
            // Returns the raw two bytes of register 0x1000, or null when there is no reply.
            ushort startAddr = 0x1000;
            return modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, startAddr, 1);
        }

        /// <summary>
        /// listParam is the whole payload of the device-info subfunction, and its length is the
        /// count. A null listParam throws before any request is sent.
        /// </summary>
        public override byte[] GetDevInfo(byte[] listParam)
        {
            ushort fun65_code = (ushort)mbuf65_SubfunctionCode.MBUF65_SC_GET_DEVICE_INFO;
            return modbusTransport.SendRequest_fun65(MB_Functions.MB_USER_FUNCTION_65, fun65_code, listParam.Length,
                listParam);
        }

        /// <summary>
        /// Sends the subfunction with no payload and returns true whatever the reply, so a failed
        /// request cannot be seen by the caller.
        /// </summary>
        public override bool RebootToBootloader()
        {
            ushort fun65_code = (ushort)mbuf65_SubfunctionCode.MBUF65_SC_UPDATE_FIRMWARE;
            modbusTransport.SendRequest_fun65(MB_Functions.MB_USER_FUNCTION_65, fun65_code, 0, null);
            return true;
        }

        /// <summary>
        /// Уст. вс светодиоды
        /// </summary>
        /// <param name="Sost"> 0-откл...2-вкл...3-глиганье</param>
        /// <returns>true-успех</returns>
        public override bool SetSostDiods(int Sost)
        {
            ushort startAddr = 0x0122;
            var mass = new ushort[1];
            // Copies Sost into three 2-bit fields at bits 0, 2 and 4. Sost = 2 gives 2|8|32 =
            // 0x2A, and Sost = 3 gives 0x3F.
            mass[0] = (ushort) ((Sost) | (Sost << 2) | ((Sost << 4)));
            return modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, startAddr, 1, mass) != null;
        }

        /// <summary>
        ///  Уст. состояние к-го светодиода
        /// </summary>
        /// <param name="Sost">состояние 0-откл...2-вкл...3-мигание</param>
        /// <param name="numSign"></param>
        /// <returns>true-успех</returns>
        public override bool SetSostDiod(int Sost, int numSign)
        {
            ushort startAddr = 0x0122;
            var mass = new ushort[1];
            // Only LED numSign's 2-bit field is set and the rest of the written word is 0. For
            // example, Sost = 3 with numSign = 2 writes 3 << 4 = 0x30.
            mass[0] = (ushort) (Sost << (numSign*2));
            return modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, startAddr, 1, mass) != null;
        }

        /// <summary>
        /// Уст. вс бл. сигнализации
        /// </summary>
        /// <param name="Sost">состояние 0-откл...4-вкл</param>
        /// <returns>true-успех</returns>
        public override bool SetSostBlinkers(int Sost)
        {
            // This is the same register the per-blinker overload writes. Each call replaces the
            // whole word.
            ushort startAddr = 0x0120;
            var mass = new ushort[1];

            for (int i = 0; i < COUNT_BLINKERS; i++)
            {
                // Each blinker has one bit, set for any Sost other than 0. With Sost = 4 the seven
                // blinkers give 0x7F.
                mass[0] |= (ushort) ((Sost != 0 ? 1 : 0) << i);
            }

            return modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, startAddr, 1, mass) != null;
        }

        /// <summary>
        /// Уст. состояние к-го блинкера(сигнализации лампы)
        /// </summary>
        /// <param name="numBlinker">номер блинкера</param>
        /// <param name="Sost">состояние</param>
        /// <returns>true-успех</returns>
        public override bool SetSostBlinkers(int numBlinker, int Sost)
        {
            ushort startAddr = 0x0120;
            var mass = new ushort[1];
            // mass[0] starts at 0, so the |= acts as a plain assignment. Sost is shifted as given:
            // Sost = 1 with numBlinker = 3 writes 0x0008, and every other bit is written as 0.
            mass[0] |= (ushort) (Sost << numBlinker);

            return modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, startAddr, 1, mass) != null;
        }


        /// <summary>
        /// Builds the open-file payload and returns the raw reply. SetFileConfiguration takes byte
        /// 0 of that reply as the file id.
        /// </summary>
        public override byte[] OpenFile(byte typeOpen, string pathFile)
        {
            ushort fun65_code = (ushort)mbuf65_SubfunctionCode.MBUF65_SC_OPEN_FILE;

            // Encoding.ASCII replaces any character outside ASCII with '?', so such a path reaches
            // the device altered.
            byte[] conv = Encoding.ASCII.GetBytes(pathFile);
            // The payload is one mode byte, then the path, then a terminating zero byte. For
            // "/PRJ/project.bin" (16 characters) it is 18 bytes.
            var forSend = new byte[1 + conv.Length + 1];

            forSend[0] = typeOpen; //0-чтение/1-запись

            Array.Copy(conv, 0, forSend, 1, conv.Length);
            forSend[forSend.Length - 1] = 0; //конец строки

            return modbusTransport.SendRequest_fun65(MB_Functions.MB_USER_FUNCTION_65, fun65_code, forSend.Length,
                forSend);
        }

        /// <summary>
        /// Sends the file id as a one-byte payload. This is the only fun65 call in the class that
        /// passes an extra argument (5000) to SendRequest_fun65.
        /// </summary>
        public override byte[] CloseFile(byte id)
        {
            ushort fun65_code = (ushort)mbuf65_SubfunctionCode.MBUF65_SC_CLOSE_FILE;

            var forSend = new byte[1];
            forSend[0] = id; //ид файла
            
            return modbusTransport.SendRequest_fun65(MB_Functions.MB_USER_FUNCTION_65, fun65_code, forSend.Length, forSend,5000);
        }

        /// <summary>
        /// Sends one chunk of an open file: the id, then a 4-byte offset, then lenghtData bytes
        /// taken from the start of data.
        /// </summary>
        public override byte[] SetBlockFile(byte id, int offset, byte[] data, int lenghtData)
        {
            ushort fun65_code = (ushort)mbuf65_SubfunctionCode.MBUF65_SC_WRITE_FILE;

            // The payload is 5 header bytes plus the data. A full 235-byte block from
            // SetFileConfiguration makes 240 bytes.
            var forSend = new byte[5 + lenghtData];
            forSend[0] = id; //ид файла
            // Convert.GetByte must return at least 4 bytes, because exactly 4 are copied. Their
            // byte order is whatever that helper produces.
            Array.Copy(Convert.GetByte(offset), 0, forSend, 1, 4); //смещение
            // Array.Copy throws ArgumentException when data holds fewer than lenghtData bytes, so
            // callers pass the count that was actually read.
            Array.Copy(data, 0, forSend, 5, lenghtData);

            return modbusTransport.SendRequest_fun65(MB_Functions.MB_USER_FUNCTION_65, fun65_code, forSend.Length,
                forSend);
        }

        /// <summary>
        /// Uploads the stream to "/PRJ/project.bin" in 235-byte blocks, closes the file, then
        /// applies it. Returns false if the open fails or any block fails three times in a row. In
        /// that case neither CloseFile nor ApplyFileConfig is sent.
        /// </summary>
        public override bool SetFileConfiguration(FileStream fileFk)
        {
            // Byte 0 of OpenFile's reply is taken as the file id; no reply fails the upload.
            byte[] openFile = OpenFile(0,"/PRJ/project.bin");
            if (openFile == null)
                return false;

            // Each block is sent at the offset of the bytes already sent. A 500-byte stream goes
            // out as 235, 235 and 30 bytes at offsets 0, 235 and 470.
            const int lenghtBlock = 235;
            var block = new byte[lenghtBlock];
            int recive = 0;

            while (recive < fileFk.Length)
            {
                // Read may return fewer than 235 bytes. Only lenghtData bytes are sent, and only
                // they advance the offset.
                int lenghtData = fileFk.Read(block, 0, lenghtBlock);
                // A block gets up to three attempts. A non-null reply ends the retries, and a null
                // reply on the third attempt aborts the whole upload.
                int countRepeat = 3;
                for (int i = 1; i <= countRepeat; i++)
                {
                    if (SetBlockFile(openFile[0], recive, block, lenghtData) != null)
                    {
                        break;
                    }

                    if (i == countRepeat)
                    {
                        return false;
                    }
                }
                // The loop ends once the bytes sent reach the stream's Length.
                recive += lenghtData;
            }

            //закрываем файл конфигурации CloseFile
            CloseFile(openFile[0]);

            //применяем конфигурацию
            ApplyFileConfig();

            // The replies of CloseFile and ApplyFileConfig are not checked. True means only that
            // the open and every block got replies.
            return true;
        }

        /// <summary>
        /// The same upload as the FileStream overload, reading the array through a MemoryStream. An
        /// empty array skips the loop, but the file is still opened, closed and applied, and the
        /// method returns true.
        /// </summary>
        public override bool SetFileConfiguration(byte[] fileFk)
        {
            // The MemoryStream wraps fileFk directly, so reads come straight from the caller's
            // array starting at position 0.
            Stream inputFile = new MemoryStream(fileFk);

            byte[] openFile = OpenFile(0, "/PRJ/project.bin");
            if (openFile == null)
                return false;

            const int lenghtBlock = 235;
            var block = new byte[lenghtBlock];
            int recive = 0;

            // The loop is bounded by the array's length. Each Read takes up to 235 bytes from the
            // MemoryStream in order.
            while (recive < fileFk.Length)
            {
                int lenghtData = inputFile.Read(block, 0, lenghtBlock);
                int countRepeat = 3;
                for (int i = 1; i <= countRepeat; i++)
                {
                    if (SetBlockFile(openFile[0], recive, block, lenghtData) != null)
                    {
                        break;
                    }

                    if (i == countRepeat)
                    {
                        return false;
                    }
                }
                recive += lenghtData;
            }

            //закрываем файл конфигурации CloseFile
            CloseFile(openFile[0]);

            //применяем конфигурацию
            ApplyFileConfig();

            return true;
        }


        /// <summary>
        /// Sends the apply-project subfunction with typeApply as its one-byte payload and returns
        /// the raw reply. SetFileConfiguration calls it with the default 0 after closing the
        /// uploaded file.
        /// </summary>
        public override byte[] ApplyFileConfig(byte typeApply = 0)
        {
            ushort fun65_code = (ushort)mbuf65_SubfunctionCode.MBUF65_SC_APPLY_PROJECT;

            var forSend = new byte[1];
            forSend[0] = typeApply; // 0-конфигурация из файла в память 
            return modbusTransport.SendRequest_fun65(MB_Functions.MB_USER_FUNCTION_65, fun65_code, forSend.Length,
                forSend);
        }

        /// <summary>
        /// Выставить блок в режим сигналов в виде CAN посылок
        /// </summary>
        public override bool SetModeTestCan()
        {
            // Writes 1 to register 0x2014. Returns true when the transport gives a reply.
            ushort startAddr = 0x2014;

            var data = new ushort[1];
            data[0] = 1;

            return modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, startAddr, 1, data) != null;
        }

        /// <summary>
        /// Установить/изменить скорость Сан
        /// </summary>
        /// <param name="numSpeed">1-50КБит/с
        /// /2-125КБит/с
        /// /3-250КБит/с
        /// /4-500КБит/с
        /// /5-1000КБит/с/// </param>
        public override bool SetSpeedTestCan(ushort numSpeed)
        {
            // numSpeed is written unchanged to register 0x2020, with no check against the 1..5
            // codes listed above.
            ushort startAddr = 0x2020;
            var data = new ushort[1];
            data[0] = numSpeed;
            return modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, startAddr, 1, data) != null;
        }

        /// <summary>
        /// Writes 8213 to register 0x0001 and returns true whatever the reply.
        /// </summary>
        public override bool ResetModeTestCan()
        {
            ushort startAddr = 0x0001;

            var data = new ushort[1];
            data[0] = 8213;

            modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, startAddr, 1, data);
            return true;
        }
        
        #region Класс Ивановских уставок

        /// <summary>
        /// Уставки конкретных устройств
        /// </summary>
        public new class Ust : IIvaUst
        {
            /// <summary>
            /// Holds the object that Instance returns. The static constructor creates it before any
            /// static member of Ust is first used.
            /// </summary>
            protected static Ust _model;

            /// <summary>
            /// Each s_pSETTINGS array lists ids in the order of the hex range in its name. Here the
            /// 15 ids map, through AddrToUst, to 0x0300..0x030E one after another.
            /// </summary>
            public static IvaIdUst[] s_pSETTINGS_0x0300_0x030E = new[]{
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
                                                                           IvaIdUst.IVA_ID_SET_tt,

                                                                       };

            /// <summary>
            /// IVA_ID_SET_dummy appears in this array and twice in s_pSETTINGS_0x0330_0x0338.
            /// AddrToUst holds one entry for it, at 0x0319, so every lookup of that id returns that
            /// one entry. U2n and U2nd get no table entry, so their lookups return null.
            /// </summary>
            public static IvaIdUst[] s_pSETTINGS_0x0311_0x0328 = new[]{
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
                                                                          IvaIdUst.IVA_ID_SET_OSCt_a,
                                                                          IvaIdUst.IVA_ID_SET_OSCt,
                                                                          IvaIdUst.IVA_ID_SET_DSP,
                                                                          IvaIdUst.IVA_ID_SET_zero,
                                                                          IvaIdUst.IVA_ID_SET_update,
                                                                          IvaIdUst.IVA_ID_SET_hyst,
                                                                          IvaIdUst.IVA_ID_SET_bright,
                                                                          IvaIdUst.IVA_ID_SET_tau,
                                                                          IvaIdUst.IVA_ID_SET_OSCd,
                                                                          IvaIdUst.IVA_ID_SET_OSCch,
                                                                          IvaIdUst.IVA_ID_SET_Iinv,
                                                                          IvaIdUst.IVA_ID_SET_tn_type,
                                                                      
                                                                      };

            /// <summary> Дискретные входы
            /// 
            /// </summary>
            public static IvaIdUst[] s_pSETTINGS_0x0330_0x0338 = new[]{
                                                                          IvaIdUst.IVA_ID_SET_d_m,
                                                                          IvaIdUst.IVA_ID_SET_d_c,
                                                                          IvaIdUst.IVA_ID_SET_d_ic1,
                                                                          IvaIdUst.IVA_ID_SET_d_ic2,
                                                                          IvaIdUst.IVA_ID_SET_d_ic3,
                                                                          IvaIdUst.IVA_ID_SET_dummy,
                                                                          IvaIdUst.IVA_ID_SET_dummy,
                                                                          IvaIdUst.IVA_ID_SET_i_stp1,
                                                                          IvaIdUst.IVA_ID_SET_i_stp2,
                                                                      
                                                                      };

            /// <summary> Дискретные входы
            /// 
            /// </summary>
            public static IvaIdUst[] s_pSETTINGS_0x033C_0x0344 = new[]{ 
                                                                          IvaIdUst.IVA_ID_SET_u_stp1,
                                                                          IvaIdUst.IVA_ID_SET_u_stp2,
                                                                          IvaIdUst.IVA_ID_SET_u_stp3,
                                                                          IvaIdUst.IVA_ID_SET_u_stp4,
                                                                          IvaIdUst.IVA_ID_SET_d_uc1,
                                                                          IvaIdUst.IVA_ID_SET_d_uc2,
                                                                          IvaIdUst.IVA_ID_SET_d_uc3,
                                                                          IvaIdUst.IVA_ID_SET_d_uc4,
                                                                          IvaIdUst.IVA_ID_SET_d_uc5,
                                                                      
                                                                      };
            /// <summary> 101
            /// 
            /// </summary>
            public static IvaIdUst[] s_pSETTINGS_0x0345_0x034D = new[]{ 
                                                                          IvaIdUst.IVA_ID_SET_prot_60870_5_101,
                                                                          IvaIdUst.IVA_ID_SET_chAd,
                                                                          IvaIdUst.IVA_ID_SET_asduAd,
                                                                          IvaIdUst.IVA_ID_SET_chL,
                                                                          IvaIdUst.IVA_ID_SET_asduL,
                                                                          IvaIdUst.IVA_ID_SET_cotL,
                                                                          IvaIdUst.IVA_ID_SET_ioaL,
                                                                          IvaIdUst.IVA_ID_SET_acceptTimeout,
                                                                          IvaIdUst.IVA_ID_SET_repeatTimeout,
                                                                      
                                                                      };

            /// <summary> Дискретные входы
            /// 
            /// </summary>
            public static IvaIdUst[] s_pSETTINGS_0x0360_0x0366 = new[]{ 
                                                                          IvaIdUst.IVA_ID_SET_DOlogic,
                                                                          IvaIdUst.IVA_ID_SET_DOttype,
                                                                          IvaIdUst.IVA_ID_SET_DOrtype,
                                                                          IvaIdUst.IVA_ID_SET_DOinv,
                                                                          IvaIdUst.IVA_ID_SET_DOrtime,
                                                                          IvaIdUst.IVA_ID_SET_DIl,
                                                                      };
            /// <summary> Уставки Сипул (ненормированные и нормированные)
            /// 
            /// </summary>
            public static IvaIdUst[] s_pSETTINGS_0x0370_0x037F = new[]{ 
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
                                                                          IvaIdUst.IVA_ID_SET_SYS_Uconstmax,

                                                                      };

            /// <summary> nen осциллограф уставки Сипул (ненормированные и нормированные)
            /// 
            /// </summary>
            public static IvaIdUst[] s_pSETTINGS_0x0390_0x039D = new[]{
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

            /// <summary> rs 485
            /// 
            /// </summary>
            public static IvaIdUst[] s_pSETTINGS_0x03A0_0x03A3 = new[]{ 
                                                                          IvaIdUst.IVA_ID_SET_address,
                                                                          IvaIdUst.IVA_ID_SET_speed,
                                                                          IvaIdUst.IVA_ID_SET_parity,
                                                                          IvaIdUst.IVA_ID_SET_stopbits,                                                                      
                                                                      };

            /// <summary> Доп. параметры
            /// </summary>
            public static IvaIdUst[] s_pSETTINGS_0x03B0_0x03BA = new[]{ 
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
                                                                          IvaIdUst.IVA_ID_SET_SYS_Ucount,
                                                                      };

            /// <summary> Bluetooth
            /// </summary>
            public static IvaIdUst[] s_pSETTINGS_0x03D0_0x03D4 = new[]{ 
                                                                          IvaIdUst.IVA_ID_SET_btname0,
                                                                          IvaIdUst.IVA_ID_SET_btname1,
                                                                          IvaIdUst.IVA_ID_SET_btname2,
                                                                      };

            /// <summary>
            /// Indexed by the integer value of a setting id, with 148 slots. Ids that the static
            /// constructor never assigns stay null. An index of 148 or more throws
            /// IndexOutOfRangeException.
            /// </summary>
            static Settings[] AddrToUst = new Settings[148];

            /// <summary>
            /// Builds the singleton first, then fills AddrToUst. Each entry's first Settings
            /// argument runs through the hex ranges the s_pSETTINGS arrays are named after. The
            /// other four numbers are passed to Settings as they stand.
            /// </summary>
            static Ust()
            {
                _model = new Ust();

                AddrToUst[(int) IvaIdUst.IVA_ID_SET_SYS_RS485] = new Settings(0x0300, 0, 1, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_SYS_COLOR] = new Settings(0x0301, 0, 1, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_SYS_OSC] = new Settings(0x0302, 0, 1, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_SYS_time_bt] = new Settings(0x0303, 1, 3600, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_SYS_time_2] = new Settings(0x0304, 1, 180, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_SYS_time_lpress] = new Settings(0x0305, 1, 180, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_SYS_time_dbl] = new Settings(0x0306, 1, 180, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_SYS_time_dbl2] = new Settings(0x0307, 1, 180, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_SYS_time_dvr] = new Settings(0x0308, 1, 180, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_SYS_time_r1] = new Settings(0x0309, 60, 200, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_SYS_time_r2] = new Settings(0x030A, 60, 1200, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_SYS_DGs] = new Settings(0x030B, 50, 50, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_SYS_DGt] = new Settings(0x030C, 10, 10, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_tn] = new Settings(0x030D, 0, 1, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_tt] = new Settings(0x030E, 0, 1, 1, 1);

                // I1n is placed at 0x030F, before the 0x0311 start in the next array's name, and
                // 0x0310 gets no entry.
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_I1n] = new Settings(0x030F, 100, 750000, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_I2n] = new Settings(0x0311, 0, 2, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_pwd] = new Settings(0x0312, 0, 2, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_md] = new Settings(0x0313, 1, 40000, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_dP] = new Settings(0x0314, 0, 1, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_f] = new Settings(0x0315, 0, 9999, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_m] = new Settings(0x0316, 0, 5, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_k] = new Settings(0x0317, 0, 3, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_auto] = new Settings(0x0318, 0, 1, 1, 1);
                // This is the only IVA_ID_SET_dummy entry, so every s_pSETTINGS position holding
                // dummy resolves to 0x0319.
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_dummy] = new Settings(0x0319, 0, 1, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_OSCt_a] = new Settings(0x031A, 0, 1, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_OSCt] = new Settings(0x031B, 0, 1, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_hyst] = new Settings(0x031D, 1, 5, 1, 10);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_bright] = new Settings(0x031E, 5, 20, 1, 10);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_tau] = new Settings(0x031F, 0, 1, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_OSCd] = new Settings(0x0320, 0, 20, 1, 10);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_OSCch] = new Settings(0x0321, 1, 300, 1, 10);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_Iinv] = new Settings(0x0322, 0, 50, 1, 10);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_tn_type] = new Settings(0x0323, 25, 100, 25, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_DOuio] = new Settings(0x0324, 0, 300, 1, 10);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_adr_net] = new Settings(0x0325, 0, 1, 1, 1);

                AddrToUst[(int) IvaIdUst.IVA_ID_SET_time_ac] = new Settings(0x0326, 0, 128, 1, 1);

                AddrToUst[(int) IvaIdUst.IVA_ID_SET_crc] = new Settings(0x0327, 0, 0xFFFF, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_addr_0x1234] = new Settings(0x0328, 0, 1, 1, 1);

                AddrToUst[(int) IvaIdUst.IVA_ID_SET_d_m] = new Settings(0x0330, 0, 1, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_d_c] = new Settings(0x0331, 0, 2, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_d_ic1] = new Settings(0x0332, 0, 2, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_d_ic2] = new Settings(0x0333, 0, 2, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_d_ic3] = new Settings(0x0334, 0, 2, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_i_stp1] = new Settings(0x0337, 100, 5000, 1, 1000);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_i_stp2] = new Settings(0x0338, 1000, 10000, 1, 1000);

                AddrToUst[(int) IvaIdUst.IVA_ID_SET_u_stp1] = new Settings(0x033C, 10, 4800, 1, 10);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_u_stp2] = new Settings(0x033D, 10, 4800, 1, 10);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_u_stp3] = new Settings(0x033E, 10, 4800, 1, 10);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_u_stp4] = new Settings(0x033F, 10, 4800, 1, 10);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_d_uc1] = new Settings(0x0340, 0, 2, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_d_uc2] = new Settings(0x0341, 0, 2, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_d_uc3] = new Settings(0x0342, 0, 2, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_d_uc4] = new Settings(0x0343, 0, 2, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_d_uc5] = new Settings(0x0344, 0, 2, 1, 1);

                AddrToUst[(int) IvaIdUst.IVA_ID_SET_prot_60870_5_101] = new Settings(0x0345, 0, 1, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_chAd] = new Settings(0x0346, 1, 65534, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_asduAd] = new Settings(0x0347, 1, 65534, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_chL] = new Settings(0x0348, 1, 2, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_asduL] = new Settings(0x0349, 1, 2, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_cotL] = new Settings(0x034A, 1, 2, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_ioaL] = new Settings(0x034B, 2, 3, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_acceptTimeout] = new Settings(0x034C, 50, 2000, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_repeatTimeout] = new Settings(0x034D, 50, 2000, 1, 1);

                AddrToUst[(int) IvaIdUst.IVA_ID_SET_DOlogic] = new Settings(0x0360, 0, 1, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_DOttype] = new Settings(0x0361, 0, 1, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_DOrtype] = new Settings(0x0362, 0, 1, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_DOinv] = new Settings(0x0363, 0, 1, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_DOrtime] = new Settings(0x0365, 0, 9999, 1, 100);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_DIl] = new Settings(0x0366, 0, 3, 1, 1);

                AddrToUst[(int) IvaIdUst.IVA_ID_SET_Imax] = new Settings(0x0370, 10, 9900, 1, 100);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_3I0max] = new Settings(0x0371, 1, 9900, 1, 100);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_Imin] = new Settings(0x0372, 10, 9900, 1, 100);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_Iu] = new Settings(0x0373, 10, 9900, 1, 100);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_Iuh] = new Settings(0x0374, 0, 1000, 1, 10);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_Umax] = new Settings(0x0375, 100, 999900, 1, 100);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_Umin] = new Settings(0x0376, 100, 999900, 1, 100);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_Uu] = new Settings(0x0377, 100, 999900, 1, 100);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_Uuh] = new Settings(0x0378, 0, 1000, 1, 10);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_Ulmax] = new Settings(0x0379, 100, 999900, 1, 100);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_3U0max] = new Settings(0x037A, 100, 999900, 1, 100);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_Ulmin] = new Settings(0x037B, 100, 999900, 1, 100);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_Ulu] = new Settings(0x037C, 100, 999900, 1, 100);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_Uluh] = new Settings(0x037D, 0, 1000, 1, 10);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_SYS_Iconstmax] = new Settings(0x037E, 10, 9900, 1, 100);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_SYS_Uconstmax] = new Settings(0x037F, 100, 999900, 1, 100);
                // These four entries are two addresses apart and have uint.MaxValue as an upper
                // bound, unlike the neighboring entries, which step by one.
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_t_wrg] = new Settings(0x0380, 0, uint.MaxValue, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_t_wrg_I2] = new Settings(0x0382, 0, uint.MaxValue, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_DOcnt1] = new Settings(0x0384, 0, uint.MaxValue, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_DOcnt2] = new Settings(0x0386, 0, uint.MaxValue, 1, 1);

                AddrToUst[(int) IvaIdUst.IVA_ID_SET_osc_Imax] = new Settings(0x0390, 10, 9900, 1, 100);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_osc_3I0max] = new Settings(0x0391, 1, 9900, 1, 100);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_osc_Imin] = new Settings(0x0392, 10, 9900, 1, 100);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_osc_Iu] = new Settings(0x0393, 10, 9900, 1, 100);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_osc_Iuh] = new Settings(0x0394, 0, 1000, 1, 10);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_osc_Umax] = new Settings(0x0395, 100, 999900, 1, 100);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_osc_Umin] = new Settings(0x0396, 100, 999900, 1, 100);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_osc_Uu] = new Settings(0x0397, 100, 999900, 1, 100);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_osc_Uuh] = new Settings(0x0398, 0, 1000, 1, 10);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_osc_Ulmax] = new Settings(0x0399, 100, 999900, 1, 100);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_osc_3U0max] = new Settings(0x039A, 100, 999900, 1, 100);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_osc_Ulmin] = new Settings(0x039B, 100, 999900, 1, 100);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_osc_Ulu] = new Settings(0x039C, 100, 999900, 1, 100);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_osc_Uluh] = new Settings(0x039D, 0, 1000, 1, 10);

                AddrToUst[(int) IvaIdUst.IVA_ID_SET_address] = new Settings(0x03A0, 1, 246, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_speed] = new Settings(0x03A1, 0, 6, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_parity] = new Settings(0x03A2, 0, 2, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_stopbits] = new Settings(0x03A3, 0, 2, 1, 1);

                AddrToUst[(int) IvaIdUst.IVA_ID_SET_SYS_size] = new Settings(0x03B0, 96, 120, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_SYS_power] = new Settings(0x03B1, 24, 220, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_SYS_dinCount] = new Settings(0x03B2, 0, 1, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_SYS_doutCount] = new Settings(0x03B3, 0, 1, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_SYS_analogCount] = new Settings(0x03B4, 0, 0, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_SYS_special] = new Settings(0x03B5, 0, 1, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_SYS_Tcomp] = new Settings(0x03B6, 0, 1, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_SYS_sec_sign] = new Settings(0x03B7, 0, 1, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_SYS_ADCcomp] = new Settings(0x03B8, 0, 1, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_SYS_Icount] = new Settings(0x03B9, 0, 3, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_SYS_Ucount] = new Settings(0x03BA, 0, 3, 1, 1);

                // The three entries are two addresses apart (0x03D0, 0x03D2, 0x03D4), matching the
                // 0x03D0_0x03D4 range of the Bluetooth array.
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_btname0] = new Settings(0x03D0, 0, 268435455, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_btname1] = new Settings(0x03D2, 0, 268435455, 1, 1);
                AddrToUst[(int) IvaIdUst.IVA_ID_SET_btname2] = new Settings(0x03D4, 0, 268435455, 1, 1);
            }

            #region IIvaUst Members

            /// <summary>
            /// Получить уставку по enum
            /// </summary>
            /// <param name="ivaId">Id уставки</param>
            /// <returns>Настройки</returns>
            public Settings GetSetting(IvaIdUst ivaId)
            {
                // The enum value is cast to int and used as the index. An unassigned id returns
                // null, and a value of 148 or more throws.
                return AddrToUst[(int) ivaId];
            }

            /// <summary>
            /// Получить уставку по enum
            /// </summary>
            /// <param name="ivaId">Id уставки</param>
            /// <returns>Настройки</returns>
            public Settings GetSetting(KakIdUst ivaId)
            {
                // A KakIdUst value indexes the same table by its integer value. It returns
                // whichever entry was stored under the IvaIdUst id with that number.
                return AddrToUst[(int) ivaId];
            }

            /// <summary>
            /// Получить уставку по строковомое Id
            /// </summary>
            /// <param name="ivaId">Id уставки</param>
            /// <returns>Настройки</returns>
            public Settings GetSetting(int ivaId)
            {
                // The int goes straight to the array, so negative numbers and numbers of 148 or
                // more throw IndexOutOfRangeException.
                return AddrToUst[ivaId];
            }

            /// <summary>
            /// Получить список всех уставок
            /// </summary>
            /// <returns>Список уставок</returns>
            public Settings[] GetSettings()
            {
                // Returns the static array itself, not a copy. A caller that replaces an element
                // changes the table for every MMLutik.
                return AddrToUst;
            }

            public static Ust Instance
            {
                get
                {
                    // The static constructor has already set _model by the time this getter runs,
                    // so the first return normally fires. The null branch creates a new Ust only
                    // if _model has been set to null since.
                    if (_model != null) return _model;
                    if (_model == null)
                    {
                        _model = new Ust();
                    }
                    return _model;
                }
            }

            public ushort GetAddrSetting(IvaIdUst ivaId)
            {
                // Returns the stored AddrMb, or 0 for an id with no entry. A caller cannot tell
                // that 0 from a real address 0.
                if (AddrToUst[(int) ivaId] != null)
                    return AddrToUst[(int) ivaId].AddrMb;
                return 0;
            }

            public ushort GetAddrSetting(KakIdUst ivaId)
            {
                if (AddrToUst[(int) ivaId] != null)
                    return AddrToUst[(int) ivaId].AddrMb;
                return 0;
            }

            #endregion
        }

        #endregion
    }
}
