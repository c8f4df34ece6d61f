using System;

namespace Transport
{
    public partial class BleTransport
    {
        /// <summary>
        /// Releases the link. Safe to call twice and with nothing bound; LastConnectError and
        /// packetReceived are kept.
        /// </summary>
        public void Disconnect()
        {
            if (this.readCharacteristic != null)
            {
                try
                {
                    this.readCharacteristic.ValueChanged -= Characteristic_ValueChanged;
                }
                catch
                {
                }
            }
            this.readCharacteristic = null;
            this.writeCharacteristic = null;
            if (this.bluetoothLeDevice != null)
            {
                try
                {
                    this.bluetoothLeDevice.Dispose();
                }
                catch
                {
                }
                this.bluetoothLeDevice = null;
            }
        }
    }
}
