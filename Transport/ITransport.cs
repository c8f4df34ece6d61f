namespace Transport
{
    public enum TransportType
    {
        SERIAL,
        BLE,
        ETHERNET
    }

    /// <summary>
    /// A link to the device: SerialTransport or BleTransport. Modbus sends and receives whole
    /// frames through it.
    /// </summary>
    public interface ITransport
    {
        TransportType Type { get; }
        bool Connect();
        void Disconnect();
        bool IsConnected();
        int Write(byte[] buffer, int offset, int count);
        int Read(byte[] buffer, int offset, int count);
        void DiscardBuffer();
        string getPortType();
        int getReadTimeoutMs();
        int getWriteTimeoutMs();
        void setTimeouts(int readTimeoutMs, int writeTimeoutMs);
    }
}
