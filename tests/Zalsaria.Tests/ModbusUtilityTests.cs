using System.Linq;
using Modbus.Utility;
using Xunit;
using Convert = Modbus.Utility.Convert;

namespace Zalsaria.Tests
{
    public class ModbusUtilityTests
    {
        [Fact]
        public void Crc16_OfAKnownReadRequest()
        {
            byte[] frame = { 0x01, 0x03, 0x00, 0x00, 0x00, 0x0A };
            Assert.Equal(0xCDC5, new Crc().crc16(frame, (uint)frame.Length));
            // Only the first len bytes count.
            Assert.Equal(0xCDC5, new Crc().crc16(frame.Concat(new byte[] { 0xC5, 0xCD }).ToArray(), 6));
        }

        /// <summary>
        /// Registers as they come off the wire: each register big-endian.
        /// </summary>
        private static byte[] Wire(params ushort[] regs)
        {
            return regs.SelectMany(r => new[] { (byte)(r >> 8), (byte)r }).ToArray();
        }

        [Fact]
        public void Convert_RegisterOrders()
        {
            // A 32-bit value goes out low register first and reads back the same way.
            ushort[] words = Convert.GetWords(0x12345678);
            Assert.Equal(new ushort[] { 0x5678, 0x1234 }, words);
            Assert.Equal(0x12345678u, Convert.GetWord32(Wire(words), 0));
            Assert.Equal(0x12345678, Convert.GetDWord(Wire(words), 0));
            // One register alone is the low word.
            Assert.Equal(0x00AB, Convert.GetDWord(Wire(0x00AB), 0));
            Assert.Equal(0x1234, Convert.GetWord(0x12, 0x34));

            Assert.Equal(-12.75f, Convert.GetFloat(Wire(Convert.GetDWord(-12.75f)), 0));
            Assert.Equal(0x1122334455667788ul, Convert.GetDDWord(Wire(0x7788, 0x5566, 0x3344, 0x1122), 0));

            // Function-65 parameters: GetByte and GetDWordInd are little-endian, GetInt16 big-endian.
            Assert.Equal(new byte[] { 0x78, 0x56, 0x34, 0x12 }, Convert.GetByte(0x12345678));
            Assert.Equal(0x12345678, Convert.GetDWordInd(Convert.GetByte(0x12345678), 0));
            Assert.Equal(new byte[] { 0xFF, 0x38 }, Convert.GetInt16((short)-200));
            Assert.Equal(-200, Convert.GetInt16(Convert.GetInt16((short)-200), 0));

            // Bit n of the registers is bit n%8 of byte n/8 after GetByteModbus.
            byte[] bits = Convert.GetByteModbus(Wire(0x0201));
            Assert.Equal(new byte[] { 0x01, 0x02 }, bits);

            // A 64-bit value held high register first reads back through the inversion.
            Assert.Equal(1700000000L, Convert.GetDDWordInd(Convert.GetByteModbusInvert(Wire(0, 0, 0x6553, 0xF100)), 0));
            Assert.Equal(new System.DateTime(2023, 11, 14, 22, 13, 20), Convert.FromUnixTimeSec(1700000000L));
        }

        [Fact]
        public void DeviceStringCodec_RoundTripThroughRegisters()
        {
            const string name = "Объект №7 ABC";
            ushort[] regs = DeviceStringCodec.PackToRegisters(name, 32);
            Assert.Equal(16, regs.Length);
            byte[] wire = Wire(regs);
            uint[] dwords = Enumerable.Range(0, 8).Select(i => Convert.GetWord32(wire, i * 4)).ToArray();
            Assert.Equal(name, DeviceStringCodec.UnpackFromDwords(dwords));
            // Longer text is cut to the room it has.
            Assert.Equal("Объ", DeviceStringCodec.Unpack(DeviceStringCodec.Pack("Объект", 3)));
        }
    }
}
