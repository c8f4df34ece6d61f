using System;
using Modbus.MemoryMap;
using Modbus.ModbusClient;
using Transport;
using ZalsariaStandIn;

namespace Zalsaria.Tests
{
    /// <summary>
    /// The app's way to a device, as MainPage joins it: ModbusClient.GetTrasport, CheckDevice,
    /// SetHandlePort, then GetMemMap; over a socat pty pair to the device stand-in at address 1.
    /// </summary>
    public sealed class DeviceLink : IDisposable
    {
        public const int Address = 1;
        public readonly PtyPair Pty = new PtyPair();
        public readonly ZalsariaDevice Device = new ZalsariaDevice(Address);
        public readonly ModbusClient Client = new ModbusClient();
        public ITransport Transport;

        static DeviceLink()
        {
            SerialTransport.SuppressWmiQueries = true;
        }

        public DeviceLink(bool connect = true)
        {
            Device.Start(Pty.PortB);
            if (connect)
            {
                Transport = ModbusClient.GetTrasport(Pty.PortA, 115200, 1, 0, 0);
                if (!Client.CheckDevice(Address, ref Transport))
                    throw new InvalidOperationException("the stand-in did not answer");
                Client.SetHandlePort(Address, ref Transport);
            }
        }

        public MMBaseDevice Map
        {
            get { return Client.GetMemMap(ModbusClient.DeviceId); }
        }

        public void Dispose()
        {
            Transport?.Disconnect();
            Device.Dispose();
            Pty.Dispose();
        }
    }
}
