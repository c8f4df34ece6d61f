using System.IO.Ports;
using Transport;
using Xunit;

namespace Zalsaria.Tests
{
    public class TransportTests
    {
        static TransportTests()
        {
            SerialTransport.SuppressWmiQueries = true;
        }

        [Fact]
        public void SerialTransport_CarriesBytesAcrossTheLine()
        {
            using (var pty = new PtyPair())
            using (var a = new SerialTransport(new SerialPort(pty.PortA, 115200)))
            using (var b = new SerialTransport(new SerialPort(pty.PortB, 115200)))
            {
                ITransport ta = a, tb = b;
                Assert.Equal(TransportType.SERIAL, ta.Type);
                Assert.True(ta.Connect());
                Assert.True(tb.Connect());
                tb.setTimeouts(2000, 2000);

                byte[] sent = { 0x01, 0x03, 0x01, 0x00, 0x00, 0x01, 0x85, 0xF6 };
                ta.Write(sent, 0, sent.Length);
                byte[] got = new byte[sent.Length];
                int n = 0;
                while (n < got.Length)
                    n += tb.Read(got, n, got.Length - n);
                Assert.Equal(sent, got);

                ta.Disconnect();
                Assert.False(ta.IsConnected());
                ta.Disconnect();
            }
        }

        [Fact]
        public void SerialTransport_ConnectToMissingPort_ReturnsFalse()
        {
            using (var t = new SerialTransport(new SerialPort("/dev/zalsaria-no-such-port")))
            {
                Assert.False(t.Connect());
                Assert.False(t.IsConnected());
            }
        }
    }
}
