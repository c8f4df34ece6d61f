/*
 * Defines an abstract base for Modbus-connected devices with a wide set of virtual operations:
 * reading analog and discrete channels, settings, journals, oscillograms, files, calibration and
 * service commands. Most members return neutral defaults (zero, false, null, an empty string,
 * DateTime.MinValue or a one-element array), and concrete device classes override them. Only a few
 * members talk to the device here. The two GetId methods read the identifier register at
 * ADDR_ID_DEVICE. The FCiC, calibration-save and diode-test methods read or write single holding
 * registers. Instance requests all go through the one modbusTransport created in the constructor,
 * so it must be attached to a port before those methods can get answers.
 */
namespace Modbus.MemoryMap
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Threading;
    using global::Modbus.MemoryMap.MemoryMapDevice;
    using global::Modbus.Utility;
    using NLog;
    using Transport;
    /// <summary>
    /// Derived classes must supply IvaUst and override the operations their device supports.
    /// Callers can invoke any member through this base type and get the neutral default when a
    /// device does not override it.
    /// </summary>
    public abstract class MMBaseDevice
    {
        /// <summary>
        /// Backing value for IdDevice. The constructor sets it to 0 and nothing in this class
        /// changes it afterwards.
        /// </summary>
        protected uint idDevice_;
        /// <summary>
        /// Static, so one logger instance is shared by every device object.
        /// </summary>
        internal static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Each concrete device must provide this; the base class itself never reads it.
        /// </summary>
        public abstract MemoryMapDevice.IIvaUst IvaUst { get; }
        /// <summary>
        /// Public and mutable. Every instance request in this class goes through this object, so
        /// replacing it redirects all of that device traffic.
        /// </summary>
        public Modbus modbusTransport;
        /// <summary>
        /// Virtual so derived classes can produce the identifier another way; the base version just
        /// returns idDevice_.
        /// </summary>
        public virtual uint IdDevice
        {
            get
            {
                return this.idDevice_;
            }
        }
        /// <summary>
        /// Created in the signalled state (true), so the first wait on it passes without blocking
        /// and the event then resets automatically.
        /// </summary>
        AutoResetEvent Mutex_ = new AutoResetEvent(true);
        /// <summary>
        /// Starts with identifier 0 and a transport from the parameterless Modbus constructor. A
        /// port has to be connected to modbusTransport before the request methods below can get
        /// answers.
        /// </summary>
        public MMBaseDevice()
        {
            idDevice_ = 0;
            modbusTransport = new Modbus();
        }
        /// <summary>
        /// Reads the identifier of the device at Modbus address addrMb over any transport, without
        /// needing a device instance. Returns null when no answer arrives, so a missing device is
        /// distinguishable from an identifier of 0.
        /// </summary>
        public static ushort? GetId(ITransport _Transport, uint addrMb)
        {
            ushort? res = null;
            // A Modbus object bound to the given transport and address, used for this single
            // request only.
            Modbus modbus = new Modbus(_Transport, addrMb);            
            // Reads one holding register at ADDR_ID_DEVICE (0x100, i.e. 256), passing 500 where
            // the instance GetId passes 1000. The transport is passed by ref, so the call is able
            // to replace the caller's reference.
            byte[] answ = modbus.SendRequestToPort(ref _Transport, addrMb, MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)ADDR_ID_DEVICE, 1, null, 500, 3);
            // Only the first two answer bytes are used; Convert.GetWord combines them in the order
            // answ[0], answ[1].
            if (answ != null)
                res = global::Modbus.Utility.Convert.GetWord(answ[0], answ[1]);
            return res;
        }
        /// <summary>
        /// Instance form of the identifier read over modbusTransport. It returns 0 both when the
        /// port is not connected and when no answer comes, so a result of 0 also covers those
        /// cases.
        /// </summary>
        public virtual UInt16 GetId()
        {
            int id = 0;
            // Among the request methods in this class, only this one checks the connection before
            // sending.
            if (this.modbusTransport.SerialPortActive.IsConnected())
            {
                byte[] res = this.modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)ADDR_ID_DEVICE, 1, null, 1000, 3);
                if (res != null)
                    id = global::Modbus.Utility.Convert.GetWord(res[0], res[1]);
            }
            return (ushort)id;
        }
        /// <summary>
        /// In the base class every analog, utility and channel getter returns 0, 0.0f or a fresh
        /// default object; real values come only from overriding device classes.
        /// </summary>
        public virtual float GetAOSAdc(int numAos)
        {
            return 0;
        }
        /// <summary>
        /// Returns a one-slot array whose element stays at its default value. The length 1 does not
        /// follow COUNT_ADC.
        /// </summary>
        public virtual global::Modbus.ModbusClient.MemoryMapDevice.AdcChanelsData[] GetAdcChanelsData() 
        {
            return new global::Modbus.ModbusClient.MemoryMapDevice.AdcChanelsData[1];
        }
        /// <summary>
        /// Returns a newly constructed AdcChanelsData for any i, so the base class accepts every
        /// index without a range check.
        /// </summary>
        public virtual global::Modbus.ModbusClient.MemoryMapDevice.AdcChanelsData GetAdcChanelData(int i) {
            return new global::Modbus.ModbusClient.MemoryMapDevice.AdcChanelsData();
        }
        public virtual global::Modbus.ModbusClient.MemoryMapDevice.AdcChanelsSettings[] GetAdcChanelsSettings()
        {
            return new global::Modbus.ModbusClient.MemoryMapDevice.AdcChanelsSettings[1];
        }
        public virtual global::Modbus.ModbusClient.MemoryMapDevice.AdcChanelsSettings GetAdcChanelSetting(int i)
        {
            return new global::Modbus.ModbusClient.MemoryMapDevice.AdcChanelsSettings();
        }
        /// <summary>
        /// The discrete-signal getters below return one-element arrays in the base class. A caller
        /// that sizes loops from the array length sees a single entry until a device overrides
        /// them.
        /// </summary>
        public virtual UInt16[] GetBO()
        {
            return new UInt16[1];
        }
        public virtual bool[] GetBOS()
        {
            return new bool[1];
        }
        public virtual bool[] GetDiods()
        {
            return new bool[1];
        }
        public virtual bool[] GetBI()
        {
            return new bool[1];
        }
        public virtual bool[] GetBIS()
        {
            return new bool[1];
        }
        public virtual float[] GetAOSAdc()
        {
            return new float[1];
        }
        /// <summary>
        /// Utility voltage, temperature and fan readings default to 0.0f in the base class.
        /// </summary>
        public virtual float GetUtilityAOS5V()
        {
            return 0.0f;
        }
        public virtual float GetUtilityAOSVbat()
        {
            return 0.0f;
        }
        /// <summary>
        /// Command methods default to false, which in the base class means nothing was sent to the
        /// device.
        /// </summary>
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
        public virtual float[] GetAOSPrimary()
        {
            return new float[1];
        }
        public virtual float GetAOSSecondary(int numAos)
        {
            return 0;
        }
        public virtual float[] GetAOSSecondary()
        {
            return new float[1];
        }
        /// <summary>
        /// Version strings default to the empty string.
        /// </summary>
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
        /// <summary>
        /// Reads holding register 922 (930 - 8) and reports bit 1 of the second returned byte. For
        /// example, a byte of 0x03 gives true and 0x01 gives false. Null means no answer, so
        /// callers get three states; the connection is not checked first.
        /// </summary>
        public virtual bool? GetIsFCiC()
        {
            int addr = 930 - 8;
            byte[] res = this.modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, (ushort)addr, 1, null, 1000, 3);
            if (res != null)
                return (res[1] & 0x0002) != 0;
            return null;
        }
        /// <summary>
        /// Writes 41121 to holding register 1, then resets the serial link. The answer to the write
        /// is ignored and the method always returns true, so the mode change is not confirmed here.
        /// The reset runs after the write returns, so the request goes out over the link as it was
        /// before the reset.
        /// </summary>
        public virtual bool SetModeFCiC() {
            ushort[] data = new ushort[1];
            data[0] = 41121;
            this.modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, 1, 1, data, 1000, 3);
            this.modbusTransport.ResetSerial();
            return true;
        }
        /// <summary>
        /// Same sequence as SetModeFCiC but writes 41120. It also always returns true.
        /// </summary>
        public virtual bool ResetModeFCiC()
        {
            ushort[] data = new ushort[1];
            data[0] = 41120;
            this.modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, 1, 1, data, 1000, 3);
            this.modbusTransport.ResetSerial();
            return true;
        }
        /// <summary>
        /// Writes 0 to register 4098 for ADC values and 1 otherwise. It always returns true without
        /// looking at the answer; IsAdcValFCiC reads the same register back.
        /// </summary>
        public virtual bool SetTypeValueFCiC(bool isAdcValue)
        {
            ushort[] data = new ushort[1];
            data[0] = (ushort)(isAdcValue ? 0 : 1);
            this.modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, 4098, 1, data, 1000, 3);
            return true;
        }
        /// <summary>
        /// Reads register 4098, which SetTypeValueFCiC writes, and returns true when both bytes are
        /// zero. With no answer it also returns true, so a silent device reads as the ADC-value
        /// setting.
        /// </summary>
        public virtual bool IsAdcValFCiC()
        {
            byte[] res = this.modbusTransport.SendRequest(MB_Functions.MB_READ_HOLDING_REGISTERS, 4098, 1, null, 1000, 3);
            if (res == null)
                return true;
            return (res[0] == 0) && (res[1] == 0);
        }
        /// <summary>
        /// Writes 41139 to register 1 with a caller-chosen response wait (default 1000 ms). It
        /// returns true whatever the answer.
        /// </summary>
        public virtual bool SaveCalibrationTable(int timeWaitResponse_ms = 1000)
        {
            ushort[] data = new ushort[1];
            data[0] = 41139;
            this.modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, 1, 1, data, timeWaitResponse_ms, 3);
            return true;
        }


        /// <summary>
        /// Same as SaveCalibrationTable but writes 41138; also always true.
        /// </summary>
        public virtual bool SaveCalibrationTableToFactory(int timeWaitResponse_ms = 1000)
        {
            ushort[] data = new ushort[1];
            data[0] = 41138;
            this.modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, 1, 1, data, timeWaitResponse_ms, 3);
            return true;
        }
        /// <summary>
        /// Unlike the other register-1 commands, this reports whether an answer arrived: true only
        /// when SendRequest returned non-null.
        /// </summary>
        public virtual bool SetTestDiods()
        {
            ushort[] data = new ushort[1];
            data[0] = 41122;
            return this.modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, 1, 1, data, 1000, 3) != null;
        }
        /// <summary>
        /// Writes 2 to holding register 0x123 (291). Returns true only if an answer came back.
        /// </summary>
        public virtual bool SetTestDiodsManual()
        {
            ushort addr = 0x123;
            ushort[] data = new ushort[1];
            data[0] = 2;
            return modbusTransport.SendRequest(MB_Functions.MB_WRITE_SINGLE_REGISTER, addr, 1, data, 1000, 3) != null;
        }
        /// <summary>
        /// Plain auto-properties with no initial values, so NAME_DEVICE is null and the counts are
        /// 0 until a derived class or caller sets them.
        /// </summary>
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
        /// Static and fixed at 0x100. Both GetId methods read this register.
        /// </summary>
        public static int ADDR_ID_DEVICE { get { return 0x100; } }
        /// <summary>
        /// NTC calibration access: the getter returns null and both setters return false in the
        /// base class.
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
    
        public virtual int GetSerialNum()
        {
            return 0;
        }
        /// <summary>
        /// Returns 0 for any address in the base class.
        /// </summary>
        public virtual int GetHoldingReg(ushort Addr)
        {
            return 0;
        }
        public virtual void SetSerialNum(uint SerialNum)
        {
        }
        public virtual void SetSerialNum(string SerialNum)
        {
        }
        /// <summary>
        /// Date getters use DateTime.MinValue as their default. GetDateTime leaves its ref
        /// TimeZoneOffset unchanged here.
        /// </summary>
        public virtual DateTime GetDateTimeProductionDevice()
        {
            return DateTime.MinValue;
        }
        public virtual void SetDateTimeProductionDevice(DateTime dateTime)
        {
        }
        public virtual DateTime GetDateTimeProductionPO()
        {
            return DateTime.MinValue;
        }
        public virtual DateTime GetDateTime(ref int TimeZoneOffset)
        {
            return DateTime.MinValue;
        }
        /// <summary>
        /// Settings are looked up by two identifier types, IvaIdUst and KakIdUst; both overloads
        /// return 0 in the base class.
        /// </summary>
        public virtual uint GetUst(IvaIdUst idUst)
        {
            return 0;
        }
        public virtual uint GetUst(KakIdUst idUst)
        {
            return 0;
        }
        public virtual uint GetPictureJournalCount()
        {
            return 0;
        }
        /// <summary>
        /// With both overloads present, a call with no arguments binds to this parameterless
        /// version under C# overload rules, not to the force overload with its default. An override
        /// meant for plain calls must target this one.
        /// </summary>
        public virtual uint[] GetSettingsForService()
        {
            return new uint[1];
        }
        /// <summary>
        /// Chosen only when force is passed explicitly.
        /// </summary>
        public virtual uint[] GetSettingsForService(bool force = false)
        {
            return new uint[1];
        }
        public virtual void ReadSettingsForServiceFromDevice()
        {
        }
        /// <summary>
        /// Same pairing as GetSettingsForService: GetSettings() binds to the parameterless
        /// overload.
        /// </summary>
        public virtual uint[] GetSettings()
        {
            return new uint[1];
        }
        public virtual uint[] GetSettings(bool force = false)
        {
            return new uint[1];
        }
        public virtual void ReadSettingsFromDevice()
        {
        }
        /// <summary>
        /// isAccessSettings defaults to true; the base version ignores both arguments and returns
        /// false.
        /// </summary>
        public virtual bool SetSettings(uint[] data, bool isAccessSettings = true)
        {
            return false;
        }
        /// <summary>
        /// The fast-settings overloads pair the same way, so GetFastSettings() binds here.
        /// </summary>
        public virtual uint[] GetFastSettings()
        {
            return new uint[1];
        }
        public virtual uint[] GetFastSettings(bool force = false)
        {
            return new uint[1];
        }
        public virtual void ReadFastSettingsFromDevice()
        {
        }
        /// <summary>
        /// Transport variants take the transport by ref and leave it unchanged in the base class. A
        /// call without force binds to this overload rather than the next one.
        /// </summary>
        public virtual uint[] GetFastSettings(ref ITransport serialPort, uint addrMb)
        {
            return new uint[1];
        }
        /// <summary>
        /// Chosen only when force is passed explicitly.
        /// </summary>
        public virtual uint[] GetFastSettings(ref ITransport serialPort, uint addrMb, bool force = false)
        {
            return new uint[1];
        }
        public virtual void ReadFastSettingsFromDevice(ref ITransport serialPort, uint addrMb)
        {
        }
        public virtual bool SetUst(KakIdUst idUst, uint val)
        {
            return false;
        }
        /// <summary>
        /// The name and comment setters return false in the base class, and the matching getters
        /// further down return an empty string.
        /// </summary>
        public virtual bool SetBluetothName(string val)
        {
            return false;
        }
        public virtual bool SetOrganizationName(string val)
        {
            return false;
        }
        public virtual bool SetObjectName(string val)
        {
            return false;
        }
        public virtual bool SetCaseName(string val)
        {
            return false;
        }
        public virtual bool SetComment(string val)
        {
            return false;
        }
        /// <summary>
        /// The password-based access and activation commands return false here; GetAccess and
        /// GetActivationStatus return null.
        /// </summary>
        public virtual bool SetAccess(ushort Pass)
        {
            return false;
        }
        public virtual bool SetActivation(ushort Pass)
        {
            return false;
        }
        public virtual bool RestartWithUpdate()
        {
            return false;
        }
        public virtual bool SetNewPassAccess(ushort Pass)
        {
            return false;
        }
        /// <summary>
        /// Nullable, so a missing status (null) is distinct from a status value of 0.
        /// </summary>
        public virtual byte? GetAccess()
        {
            return null;
        }
        public virtual byte? GetActivationStatus()
        {
            return null;
        }
        /// <summary>
        /// SynchTime ignores its time and zone arguments and returns false; ReadTime returns a
        /// one-byte array.
        /// </summary>
        public virtual bool SynchTime(DateTime dateTimelocal, TimeZoneInfo timeZone)
        {
            return false;
        }
        public virtual byte[] ReadTime()
        {
            return new byte[1];
        }
        public virtual bool[] GetSignalssSelfDiagnostic()
        {
            return new bool[1];
        }
        public virtual bool[] GetDI()
        {
            return new bool[1];
        }
        /// <summary>
        /// Returns a one-byte array whatever curr and count are.
        /// </summary>
        public virtual byte[] UpdatePixMatrix(short curr, short count)
        {
            return new byte[1];
        }
        public virtual float[] GetTminTa()
        {
            return new float[1];
        }
        public virtual bool[] GetDO()
        {
            return new bool[1];
        }
        public virtual int[] GetDiagnosticTimestamp()
        {
            return new int[1];
        }
        public virtual byte[] GetMaximetrTimestamp()
        {
            return new byte[1];
        }
        public virtual bool[] GetDiagnostic()
        {
            return new bool[1];
        }
        /// <summary>
        /// The output and flag setters do nothing in the base class.
        /// </summary>
        public virtual void SetDo(int numDo, bool val)
        {
        }
        public virtual bool GetProcessPuskOscill()
        {
            return false;
        }
        public virtual bool[] GetPO()
        {
            return new bool[1];
        }
        public virtual bool[] GetPOOsc()
        {
            return new bool[1];
        }
        public virtual bool[] GetFlagOscPO()
        {
            return new bool[1];
        }
        public virtual byte[] GetMaskFlagOscPO()
        {
            return new byte[1];
        }
        public virtual bool[] GetFlagPO()
        {
            return new bool[1];
        }
        public virtual byte[] GetMaskFlagPO()
        {
            return new byte[1];
        }
        public virtual void SetPoFlag(int numDo, bool val)
        {
        }
        /// <summary>
        /// maskEdit and maskVal arrive as a pair; the base version ignores both.
        /// </summary>
        public virtual void SetPoFlags(bool[] maskEdit, bool[] maskVal)
        {
        }
        public virtual void SetOscPoFlag(int numDo, bool val)
        {
        }
        public virtual void SetOscPoFlags(bool[] maskEdit, bool[] maskVal)
        {
        }
        /// <summary>
        /// Returns null rather than an empty object or list, so callers must check for null before
        /// use.
        /// </summary>
        public virtual Maximetr GetMaximetr(int numMaxim)
        {
            return null;
        }
        public virtual List<Maximetr> GetMaximetrs()
        {
            return null;
        }
        /// <summary>
        /// The baseAddr overloads of the primary and secondary readings return 0 for any channel
        /// and address.
        /// </summary>
        public virtual float GetAOSSecondary(int numAos, int baseAddr)
        {
            return 0;
        }
        public virtual float[] GetAOSPowerSecondary()
        {
            return new float[1];
        }
        public virtual float GetAOSPrimary(int numAos, int baseAddr)
        {
            return 0;
        }
        public virtual float[] GetAOSPowerPrimary()
        {
            return new float[1];
        }
        public virtual float GetAOSFreqPrimary()
        {
            return 0;
        }
        /// <summary>
        /// Coefficient getters return 0 and all coefficient and range setters return false in the
        /// base class.
        /// </summary>
        public virtual float GetKoef(int numAos)
        {
            return 0;
        }
        public virtual bool SetKoef(int numAos, float val)
        {
            return false;
        }
        public virtual bool SetKoefT(int numAos, float val)
        {
            return false;
        }
        public virtual bool SetKoefTransformT(int numAos, float val)
        {
            return false;
        }
        public virtual float GetKoefGarmonic(int numAos)
        {
            return 0;
        }
        public virtual bool SetKoefGarmonic(int numAos, float val, int numGarmonic = 0)
        {
            return false;
        }
        public virtual bool SetLeftGranRange(int numAos, int numRange, float val)
        {
            return false;
        }
        public virtual bool SetKoefKRange(int numAos, int numRange, float val)
        {
            return false;
        }
        public virtual bool SetKoefBRange(int numAos, int numRange, float val)
        {
            return false;
        }
        public virtual float GetAdcChanelNumGarmonic(int numAos, int numGarmonic)
        {
            return 0;
        }
        /// <summary>
        /// USB and RS-485 settings exchanges default to one-byte arrays; SetSettingsRs485Usb
        /// ignores the settings passed in.
        /// </summary>
        public virtual byte[] GetSettingsUsb()
        {
            return new byte[1];
        }
        public virtual byte[] SetSettingsRs485Usb(byte[] settings)
        {
            return new byte[1];
        }
        /// <summary>
        /// Firmware and self-test checks return false; their status getters return one-byte arrays.
        /// </summary>
        public virtual bool checkIsFirmware()
        {
            return false;
        }
        public virtual bool checkIsFirmwareForTest(int timeWaitResponse_ms)
        {
            return false;
        }
        public virtual bool SetTestWd()
        {
            return false;
        }
        public virtual byte[] GetSostTestWd()
        {
            return new byte[1];
        }
        public virtual bool SetTestKeyboard(byte timeoutTest = 0)
        {
            return false;
        }
        public virtual byte[] GetSostTestKb()
        {
            return new byte[1];
        }
        public virtual byte[] get4toto()
        {
            return new byte[1];
        }
        public virtual byte[] GetDevInfo(byte[] listParam)
        {
            return new byte[1];
        }
        public virtual bool RebootToBootloader()
        {
            return false;
        }
        public virtual bool SetSostDiods(int Sost)
        {
            return false;
        }
        public virtual bool SetSostDiod(int Sost, int numSign)
        {
            return false;
        }
        public virtual bool SetSostBlinkers(int Sost)
        {
            return false;
        }
        public virtual bool SetSostBlinkers(int numBlinker, int Sost)
        {
            return false;
        }
        /// <summary>
        /// File operations: OpenFileInf returns null and the block and file methods return one-byte
        /// arrays, ignoring id, offset and length.
        /// </summary>
        public virtual FileInfomations OpenFileInf(byte typeOpen, string pathFile)
        {
            return null;
        }
        public virtual bool PuskOscill()
        {
            return false;
        }
        public virtual bool ResetMaxim()
        {
            return false;
        }
        public virtual bool RestartDevice()
        {
            return false;
        }
        public virtual bool DeleteAllOscill()
        {
            return false;
        }
        public virtual bool SaveTableCalibr()
        {
            return false;
        }
        public virtual bool RecoveryFactoryTableCalibr()
        {
            return false;
        }
        public virtual bool RecoveryDefaultUst()
        {
            return false;
        }
        /// <summary>
        /// Returns null for the snapshot count, and the list getters return null rather than empty
        /// lists.
        /// </summary>
        public virtual ushort? ReadCountTermoSnapShot()
        {
            return null;
        }
        public virtual System.Collections.Generic.List<TermoSnapShotInfomations> GetListTermoSnapShot(ushort count, ushort idxBaseOscil)
        {
            return null;
        }
        public virtual System.Collections.Generic.List<TermoSnapShotInfomations> GetListTermoSnapShotVer2(ushort count, ushort idxBaseOscil)
        {
            return null;
        }
        public virtual byte[] OpenFile(byte typeOpen, string pathFile)
        {
            return new byte[1];
        }
        public virtual byte[] CloseFile(byte id)
        {
            return new byte[1];
        }
        public virtual byte[] GetFirmWareSlot()
        {
            return new byte[1];
        }
        public virtual byte[] GetBlockFile(byte id, int offset, byte lenghtData)
        {
            return new byte[1];
        }
        public virtual byte[] GetFile(FileInfomations inf)
        {
            return new byte[1];
        }
        public virtual byte[] SetBlockFile(byte id, int offset, byte[] Data, int lenghtData)
        {
            return new byte[1];
        }
        /// <summary>
        /// Configuration files can arrive as a stream or as bytes; both overloads return false
        /// here.
        /// </summary>
        public virtual bool SetFileConfiguration(System.IO.FileStream fileFk)
        {
            return false;
        }
        public virtual bool SetFileConfiguration(byte[] fileFk)
        {
            return false;
        }
        public virtual byte[] ApplyFileConfig(byte typeApply = 0)
        {
            return new byte[1];
        }
        public virtual bool SetModeTestCan()
        {
            return false;
        }
        public virtual bool SetSpeedTestCan(ushort numSpeed)
        {
            return false;
        }
        public virtual bool ResetModeTestCan()
        {
            return false;
        }
        /// <summary>
        /// No initial value, so both observable collections are null until something assigns them.
        /// </summary>
        public virtual ObservableCollection<uint> SettingsObservable { get; set; }
        public virtual ObservableCollection<uint> FastSettingsObservable { get; set; }
        public virtual string GetBluetothName()
        {
            return "";
        }
        public virtual string GetOrganizationName()
        {
            return "";
        }
        public virtual string GetObjectName()
        {
            return "";
        }
        public virtual string GetCaseName()
        {
            return "";
        }
        public virtual string GetComment()
        {
            return "";
        }
        /// <summary>
        /// GetDeviceData returns null, and GetDeviceDataFromBuff ignores its buffers, transport and
        /// address.
        /// </summary>
        public virtual DevData GetDeviceData()
        {
            return null;
        }
        public virtual DevData GetDeviceDataFromBuff(byte[] buff, byte[] buff1, byte[] buffSign, ITransport transport, uint addrMb)
        {
            return null;
        }
        public virtual bool SaveSettings(bool isAccessSettings = true)
        {
            return false;
        }
        public virtual bool ApplyUst()
        {
            return false;
        }
        public virtual bool RestoreUst()
        {
            return false;
        }
        public virtual bool[] GetPO_BT()
        {
            return new bool[1];
        }
        public virtual bool SaveCurrTermoSnapshot()
        {
            return false;
        }
        public virtual bool EraseAllTermoSnapshot()
        {
            return false;
        }
        /// <summary>
        /// Warning and alert timestamps default to DateTime.MinValue.
        /// </summary>
        public virtual DateTime GetDateTimeWarrningSet()
        {
            return DateTime.MinValue;
        }
        public virtual DateTime GetDateTimeWarrningReset()
        {
            return DateTime.MinValue;
        }
        public virtual DateTime GetDateTimeAlertSet()
        {
            return DateTime.MinValue;
        }
        public virtual DateTime GetDateTimeAlertReset()
        {
            return DateTime.MinValue;
        }
        /// <summary>
        /// Work hours are nullable and default to null; work seconds default to 0.
        /// </summary>
        public virtual uint? GetDeviceWorkHours()
        {
            return null;
        }
        public virtual uint GetDeviceWorkSeconds()
        {
            return 0;
        }
        /// <summary>
        /// Journal getters return null, and the ref journal lists and pixel arrays passed in are
        /// left untouched.
        /// </summary>
        public virtual JournalListInformation GetJournal(ushort typeJounal)
        {
            return null;
        }
        public virtual JournalListInformation GetJournalAppend(ref JournalListInformation journalList, int TimeZoneOffset, int ver)
        {
            return null;
        }
        public virtual ulong GetSnapInfo(ushort SnapId, int TimeZoneOffset, int ver)
        {
            return 0;
        }
        public virtual JournalListInformation GetPictureJournalAppend(ref bool[] GetNonResetPix, ref bool[] GetActivePix, ref JournalListInformation journalList, int TimeZoneOffset, int ver)
        {
            return null;
        }
        public virtual JournalListInformation GetPictureJournalAppendLite(ref bool[] GetNonResetPix, ref bool[] GetActivePix, ref JournalListInformation journalList, int TimeZoneOffset, int ver)
        {
            return null;
        }
        public virtual uint GetJournalMaxCount()
        {
            return 0;
        }
        public virtual bool[] UpdatePixMatrixInfo(ref bool[] GetNonResetPix, ref bool[] GetActivePix, short curBase, short curCount)
        {
            return new bool[1];
        }
        /// <summary>
        /// Returns nothing; baseNom and resultList keep whatever the caller passed in.
        /// </summary>
        public virtual void GetJournalRecs(ref short? baseNom, short countReq, ref bool[] GetNonResetPix, ref bool[] GetActivePix, ref JournalListInformation resultList, int TimeZoneOffset, int ver)
        {
        }
        public virtual byte[] GetSnapCount(ref ushort countCommon, ref ushort countNew)
        {
            return new byte[1];
        }
        public virtual uint GetPictureJournalMaxCountLite(ref bool[] GetNonResetPix, ref bool[] GetActivePix, ref JournalListInformation resultList, int TimeZoneOffset, int ver)
        {
            return 0;
        }
        public virtual uint GetPictureJournalMaxCount(ref bool[] GetNonResetPix, ref bool[] GetActivePix, ref JournalListInformation resultList, int TimeZoneOffset, int ver)
        {
            return 0;
        }
        public virtual bool RebootDevice()
        {
            return false;
        }
        public virtual bool SetFileCalib(FileStream fileFk)
        {
            return false;
        }
        public virtual bool GetFileCalib(ref FileStream fileFk)
        {
            return false;
        }
        public virtual byte[] GetFileSnap(string filename)
        {
            return new byte[1];
        }
        public virtual bool GetFileRecSound(ref FileStream fileFk)
        {
            return false;
        }
        public virtual bool StartRecord()
        {
            return false;
        }
        public virtual bool ResetMaximetr()
        {
            return false;
        }
        public virtual bool StopRecord()
        {
            return false;
        }
        public virtual bool? GetStatusRecSound()
        {
            return null;
        }
        public virtual bool FormatDevice()
        {
            return false;
        }
        /// <summary>
        /// C# requires an out parameter to be assigned, so bytes is set to null before returning
        /// false.
        /// </summary>
        public virtual bool GetFileJournalMessage(out byte[] bytes)
        {
            bytes = null;
            return false;
        }
        public virtual uint GetLastTimeFileJournal()
        {
            return 0;
        }
        /// <summary>
        /// Same as above: bytes is set to null and num is ignored.
        /// </summary>
        public virtual bool GetNewElRecords(out byte[] bytes, int num)
        {
            bytes = null;
            return false;
        }
        public virtual byte[] GetFileWithOffset(FileInfomations inf, int offset)
        {
            return new byte[1];
        }
        public virtual byte[] GetHeaderFileSnap(string filename)
        {
            return new byte[1];
        }
        /// <summary>
        /// IvaIdUst counterpart of the KakIdUst setter above; both return false in the base class.
        /// </summary>
        public virtual bool SetUst(IvaIdUst idUst, uint val)
        {
            return false;
        }
        /// <summary>
        /// The oscillogram count and list both return null in the base class.
        /// </summary>
        public virtual ushort? ReadCountOscill()
        {
            return null;
        }
        public virtual List<OscillInfomations> GetOscillsList(ushort count, ushort idxBaseOscil)
        {
            return null;
        }
        /// <summary>
        /// Returns a one-byte array in the base class.
        /// </summary>
        public virtual byte[] GetSettingsRs485()
        {
            return new byte[1];
        }
    }
}
