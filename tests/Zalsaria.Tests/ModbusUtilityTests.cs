/*
 * Checks that DeviceStringCodec.Pack cuts text to the given room, three characters here, and that
 * Unpack returns the shortened text.
 */
using Modbus.Utility;
using Xunit;

namespace Zalsaria.Tests
{
    public class ModbusUtilityTests
    {
        [Fact]
        public void DeviceStringCodec_LongerTextIsCutToItsRoom()
        {
            Assert.Equal("Объ", DeviceStringCodec.Unpack(DeviceStringCodec.Pack("Объект", 3)));
        }
    }
}
