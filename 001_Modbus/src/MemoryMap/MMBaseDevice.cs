namespace Modbus.MemoryMap
{
    using System;
    using System.Threading;
    using Modbus.Parser;
    using Modbus.Utility;
    using NLog;
    using Transport;
    /// <summary>
    /// Base for device drivers; virtual members return harmless defaults (zero, empty string,
    /// false, null or one-element arrays) so a derived device overrides only what it supports.
    /// </summary>
    public abstract class MMBaseDevice
    {
        protected uint idDevice_;
        internal static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();
        public abstract MemoryMapDevice.IIvaUst IvaUst { get; }
        public Modbus modbusTransport;
        public virtual uint IdDevice
        {
            get
            {
                return this.idDevice_;
            }
        }
        /// <summary>
        /// Starts signaled, so the first wait on it would pass without blocking.
        /// </summary>
        AutoResetEvent Mutex_ = new AutoResetEvent(true);
        public MMBaseDevice()
        {
            // Zero until a derived class assigns it; IdDevice reports this field unless
            // overridden.
            idDevice_ = 0;
            modbusTransport = new Modbus();
        }
        /// <summary>
        /// Probes an address over a given transport without a device instance; null means no answer
        /// within 500 ms after 3 attempts.
        /// </summary>
        public static ushort? GetId(ITransport _Transport, uint addrMb)
        {
            ushort? res = null;
            Modbus modbus = new Modbus(_Transport, addrMb);            
            // Reads one holding register at ADDR_ID_DEVICE; answ[0] and answ[1] are combined into
            // one word by Convert.GetWord.
            byte[] answ = modbus.SendRequestToPort(ref _Transport, addrMb, MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)ADDR_ID_DEVICE, 1, null, 500, 3);
            if (answ != null)
                res = global::Modbus.Utility.Convert.GetWord(answ[0], answ[1]);
            return res;
        }
        /// <summary>
        /// Returns 0 both when the port is not connected and when the device does not answer, so 0
        /// cannot be told apart from a real identifier.
        /// </summary>
        public virtual UInt16 GetId()
        {
            int id = 0;
            if (this.modbusTransport.SerialPortActive.IsConnected())
            {
                byte[] res = this.modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)ADDR_ID_DEVICE, 1, null, 1000, 3);
                if (res != null)
                    id = global::Modbus.Utility.Convert.GetWord(res[0], res[1]);
            }
            // The word read fits in ushort, so this cast loses nothing.
            return (ushort)id;
        }
        public virtual float GetAOSAdc(int numAos)
        {
            return 0;
        }
        public virtual global::Modbus.ModbusClient.MemoryMapDevice.AdcChanelsData[] GetAdcChanelsData() 
        {
            global::Modbus.ModbusClient.MemoryMapDevice.AdcChanelsData[] x = new global::Modbus.ModbusClient.MemoryMapDevice.AdcChanelsData[1];
            return x;
        }
        public virtual global::Modbus.ModbusClient.MemoryMapDevice.AdcChanelsData GetAdcChanelData(int i) {
            return new global::Modbus.ModbusClient.MemoryMapDevice.AdcChanelsData();
        }
        public virtual global::Modbus.ModbusClient.MemoryMapDevice.AdcChanelsSettings[] GetAdcChanelsSettings()
        {
            global::Modbus.ModbusClient.MemoryMapDevice.AdcChanelsSettings[] x = new global::Modbus.ModbusClient.MemoryMapDevice.AdcChanelsSettings[1];
            return x;
        }
        public virtual global::Modbus.ModbusClient.MemoryMapDevice.AdcChanelsSettings GetAdcChanelSetting(int i)
        {
            return new global::Modbus.ModbusClient.MemoryMapDevice.AdcChanelsSettings();
        }
        public virtual UInt16[] GetBO()
        {
            UInt16[] x = new UInt16[1];
            return x;
        }
        public virtual bool[] GetBOS()
        {
            bool[] res = new bool[1];
            return res;
        }
        public virtual bool[] GetDiods()
        {
            bool[] res = new bool[1];
            return res;
        }
        public virtual bool[] GetBI()
        {
            bool[] res = new bool[1];
            return res;
        }
        public virtual bool[] GetBIS()
        {
            bool[] res = new bool[1];
            return res;
        }
        public virtual float[] GetAOSAdc()
        {
            float[] res = new float[1];
            return res;
        }
        public virtual float GetUtilityAOS5V()
        {
            return 0.0f;
        }
        public virtual float GetUtilityAOSVbat()
        {
            return 0.0f;
        }
        public virtual bool ResetSignalization()
        {
            return false;
        }
        public virtual bool FreezeMatrix()
        {
            return false;
        }
        public virtual bool UnfreezeMatrix()
        {
            return false;
        }
        public virtual float GetUtilityAOSVref()
        {
            return 0.0f;
        }
        public virtual float GetUtilityAOSTmcu()
        {
            return 0.0f;
        }
        public virtual float GetUtilityAOS12VMain()
        {
            return 0.0f;
        }
        public virtual float GetUtilityAOS12V()
        {
            return 0.0f;
        }
        public virtual float GetUtilityAOS3_3V()
        {
            return 0.0f;
        }
        public virtual float GetUtilityAOSSpeedFan()
        {
            return 0.0f;
        }
        public virtual float[] GetAOSPremier()
        {
            float[] res = new float[1];
            return res;
        }
        public virtual float GetAOSSecondary(int numAos)
        {
            return 0;
        }
        public virtual float[] GetAOSSecondary()
        {
            float[] res = new float[1];
            return res;
        }
        public virtual string GetVersionPO()
        {
            return "";
        }
        public virtual string GetVersionPORev() {
            return "";
        }
        public virtual UInt16 GetSubTypeDevice()
        {
            return 0;
        }
        public virtual bool? GetIsFCiC()
        {
            // Written as 930 minus 8, giving register 922.
            int addr = 930 - 8;
            byte[] res = this.modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addr, 1, null, 1000, 3);
            // Only bit 1 of the second returned byte is tested; any other bits in the register are
            // ignored.
            if (res != null)
                return (res[1] & 0x0002) != 0;
            // Null means no answer, unlike the false of a cleared bit.
            return null;
        }
        public virtual bool SetModeFCiC() {
            ushort[] data = new ushort[1];
            data[0] = 41121;
            // The mode command goes to register 1; its result is ignored and the method always
            // returns true.
            this.modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, 1, 1, data, 1000, 3);
            // The serial link is reset right after the mode command is sent.
            this.modbusTransport.ResetSerial();
            return true;
        }
        public virtual bool ResetModeFCiC()
        {
            ushort[] data = new ushort[1];
            // One less than the code written by SetModeFCiC.
            data[0] = 41120;
            this.modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, 1, 1, data, 1000, 3);
            this.modbusTransport.ResetSerial();
            return true;
        }
        public virtual bool SetTypeValueFCiC(bool isAdcValue)
        {
            ushort[] data = new ushort[1];
            // Register 4098 holds 0 for ADC values and 1 otherwise.
            data[0] = (ushort)(isAdcValue ? 0 : 1);
            this.modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, 4098, 1, data, 1000, 3);
            return true;
        }
        public virtual bool IsAdcValFCiC()
        {
            byte[] res = this.modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 4098, 1, null, 1000, 3);
            // With no answer this reports ADC values, the same as a register read back as zero.
            if (res == null)
                return true;
            // True only when both returned bytes are zero.
            return (res[0] == 0) && (res[1] == 0);
        }
        /// <summary>
        /// Writes a command code to register 1; the timeout is a parameter so callers can wait
        /// longer for the save, and the result is always true whether or not the device answered.
        /// </summary>
        public virtual bool SaveCalibrationTable(int timeWaitResponse_ms = 1000)
        {
            ushort[] data = new ushort[1];
            data[0] = 41139;
            this.modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, 1, 1, data, timeWaitResponse_ms, 3);
            return true;
        }


        public virtual bool SaveCalibrationTableToFactory(int timeWaitResponse_ms = 1000)
        {
            ushort[] data = new ushort[1];
            data[0] = 41138;
            this.modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, 1, 1, data, timeWaitResponse_ms, 3);
            return true;
        }
        /// <summary>
        /// Success here means only that the write got an answer.
        /// </summary>
        public virtual bool SetTestDiods()
        {
            ushort[] data = new ushort[1];
            data[0] = 41122;
            return this.modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, 1, 1, data, 1000, 3) != null;
        }
        public virtual bool SetTestDiodsManual()
        {
            // Register 0x123; writing 2 requests the manual diode test.
            ushort addr = 0x123;
            ushort[] data = new ushort[1];
            data[0] = 2;
            return modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, addr, 1, data, 1000, 3) != null;
        }
        public virtual string NAME_DEVICE { get; set; }
        public virtual int COUNT_BLINKERS { get; set; }
        public virtual int COUNT_ADC { get; set; }
        public virtual int COUNT_AOS { get; set; }
        public virtual int COUNT_DI { get; set; }
        public virtual int COUNT_DO { get; set; }
        public virtual int COUNT_DIAGNOSTIC { get; set; }
        public virtual int COUNT_BOS { get; set; }
        public virtual int COUNT_DIODS { get; set; }
        public virtual int COUNT_BIS { get; set; }
        public virtual int COUNT_SIGN_DIAG { get; set; }
        /// <summary>
        /// The identifier register, read by both GetId overloads.
        /// </summary>
        public static int ADDR_ID_DEVICE { get { return 0x100; } }
        /// <summary>
        /// Null means no NTC table is available in this base class.
        /// </summary>
        public virtual UInt32[] GetNtcCalTable(bool force = false)
        {
            return null;
        }
        public virtual bool SetNtcCalTable(UInt32[] values)
        {
            return false;
        }
        public virtual bool SetNtcCalPoint(int index, UInt32 value)
        {
            return false;
        }
    }
}
