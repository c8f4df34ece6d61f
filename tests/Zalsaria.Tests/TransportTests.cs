/*
 * Checks that SerialTransport.Connect returns false, and does not throw, both for a missing port
 * path and for a null port.
 */
using System.IO.Ports;
using Transport;
using Xunit;

namespace Zalsaria.Tests
{
    public class TransportTests
    {
        /// <summary>
        /// Runs once before any test here, so no transport issues WMI queries.
        /// </summary>
        static TransportTests()
        {
            SerialTransport.SuppressWmiQueries = true;
        }

        [Fact]
        public void SerialTransport_ConnectToMissingPort_ReturnsFalse()
        {
            using (var t = new SerialTransport(new SerialPort("/dev/zalsaria-no-such-port")))
            {
                Assert.False(t.Connect());
                Assert.False(t.IsConnected());
            }
            using (var none = new SerialTransport(null))
            {
                Assert.False(none.Connect());
            }
        }
    }
}
