/*
 * Shows a device's settings on a WPF settings page as ModelSetting objects, one per slot of the
 * device's settings array, and moves values between them and the Modbus memory map or, offline,
 * the cached Zalsaria.Global.allUstValue array. Init creates each setting once and hooks it to
 * ModelChangedEventHandler, which marks the page as needing a save. UpdateSetting calls Init,
 * reads the whole array, copies each entry into its setting by Id, loads the text names and then
 * clears that mark. Text names go through password-checked setters that write to the device on a
 * worker task, while the Set… methods only refresh the display. SaveSetting calls ApplyUst or
 * RestoreUst and then reloads, and several flags are mirrored into Zalsaria.Global for other code
 * to read.
 */
namespace Zalsaria.ModelView
{
    using global::Modbus.ModbusClient;
    using global::Modbus.Utility;
    using Convert = System.Convert;
    using KakIdUst = global::Modbus.MemoryMap.MemoryMapDevice.KakIdUst;
    using Zalsaria.Views;
    using System;
    using System.ComponentModel;
    using System.Security.Policy;
    using System.Threading.Tasks;
    using System.Timers;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;

    public class ZalsariaSettingsViewModel : BaseModelView, Zalsaria.ModelView.ISettingsModelView
    {
        /// <summary>
        /// Parent view model, set only by SetMvCommon. While it is null, the text-name access
        /// checks yield false whenever authorization would be needed.
        /// </summary>
        private ZalsariaModelView ZalsariaModelView;
        /// <summary>
        /// Returns the shared Zalsaria.Global.Ntc instance, not a per-view-model copy. Init binds
        /// its settings to ModelChangedEventHandler and UpdateSetting fills it from the same
        /// settings array.
        /// </summary>
        public Zalsaria.Model.NtcUiState Ntc => Zalsaria.Global.Ntc;
        private bool flagFWUpper450 = false;
        private bool flagFWUpper455 = false;
        private bool flagFWUpper470 = false;
        /// <summary>
        /// Last settings array read in UpdateSetting, indexed by each ModelSetting's Id. It stays
        /// null until the first read that returns an array.
        /// </summary>
        private uint[] allUstValue;
        /// <summary>
        /// Each firmware flag setter stores the value locally and copies it into Zalsaria.Global so
        /// code outside this view model can read it. It then raises both notification kinds, so
        /// bindings on either path refresh.
        /// </summary>
        public bool FlagFWUpper450
        {
            get => flagFWUpper450;
            set
            {
                this.flagFWUpper450 = value;
                Zalsaria.Global.FlagFWUpper450 = value;
                NotifyPropertyChanged("FlagFWUpper450");
                NotifyPropertyChangedNew("FlagFWUpper450");
            }
        }

        public bool FlagFWUpper455
        {
            get => flagFWUpper455;
            set
            {
                this.flagFWUpper455 = value;
                Zalsaria.Global.FlagFWUpper455 = value;
                NotifyPropertyChanged("FlagFWUpper455");
                NotifyPropertyChangedNew("FlagFWUpper455");
            }
        }

        public bool FlagFWUpper470
        {
            get => flagFWUpper470;
            set
            {
                this.flagFWUpper470 = value;
                Zalsaria.Global.FlagFWUpper470 = value;
                NotifyPropertyChanged("FlagFWUpper470");
                NotifyPropertyChangedNew("FlagFWUpper470");
            }
        }

        /// <summary>
        /// Read from Global on every get. A binding sees a new value only when a change
        /// notification for this name arrives, for example one forwarded from NotifierStatic in the
        /// constructor.
        /// </summary>
        public bool FwHasDtPixMaps => Zalsaria.Global.FwHasDtPixMaps;

        public ZalsariaSettingsViewModel()
        {
            // Init can return without creating any setting when the serial port is closed and
            // offline mode is off. UpdateSetting calls Init again, so the settings are created on
            // a later refresh.
            Init();
            // Re-raises every static notification under its own property name. Bindings to members
            // that read Global, such as Ntc or FwHasDtPixMaps, then re-read them.
            Zalsaria.Model.NotifierStatic.PropertyChanged += (s, e) => NotifyPropertyChanged(e.PropertyName);
        }

        private System.Windows.Media.Brush _AOSColor = System.Windows.Media.Brushes.White;
        /// <summary>
        /// Calls NotifyPropertyChanged after SetProperty, so the AOSColor notification is raised
        /// even when SetProperty raises one of its own.
        /// </summary>
        public System.Windows.Media.Brush AOSColor { get => _AOSColor; set { SetProperty(ref _AOSColor, value); NotifyPropertyChanged("AOSColor"); } }

        /// <summary>
        /// Parses VersionPo as a 16-bit number on every read. For example, "498" allows the change
        /// and "497" does not.
        /// </summary>
        public bool IsCanChangeNameNet => Convert.ToInt16(Zalsaria.Global.VersionPo) >= 498;

        /// <summary>
        /// Builds every ModelSetting that is still null and subscribes it to
        /// ModelChangedEventHandler. Because of the null checks, the repeated calls from
        /// UpdateSetting create and subscribe each setting only once. Online, every call also
        /// re-reads the production date, serial number and firmware version, then recomputes the
        /// firmware flags from that version.
        /// </summary>
        private void Init()
        {
            // The single & evaluates both operands. The method stops only when the port is closed
            // and offline mode is off, so offline mode continues with no open port.
            if (!Zalsaria.Global.modbusClient.GetMemMap().modbusTransport.SerialIsOpen() & !Zalsaria.Global.isOfflineMode)
                return;
            if (this.AddresMb == null)
            {
                // Each setting gets the id of its slot in the settings array and an initial value
                // of 0. It also gets a name, which ModelChangedEventHandler re-announces as the
                // changed property.
                this.AddresMb = new Zalsaria.Model.ModelSetting((int)KakIdUst.IVA_ID_SET_address, "AddresMb", 0);
                this.AddresMb.PropertyChanged += new PropertyChangedEventHandler(ModelChangedEventHandler);  
            }
            if (this.SpeedMb == null)
            {
                this.SpeedMb = new Zalsaria.Model.ModelSetting((int)KakIdUst.IVA_ID_SET_speed, "SpeedMb", 0);
                this.SpeedMb.PropertyChanged += new PropertyChangedEventHandler(ModelChangedEventHandler);  
            } 
            if (this.Parity == null)
            {
                this.Parity = new Zalsaria.Model.ModelSetting((int)KakIdUst.IVA_ID_SET_parity, "Parity", 0);
                this.Parity.PropertyChanged += new PropertyChangedEventHandler(ModelChangedEventHandler);  
            } 
            if (this.StopBits == null)
            {
                this.StopBits = new Zalsaria.Model.ModelSetting((int)KakIdUst.IVA_ID_SET_stopbits, "StopBits", 0);
                this.StopBits.PropertyChanged += new PropertyChangedEventHandler(ModelChangedEventHandler);  
            }
            if (this.CorrectionMode == null)
            {
                // Uses a literal id instead of a KakIdUst member. UpdateSetting indexes the array
                // with it in the same way as the others, and AlertDelay and Tust below do the
                // same.
                this.CorrectionMode = new Zalsaria.Model.ModelSetting(160, "CorrectionMode", 0);
                this.CorrectionMode.PropertyChanged += new PropertyChangedEventHandler(ModelChangedEventHandler);  
            } 
            if (this.AdmissibleTemp == null)
            {
                this.AdmissibleTemp = new Zalsaria.Model.ModelSetting((int)KakIdUst.AVE_ID_SET_admissibleTemp, "AdmissibleTemp", 0);
                this.AdmissibleTemp.PropertyChanged += new PropertyChangedEventHandler(ModelChangedEventHandler);  
            }
            if (this.AdmissibleTempStage2 == null)
            {
                this.AdmissibleTempStage2 = new Zalsaria.Model.ModelSetting((int)KakIdUst.AVE_ID_SET_admissibleTempStage2, "AdmissibleTempStage2", 0);
                this.AdmissibleTempStage2.PropertyChanged += new PropertyChangedEventHandler(ModelChangedEventHandler);
            } 
            if (this.MeasureUnit == null)
            {
                this.MeasureUnit = new Zalsaria.Model.ModelSetting((int)KakIdUst.AVE_ID_SET_measureUnit, "MeasureUnit", 0);
                this.MeasureUnit.PropertyChanged += new PropertyChangedEventHandler(ModelChangedEventHandler);  
                // MeasureUnit gets a second handler that rescales WarrningLevel and AlertLevel
                // when the unit changes. Both are created further down. The handler does not touch
                // them on its first call, because oldMeasure is still -1.
                this.MeasureUnit.PropertyChanged += new PropertyChangedEventHandler(MeasureUnit_PropertyChanged); 
            }
            if (this.WarrningLevel == null)
            {
                this.WarrningLevel = new Zalsaria.Model.ModelSetting((int)KakIdUst.AVE_ID_SET_warrningLevel, "WarrningLevel", 0);
                this.WarrningLevel.PropertyChanged += new PropertyChangedEventHandler(ModelChangedEventHandler);  
            }
            if (this.WarrningDelay == null)
            {
                this.WarrningDelay = new Zalsaria.Model.ModelSetting((int)KakIdUst.AVE_ID_SET_warrningDelay, "WarrningDelay", 0);
                this.WarrningDelay.PropertyChanged += new PropertyChangedEventHandler(ModelChangedEventHandler);  
            }
            if (this.WarrningDelayStage2 == null)
            {
                this.WarrningDelayStage2 = new Zalsaria.Model.ModelSetting((int)KakIdUst.AVE_ID_SET_warrningDelayStage2, "WarrningDelayStage2", 0);
                this.WarrningDelayStage2.PropertyChanged += new PropertyChangedEventHandler(ModelChangedEventHandler);
            } 
            if (this.WarrningReturn == null)
            {
                this.WarrningReturn = new Zalsaria.Model.ModelSetting((int)KakIdUst.AVE_ID_SET_SYS_warringReturnProcent, "WarrningReturn", 0);
                this.WarrningReturn.PropertyChanged += new PropertyChangedEventHandler(ModelChangedEventHandler);  
            }
            if (this.AlertLevel == null)
            {
                this.AlertLevel = new Zalsaria.Model.ModelSetting((int)KakIdUst.AVE_ID_SET_alertLevel, "AlertLevel", 0);
                this.AlertLevel.PropertyChanged += new PropertyChangedEventHandler(ModelChangedEventHandler);  
            }
            if (this.AlertDelay == null)
            {
                this.AlertDelay = new Zalsaria.Model.ModelSetting(157, "AlertDelay", 0);
                this.AlertDelay.PropertyChanged += new PropertyChangedEventHandler(ModelChangedEventHandler);  
            }
            if (this.AlertReturn == null)
            {
                this.AlertReturn = new Zalsaria.Model.ModelSetting((int)KakIdUst.AVE_ID_SET_SYS_alertReturnProcent, "AlertReturn", 0);
                this.AlertReturn.PropertyChanged += new PropertyChangedEventHandler(ModelChangedEventHandler);  
            } 
            // Device identity is read only online. Offline, VersionPo keeps whatever Global
            // already holds, and the flags below are computed from that value.
            if (!Zalsaria.Global.isOfflineMode)
            {
                Zalsaria.Global.TProductionDevice_ = Zalsaria.Global.modbusClient.GetMemMap().GetDateTimeProductionDevice();
                // The null-conditional operator leaves SerialNumber null when no DeviceData is
                // loaded.
                Zalsaria.Global.SerialNumber = Zalsaria.Global.DeviceData?.SerialNum.ToString();  
                Zalsaria.Global.VersionPo = Zalsaria.Global.modbusClient.GetMemMap().GetVersionPORev();
                Zalsaria.Global.EnsureDeviceVersion();
            }
            // An empty version leaves all three flags as they were. The 450 and 470 checks are
            // strict, while the 455 check is inclusive. So "455" sets the 450 and 455 flags and
            // clears the 470 flag, while "450" clears all three.
            if (Zalsaria.Global.VersionPo != "")
            {
                if (Convert.ToInt16(Zalsaria.Global.VersionPo) > 470)
                {
                    FlagFWUpper470 = true;
                }
                else FlagFWUpper470 = false;
                if (Convert.ToInt16(Zalsaria.Global.VersionPo) > 450)
                {
                    FlagFWUpper450 = true;
                }
                else FlagFWUpper450 = false;
                if (Convert.ToInt16(Zalsaria.Global.VersionPo) >= 455)
                {
                    FlagFWUpper455 = true;
                }
                else
                    FlagFWUpper455 = false;
            }
            // Each digital-output setting is wired the same way as those above, with += on the
            // method group instead of an explicit PropertyChangedEventHandler.
            if (this.DO1Mode == null)
            {
                this.DO1Mode = new Zalsaria.Model.ModelSetting((int)KakIdUst.KAK_ID_SET_DO1_RESULT_ACTION_0341, "DO1Mode", 0);
                this.DO1Mode.PropertyChanged += ModelChangedEventHandler;
            }
            if (this.DO2Mode == null)
            {
                this.DO2Mode = new Zalsaria.Model.ModelSetting((int)KakIdUst.KAK_ID_SET_DO2_RESULT_ACTION_0342, "DO2Mode", 0);
                this.DO2Mode.PropertyChanged += ModelChangedEventHandler;
            }
            if (this.DO1inverse == null)
            {
                this.DO1inverse = new Zalsaria.Model.ModelSetting((int)KakIdUst.KAK_ID_SET_DO1inverse, "DO1inverse", 0);
                this.DO1inverse.PropertyChanged += ModelChangedEventHandler;
            }
            if (this.DO2inverse == null)
            {
                this.DO2inverse = new Zalsaria.Model.ModelSetting((int)KakIdUst.KAK_ID_SET_DO2inverse, "DO2inverse", 0);
                this.DO2inverse.PropertyChanged += ModelChangedEventHandler;
            }
            if (this.DOmode1 == null)
            {
                this.DOmode1 = new Zalsaria.Model.ModelSetting((int)KakIdUst.KAK_ID_SET_DOmode1, "DOmode1", 0);
                this.DOmode1.PropertyChanged += ModelChangedEventHandler;
            }
            if (this.DOmode2 == null)
            {
                this.DOmode2 = new Zalsaria.Model.ModelSetting((int)KakIdUst.KAK_ID_SET_DOmode2, "DOmode2", 0);
                this.DOmode2.PropertyChanged += ModelChangedEventHandler;
            }
            // This call runs on every Init. The settings around it are each guarded by a null
            // check.
            this.Ntc.BindDeviceSettings(ModelChangedEventHandler);
            if (this.Tust == null)
            {
                this.Tust = new Zalsaria.Model.ModelSetting(39, "Tust", 0);
                this.Tust.PropertyChanged += new PropertyChangedEventHandler(ModelChangedEventHandler);  
            }
            // Built on the same id as DO1Mode, and DO2_RESULT_ACTION_0342 on the same id as
            // DO2Mode. Each pair therefore shows the same array entry after UpdateSetting.
            if (this.DO1_RESULT_ACTION_0341 == null)
            {
                this.DO1_RESULT_ACTION_0341 = new Zalsaria.Model.ModelSetting((int)KakIdUst.KAK_ID_SET_DO1_RESULT_ACTION_0341, "DO1_RESULT_ACTION_0341", 0);
                this.DO1_RESULT_ACTION_0341.PropertyChanged += new PropertyChangedEventHandler(ModelChangedEventHandler);  
            }
            if (this.DO2_RESULT_ACTION_0342 == null)
            {
                this.DO2_RESULT_ACTION_0342 = new Zalsaria.Model.ModelSetting((int)KakIdUst.KAK_ID_SET_DO2_RESULT_ACTION_0342, "DO2_RESULT_ACTION_0342", 0);
                this.DO2_RESULT_ACTION_0342.PropertyChanged += new PropertyChangedEventHandler(ModelChangedEventHandler);  
             }  
            // The settings ending in 101 follow the same create-once, subscribe-once pattern.
            // UpdateSetting loads them one for one from the array.
            if (this.prot101 == null)
            {
                this.prot101 = new Zalsaria.Model.ModelSetting((int)KakIdUst.KAK_ID_SET_prot101, "prot101", 0);
                this.prot101.PropertyChanged += new PropertyChangedEventHandler(ModelChangedEventHandler);  
            }
            if (this.chAd101 == null)
            {
                this.chAd101 = new Zalsaria.Model.ModelSetting((int)KakIdUst.KAK_ID_SET_chAd101, "chAd101", 0);
                this.chAd101.PropertyChanged += new PropertyChangedEventHandler(ModelChangedEventHandler);  
            }
            if (this.asduAd101 == null)
            {
                this.asduAd101 = new Zalsaria.Model.ModelSetting((int)KakIdUst.KAK_ID_SET_asduAd101, "asduAd101", 0);
                this.asduAd101.PropertyChanged += new PropertyChangedEventHandler(ModelChangedEventHandler);  
            }
            if (this.chL101 == null)
            {
                this.chL101 = new Zalsaria.Model.ModelSetting((int)KakIdUst.KAK_ID_SET_chL101, "chL101", 0);
                this.chL101.PropertyChanged += new PropertyChangedEventHandler(ModelChangedEventHandler);  
            }
            if (this.asduL101 == null)
            {
                this.asduL101 = new Zalsaria.Model.ModelSetting((int)KakIdUst.KAK_ID_SET_asduL101, "asduL101", 0);
                this.asduL101.PropertyChanged += new PropertyChangedEventHandler(ModelChangedEventHandler);  
            }
            if (this.cotL101 == null)
            {
                this.cotL101 = new Zalsaria.Model.ModelSetting((int)KakIdUst.KAK_ID_SET_cotL101, "cotL101", 0);
                this.cotL101.PropertyChanged += new PropertyChangedEventHandler(ModelChangedEventHandler);  
            }
            if (this.ioaL101 == null)
            {
                this.ioaL101 = new Zalsaria.Model.ModelSetting((int)KakIdUst.KAK_ID_SET_ioaL101, "ioaL101", 0);
                this.ioaL101.PropertyChanged += new PropertyChangedEventHandler(ModelChangedEventHandler);  
            }
            if (this.acceptTimeout101 == null)
            {
                this.acceptTimeout101 = new Zalsaria.Model.ModelSetting((int)KakIdUst.KAK_ID_SET_acceptTimeout101, "acceptTimeout101", 0);
                this.acceptTimeout101.PropertyChanged += new PropertyChangedEventHandler(ModelChangedEventHandler);  
            }
            if (this.repeatTimeout101 == null)
            {
                this.repeatTimeout101 = new Zalsaria.Model.ModelSetting((int)KakIdUst.KAK_ID_SET_repeatTimeout101, "repeatTimeout101", 0);
                this.repeatTimeout101.PropertyChanged += new PropertyChangedEventHandler(ModelChangedEventHandler);  
            }
            if (this.ACK101 == null)
            {
                this.ACK101 = new Zalsaria.Model.ModelSetting((int)KakIdUst.KAK_ID_SET_ACK101, "ACK101", 0);
                this.ACK101.PropertyChanged += new PropertyChangedEventHandler(ModelChangedEventHandler);  
            }
            if (this.linkTimeout101 == null)
            {
                this.linkTimeout101 = new Zalsaria.Model.ModelSetting((int)KakIdUst.KAK_ID_SET_linkTimeout101, "linkTimeout101", 0);
                this.linkTimeout101.PropertyChanged += new PropertyChangedEventHandler(ModelChangedEventHandler);  
            }
            if (this.spontaneous101 == null)
            {
                this.spontaneous101 = new Zalsaria.Model.ModelSetting((int)KakIdUst.KAK_ID_SET_spontaneous101, "spontaneous101", 0);
                this.spontaneous101.PropertyChanged += new PropertyChangedEventHandler(ModelChangedEventHandler);  
            }
            if (this.backgroungPeriodSec101 == null)
            {
                this.backgroungPeriodSec101 = new Zalsaria.Model.ModelSetting((int)KakIdUst.KAK_ID_SET_backgroungPeriodSec101, "backgroungPeriodSec101", 0);
                this.backgroungPeriodSec101.PropertyChanged += new PropertyChangedEventHandler(ModelChangedEventHandler);  
            }
            if (this.timeSyncPeriodSec101 == null)
            {
                this.timeSyncPeriodSec101 = new Zalsaria.Model.ModelSetting((int)KakIdUst.KAK_ID_SET_timeSyncPeriodSec101, "timeSyncPeriodSec101", 0);
                this.timeSyncPeriodSec101.PropertyChanged += new PropertyChangedEventHandler(ModelChangedEventHandler);  
            }
            if (this.clearbuff101 == null)
            {
                this.clearbuff101 = new Zalsaria.Model.ModelSetting((int)KakIdUst.KAK_ID_SET_clearbuff101, "clearbuff101", 0);
                this.clearbuff101.PropertyChanged += new PropertyChangedEventHandler(ModelChangedEventHandler);
            }
            if (this.timezone101 == null)
            {
                this.timezone101 = new Zalsaria.Model.ModelSetting((int)KakIdUst.KAK_ID_SET_timezone101, "timezone101", 0);
                this.timezone101.PropertyChanged += new PropertyChangedEventHandler(ModelChangedEventHandler);
            }
        }

        /// <summary>
        /// Unit seen on the last MeasureUnit notification. The value -1 means none has been
        /// recorded yet, so the first notification only stores the unit and converts nothing.
        /// </summary>
        int oldMeasure = -1;
        /// <summary>
        /// Rescales the warning and alert levels in place when the unit switches. Unit 1 applies (x
        /// - 32) * 5 / 9, so 212 becomes 100. Unit 2 applies x * 9 / 5 + 32, so 100 becomes 212.
        /// The arithmetic is integer and truncates: 37 gives 333 / 5 = 66, plus 32, which is 98.
        /// Any other unit converts nothing but is still recorded.
        /// </summary>
        private void MeasureUnit_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            uint mu = this.MeasureUnit.Value;
            // A repeated notification with an unchanged unit converts nothing, so several events
            // for one value do not compound the conversion.
            if (oldMeasure != -1 && oldMeasure != mu)
            {
                if (mu == 1)
                {
                    WarrningLevel.UIntActualValue = (WarrningLevel.UIntActualValue - 32) * 5 / 9; 
                    AlertLevel.UIntActualValue = (AlertLevel.UIntActualValue - 32) * 5 / 9;  
                }
                else if (mu == 2)
                {
                    WarrningLevel.UIntActualValue = (WarrningLevel.UIntActualValue) * 9 / 5 + 32;
                    AlertLevel.UIntActualValue = (AlertLevel.UIntActualValue) * 9 / 5 + 32; 
                }  
            }
            // Recorded even when no conversion ran, so the next change is measured against the
            // current unit.
            oldMeasure = (int)mu;
        }

        /// <summary>
        /// Replacing a whole ModelSetting object goes through SetProperty. Edits to the value
        /// inside an existing object reach the page through ModelChangedEventHandler, which Init
        /// wires up.
        /// </summary>
        private Zalsaria.Model.ModelSetting _alertReturn;
        public Zalsaria.Model.ModelSetting AlertReturn { get => _alertReturn; set => SetProperty(ref _alertReturn, value); }

        private Zalsaria.Model.ModelSetting _alertDelay;
        public Zalsaria.Model.ModelSetting AlertDelay { get => _alertDelay; set => SetProperty(ref _alertDelay, value); }

        private Zalsaria.Model.ModelSetting _alertLevel;
        public Zalsaria.Model.ModelSetting AlertLevel { get => _alertLevel; set => SetProperty(ref _alertLevel, value); }

        private Zalsaria.Model.ModelSetting _warrningReturn;
        public Zalsaria.Model.ModelSetting WarrningReturn { get => _warrningReturn; set => SetProperty(ref _warrningReturn, value); }

        private Zalsaria.Model.ModelSetting _warrningDelay;
        public Zalsaria.Model.ModelSetting WarrningDelay { get => _warrningDelay; set => SetProperty(ref _warrningDelay, value); }

        private Zalsaria.Model.ModelSetting _warrningDelayStage2;
        public Zalsaria.Model.ModelSetting WarrningDelayStage2 { get => _warrningDelayStage2; set => SetProperty(ref _warrningDelayStage2, value); }

        private Zalsaria.Model.ModelSetting _warrningLevel;
        public Zalsaria.Model.ModelSetting WarrningLevel { get => _warrningLevel; set => SetProperty(ref _warrningLevel, value); }


        private Zalsaria.Model.ModelSetting _measureUnit;
        public Zalsaria.Model.ModelSetting MeasureUnit { get => _measureUnit; set => SetProperty(ref _measureUnit, value); }

        private Zalsaria.Model.ModelSetting _AdmissibleTemp;
        public Zalsaria.Model.ModelSetting AdmissibleTemp { get => _AdmissibleTemp; set => SetProperty(ref _AdmissibleTemp, value); }

        private Zalsaria.Model.ModelSetting _AdmissibleTempStage2;
        public Zalsaria.Model.ModelSetting AdmissibleTempStage2 { get => _AdmissibleTempStage2; set => SetProperty(ref _AdmissibleTempStage2, value); }

        private Zalsaria.Model.ModelSetting _CorrectionMode;
        public Zalsaria.Model.ModelSetting CorrectionMode { get => _CorrectionMode; set => SetProperty(ref _CorrectionMode, value); }

        /// <summary>
        /// The four serial-link settings use plain fields and notify on every assignment.
        /// SetMvCommon and UpdateSetting use the fields directly.
        /// </summary>
        Zalsaria.Model.ModelSetting AddresMb_;
        public Zalsaria.Model.ModelSetting AddresMb { get => AddresMb_; set { AddresMb_ = value; NotifyPropertyChanged("AddresMb"); } }
        Zalsaria.Model.ModelSetting SpeedMb_;
        public Zalsaria.Model.ModelSetting SpeedMb { get => SpeedMb_; set { SpeedMb_ = value; NotifyPropertyChanged("SpeedMb"); } }
        Zalsaria.Model.ModelSetting Parity_;
        public Zalsaria.Model.ModelSetting Parity { get => Parity_; set { Parity_ = value; NotifyPropertyChanged("Parity"); } }
        Zalsaria.Model.ModelSetting StopBits_;
        public Zalsaria.Model.ModelSetting StopBits { get => StopBits_; set { StopBits_ = value; NotifyPropertyChanged("StopBits"); } }


        private Zalsaria.Model.ModelSetting _DO1Mode;
        public Zalsaria.Model.ModelSetting DO1Mode { get => _DO1Mode; set => SetProperty(ref _DO1Mode, value); } 
        private Zalsaria.Model.ModelSetting _DO2Mode;
        public Zalsaria.Model.ModelSetting DO2Mode { get => _DO2Mode; set => SetProperty(ref _DO2Mode, value); }
        private Zalsaria.Model.ModelSetting _DO1inverse;
        public Zalsaria.Model.ModelSetting DO1inverse { get => _DO1inverse; set => SetProperty(ref _DO1inverse, value); }
        private Zalsaria.Model.ModelSetting _DO2inverse;
        public Zalsaria.Model.ModelSetting DO2inverse { get => _DO2inverse; set => SetProperty(ref _DO2inverse, value); }
        private Zalsaria.Model.ModelSetting _DOmode1;
        public Zalsaria.Model.ModelSetting DOmode1 { get => _DOmode1; set => SetProperty(ref _DOmode1, value); }
        private Zalsaria.Model.ModelSetting _DOmode2;
        public Zalsaria.Model.ModelSetting DOmode2 { get => _DOmode2; set => SetProperty(ref _DOmode2, value); }


        private Zalsaria.Model.ModelSetting _Tust;
        public Zalsaria.Model.ModelSetting Tust { get => _Tust; set => SetProperty(ref _Tust, value); }
        private Zalsaria.Model.ModelSetting _DO1_RESULT_ACTION_0341;
        public Zalsaria.Model.ModelSetting DO1_RESULT_ACTION_0341 { get => _DO1_RESULT_ACTION_0341; set => SetProperty(ref _DO1_RESULT_ACTION_0341, value); }
        private Zalsaria.Model.ModelSetting _DO2_RESULT_ACTION_0342;
        public Zalsaria.Model.ModelSetting DO2_RESULT_ACTION_0342 { get => _DO2_RESULT_ACTION_0342; set => SetProperty(ref _DO2_RESULT_ACTION_0342, value); }


        private Zalsaria.Model.ModelSetting _prot101;
        public Zalsaria.Model.ModelSetting prot101 { get => _prot101; set => SetProperty(ref _prot101, value); }
        private Zalsaria.Model.ModelSetting _chAd101;
        public Zalsaria.Model.ModelSetting chAd101 { get => _chAd101; set => SetProperty(ref _chAd101, value); }
        private Zalsaria.Model.ModelSetting _asduAd101;
        public Zalsaria.Model.ModelSetting asduAd101 { get => _asduAd101; set => SetProperty(ref _asduAd101, value); }
        private Zalsaria.Model.ModelSetting _chL101;
        public Zalsaria.Model.ModelSetting chL101 { get => _chL101; set => SetProperty(ref _chL101, value); }
        private Zalsaria.Model.ModelSetting _asduL101;
        public Zalsaria.Model.ModelSetting asduL101 { get => _asduL101; set => SetProperty(ref _asduL101, value); }
        private Zalsaria.Model.ModelSetting _cotL101;
        public Zalsaria.Model.ModelSetting cotL101 { get => _cotL101; set => SetProperty(ref _cotL101, value); }
        private Zalsaria.Model.ModelSetting _ioaL101;
        public Zalsaria.Model.ModelSetting ioaL101 { get => _ioaL101; set => SetProperty(ref _ioaL101, value); }
        private Zalsaria.Model.ModelSetting _acceptTimeout101;
        public Zalsaria.Model.ModelSetting acceptTimeout101 { get => _acceptTimeout101; set => SetProperty(ref _acceptTimeout101, value); }
        private Zalsaria.Model.ModelSetting _repeatTimeout101;
        public Zalsaria.Model.ModelSetting repeatTimeout101 { get => _repeatTimeout101; set => SetProperty(ref _repeatTimeout101, value); }
        private Zalsaria.Model.ModelSetting _ACK101;
        public Zalsaria.Model.ModelSetting ACK101 { get => _ACK101; set => SetProperty(ref _ACK101, value); }
        private Zalsaria.Model.ModelSetting _linkTimeout101;
        public Zalsaria.Model.ModelSetting linkTimeout101 { get => _linkTimeout101; set => SetProperty(ref _linkTimeout101, value); }
        private Zalsaria.Model.ModelSetting _spontaneous101;
        public Zalsaria.Model.ModelSetting spontaneous101 { get => _spontaneous101; set => SetProperty(ref _spontaneous101, value); }
        private Zalsaria.Model.ModelSetting _backgroungPeriodSec101;
        public Zalsaria.Model.ModelSetting backgroungPeriodSec101 { get => _backgroungPeriodSec101; set => SetProperty(ref _backgroungPeriodSec101, value); }
        private Zalsaria.Model.ModelSetting _timeSyncPeriodSec101;
        public Zalsaria.Model.ModelSetting timeSyncPeriodSec101 { get => _timeSyncPeriodSec101; set => SetProperty(ref _timeSyncPeriodSec101, value); }
         private Zalsaria.Model.ModelSetting _clearbuff101;
        public Zalsaria.Model.ModelSetting clearbuff101 { get => _clearbuff101; set => SetProperty(ref _clearbuff101, value); }
        private Zalsaria.Model.ModelSetting _timezone101;
        public Zalsaria.Model.ModelSetting timezone101 { get => _timezone101; set => SetProperty(ref _timezone101, value); }

        /// <summary>
        /// Backing fields for the text names. The public setters write to the device, while the
        /// Set… methods below only refresh these fields for display.
        /// </summary>
        string BlName_;

        string OrganizationName_;
        string ObjectName_;
        string CaseName_;

        string Comment_;

        /// <summary>
        /// Rejected outright unless MainPage's password check passes, and '№' is replaced with '#'
        /// before storing. The (o, n) check asks GetAccess: a positive level allows the change,
        /// while null or zero or below defers to the parent's startAuthorization. The action writes
        /// the name on a worker task and sets isNeedSaveSetting only when the device write returns
        /// true.
        /// </summary>
        public string BlName { get => BlName_; set  { if (!MainPage.Instance.checkedPass()) return; if (value != null) { value = value.Replace('№', '#'); }; SetProperty(ref BlName_, value, "BlName",
            () =>
            {
                Task.Run(() =>
                {
                    // Reads BlName_ when the task runs, so it sends whatever value is stored at
                    // that moment.
                    if (Zalsaria.Global.modbusClient.GetMemMap().SetBluetothName(BlName_))
                        isNeedSaveSetting = true;
                });
            },
            (o, n) =>
            {
                bool flg = false;
                var access = Zalsaria.Global.modbusClient.GetMemMap().GetAccess();
                // Example: access 2 gives true at once, while access 0 opens authorization and
                // returns its answer. With no parent set, the result is false.
                if (access == null || access <= 0)
                    flg = this.ZalsariaModelView?.startAuthorization() ?? false;
                else flg = access >= 0; 
                return flg;
            }); } }

        /// <summary>
        /// Same flow as BlName but without the character replacement. It runs the password check,
        /// then the access or authorization check, then a device write on a worker task that marks
        /// the page only on success.
        /// </summary>
        public string OrganizationName { get => OrganizationName_; set { if (!MainPage.Instance.checkedPass()) return; SetProperty(ref OrganizationName_, value, "OrganizationName",
            () => 
            {
                Task.Run(() =>
                {
                    if (Zalsaria.Global.modbusClient.GetMemMap().SetOrganizationName(OrganizationName_))
                        isNeedSaveSetting = true;
                });
            },
            (o, n) =>
            {
                bool flg = false;
                var access = Zalsaria.Global.modbusClient.GetMemMap().GetAccess();
                if (access == null || access <= 0) flg = this.ZalsariaModelView?.startAuthorization() ?? false;
                else flg = access >= 0;
                return flg;
            }); } }

        /// <summary>
        /// Same flow as OrganizationName, writing through SetObjectName.
        /// </summary>
        public string ObjectName { get => ObjectName_; set { if (!MainPage.Instance.checkedPass()) return; SetProperty(ref ObjectName_, value, "ObjectName",
            () =>
            {
                Task.Run(() =>
                {
                    if (Zalsaria.Global.modbusClient.GetMemMap().SetObjectName(ObjectName_))
                        isNeedSaveSetting = true;
                });
            },
            (o, n) =>
            {
                bool flg = false;
                var access = Zalsaria.Global.modbusClient.GetMemMap().GetAccess();
                if (access == null || access <= 0) flg = this.ZalsariaModelView?.startAuthorization() ?? false;
                else flg = access >= 0;
                return flg;
            }); } }

        /// <summary>
        /// Same flow as OrganizationName, writing through SetCaseName.
        /// </summary>
        public string CaseName { get => CaseName_; set { if (!MainPage.Instance.checkedPass()) return; SetProperty(ref CaseName_, value, "CaseName",
            () =>
            {
                Task.Run(() =>
                {
                    if (Zalsaria.Global.modbusClient.GetMemMap().SetCaseName(CaseName_))
                        isNeedSaveSetting = true;
                });
            },
            (o, n) =>
            {
                bool flg = false;
                var access = Zalsaria.Global.modbusClient.GetMemMap().GetAccess();
                if (access == null || access <= 0) flg = this.ZalsariaModelView?.startAuthorization() ?? false;
                else flg = access >= 0; 
                return flg;
            }); } }

        /// <summary>
        /// Same flow as OrganizationName, writing through SetComment.
        /// </summary>
        public string Comment { get => Comment_; set { if (!MainPage.Instance.checkedPass()) return; SetProperty(ref Comment_, value, "Comment",
            () =>
            {
                Task.Run(() =>
                {
                    if (Zalsaria.Global.modbusClient.GetMemMap().SetComment(Comment_))
                        isNeedSaveSetting = true;
                });
            },
            (o, n) =>
            {
                bool flg = false;
                var access = Zalsaria.Global.modbusClient.GetMemMap().GetAccess();
                if (access == null || access <= 0) flg = this.ZalsariaModelView?.startAuthorization() ?? false;
                else flg = access >= 0; 
                return flg;
            }); } }

        /// <summary>
        /// Updates the display without the password check, the access check or a device write.
        /// UpdateSetting uses these so that loading names from the device does not write them back.
        /// </summary>
        public void SetBlName(string name)
        {
            BlName_ = name;
            NotifyPropertyChanged("BlName");
        }
        public void SetOrganizationName(string name) 
        { 
            OrganizationName_ = name;
            NotifyPropertyChanged("OrganizationName");
        }
        public void SetObjectName(string name) 
        {
            ObjectName_ = name;
            NotifyPropertyChanged("ObjectName");
        }
        public void SetCaseName(string name) 
        {
            CaseName_ = name; 
            NotifyPropertyChanged("CaseName");
        }
        public void SetComment(string name) 
        { 
            Comment_ = name;
            NotifyPropertyChanged("Comment"); 
        }

        /// <summary>
        /// Bluetooth status text, set by UpdateSetting from the first element returned by GetPO_BT.
        /// </summary>
        private string _BlStatus = "";
        public string BlStatus { get => _BlStatus; set => SetProperty(ref _BlStatus, value); } 

        private bool _TempF = false;
        /// <summary>
        /// Copies the flag into Zalsaria.Global after storing it, so code outside this view model
        /// reads the same value; TimeM below does the same.
        /// </summary>
        public bool TempF { get => _TempF; set  { SetProperty(ref _TempF, value); _TempF = value; Zalsaria.Global.TempF = value; } }
        private bool _TimeM = false;
        public bool TimeM { get => _TimeM; set {  SetProperty(ref _TimeM, value); _TimeM = value; Zalsaria.Global.TimeM = value; } }
        private bool _isNeedSaveSetting = false;
        /// <summary>
        /// Set by ModelChangedEventHandler, NotifierRes and name writes the device accepted.
        /// Cleared at the end of UpdateSetting and in SaveSetting.
        /// </summary>
        public bool isNeedSaveSetting { get => _isNeedSaveSetting; set => SetProperty(ref _isNeedSaveSetting, value); }

        /// <summary>
        /// Each setting built in Init, and any bound through Ntc, reports here. It re-announces the
        /// setting's Name and "Ntc" through NotifyPropertyChangedNew and marks the page as needing
        /// a save. Senders that are not ModelSetting are ignored.
        /// </summary>
        private void ModelChangedEventHandler(object sender, PropertyChangedEventArgs e)
        {
            if (sender is Zalsaria.Model.ModelSetting && sender is Zalsaria.Model.ModelSetting)
            {
                NotifyPropertyChangedNew((sender as Zalsaria.Model.ModelSetting).Name);
                NotifyPropertyChangedNew("Ntc");
                this.isNeedSaveSetting = true;
            }
        }

 

        /// <summary>
        /// Stores the parent for the text-name access checks, then passes it to the four
        /// serial-link settings. If Init returned early, AddresMb_ is null and only the parent is
        /// stored. Settings created by a later Init do not get the parent from this method.
        /// </summary>
        public void SetMvCommon(ZalsariaModelView кaktusModelView)
        {
            this.ZalsariaModelView = кaktusModelView;
            if (this.AddresMb_ == null)
                return; 
            this.AddresMb_.SetMvCommon(кaktusModelView);
            this.SpeedMb_.SetMvCommon(кaktusModelView);
            this.Parity_.SetMvCommon(кaktusModelView);
            this.StopBits_.SetMvCommon(кaktusModelView);
        }

        /// <summary>
        /// Lets outside code mark the page as needing a save without changing any value.
        /// </summary>
        public void NotifierRes()
        {
            isNeedSaveSetting = true;
        }

        /// <summary>
        /// Reloads every setting from the device, or from Global.allUstValue when offline. Init
        /// runs first so that settings skipped by an earlier early return exist before they are
        /// indexed. The force argument is passed on to GetSettings only.
        /// </summary>
        public void UpdateSetting(bool force = false)
        {
            Init();

            // Same guard as in Init. After an early return from Init the settings are still null,
            // so this check must come before the indexing below.
            if (!Zalsaria.Global.modbusClient.GetMemMap().modbusTransport.SerialIsOpen() & !Zalsaria.Global.isOfflineMode)
                return;
            if (!Zalsaria.Global.isOfflineMode)
            { allUstValue = Global.modbusClient.GetMemMap().GetSettings(force); }
            else { allUstValue = Zalsaria.Global.allUstValue; }
            // When GetSettings or the offline cache gives null, the method returns and the values
            // already on screen stay as they were.
            if (allUstValue == null)
                return;
            
            // Each setting reads the entry at its Id, so the array must be longer than the largest
            // id used, including the literals 39, 157 and 160. A shorter array throws
            // IndexOutOfRangeException.
            this.AddresMb_.Value = allUstValue[(int)KakIdUst.IVA_ID_SET_address];
            this.SpeedMb_.Value = allUstValue[(int)KakIdUst.IVA_ID_SET_speed];
            this.Parity_.Value = allUstValue[(int)KakIdUst.IVA_ID_SET_parity];
            this.StopBits_.Value = allUstValue[(int)KakIdUst.IVA_ID_SET_stopbits];

            this.CorrectionMode.Value = allUstValue[this.CorrectionMode.Id];
            // MeasureUnit is loaded before WarrningLevel and AlertLevel. If its handler rescales
            // those two here, the device values read a few lines later replace the rescaled ones.
            this.MeasureUnit.Value = allUstValue[this.MeasureUnit.Id]; 
            this.AdmissibleTemp.Value = allUstValue[this.AdmissibleTemp.Id];
            this.AdmissibleTempStage2.Value = allUstValue[this.AdmissibleTempStage2.Id];
            this.AlertDelay.Value = allUstValue[this.AlertDelay.Id];
            this.AlertLevel.Value = allUstValue[this.AlertLevel.Id];
            this.AlertReturn.Value = allUstValue[this.AlertReturn.Id];
            this.WarrningDelay.Value = allUstValue[this.WarrningDelay.Id];
            this.WarrningDelayStage2.Value = allUstValue[this.WarrningDelayStage2.Id];
            this.WarrningLevel.Value = allUstValue[this.WarrningLevel.Id];
            this.WarrningReturn.Value = allUstValue[this.WarrningReturn.Id];

            this.DO1Mode.Value = allUstValue[this.DO1Mode.Id];
            this.DO2Mode.Value = allUstValue[this.DO2Mode.Id];
            this.DO1inverse.Value = allUstValue[this.DO1inverse.Id];
            this.DO2inverse.Value = allUstValue[this.DO2inverse.Id];
            this.DOmode1.Value = allUstValue[this.DOmode1.Id];
            this.DOmode2.Value = allUstValue[this.DOmode2.Id];
            this.Tust.Value = allUstValue[this.Tust.Id];   
            this.DO1_RESULT_ACTION_0341.Value = allUstValue[this.DO1_RESULT_ACTION_0341.Id];
            this.DO2_RESULT_ACTION_0342.Value = allUstValue[this.DO2_RESULT_ACTION_0342.Id];
            // Ntc takes its own entries from the same array.
            this.Ntc.ApplyFromDevice(allUstValue);

           
            this.prot101.Value = allUstValue[this.prot101.Id];   
            this.chAd101.Value = allUstValue[this.chAd101.Id];  
            this.asduAd101.Value = allUstValue[this.asduAd101.Id];    
            this.chL101.Value = allUstValue[this.chL101.Id];    
            this.asduL101.Value = allUstValue[this.asduL101.Id];    
            this.cotL101.Value = allUstValue[this.cotL101.Id];  
            this.ioaL101.Value = allUstValue[this.ioaL101.Id];  
            this.acceptTimeout101.Value = allUstValue[this.acceptTimeout101.Id]; 
            this.repeatTimeout101.Value = allUstValue[this.repeatTimeout101.Id]; 
            this.ACK101.Value = allUstValue[this.ACK101.Id]; 
            this.linkTimeout101.Value = allUstValue[this.linkTimeout101.Id]; 
            this.spontaneous101.Value = allUstValue[this.spontaneous101.Id];
            this.backgroungPeriodSec101.Value = allUstValue[this.backgroungPeriodSec101.Id]; 
            this.timeSyncPeriodSec101.Value = allUstValue[this.timeSyncPeriodSec101.Id];
            this.clearbuff101.Value = allUstValue[this.clearbuff101.Id];
            this.timezone101.Value = allUstValue[this.timezone101.Id];

            // Online, the text names come from dedicated memory-map getters. Offline, they come
            // from fixed slots of the cached array. Both paths use the display-only setters.
            if (!Zalsaria.Global.isOfflineMode)
            {
               SetBlName(Zalsaria.Global.modbusClient.GetMemMap().GetBluetothName());
                SetOrganizationName(Zalsaria.Global.modbusClient.GetMemMap().GetOrganizationName());
                 SetObjectName(Zalsaria.Global.modbusClient.GetMemMap().GetObjectName()); 
                 SetCaseName(Zalsaria.Global.modbusClient.GetMemMap().GetCaseName()); 
                 SetComment(Zalsaria.Global.modbusClient.GetMemMap().GetComment());  
            } else
            {

                SetBlName(GetBluetoothNameOffline());
                SetOrganizationName(GetOrganizationNameOffline());
                SetObjectName(GetObjectNameOffline()); 
                SetCaseName(GetCaseNameOffline());
                SetComment(GetCommentOffline()); 
            }

            // Called in both modes. The connected text appears only when an array comes back and
            // its first element is true; otherwise the inactive text is shown.
            var btState = Zalsaria.Global.modbusClient.GetMemMap().GetPO_BT();
            if (btState != null && btState[0] == true)
                BlStatus = "Подключено";
            else BlStatus ="Не активно";

            // Cleared last because loading the values above can trigger ModelChangedEventHandler,
            // which sets the flag again.
            this.isNeedSaveSetting = false;
          

        }


        /// <summary>
        /// Packs eight cached dwords, slots 193 to 200, into one string with DeviceStringCodec. The
        /// other offline getters differ only in their slots: 201–208, 209–216, sixteen slots
        /// 217–232 for the comment, and three slots 146–148 for the Bluetooth name.
        /// </summary>
        public string GetOrganizationNameOffline()
        {
            // Reads Global.allUstValue directly, so a null cache or one with too few entries
            // throws before any decoding.
            uint[] dwords = {Global.allUstValue[193], Global.allUstValue[194], Global.allUstValue[195], Global.allUstValue[196],
                Global.allUstValue[197], Global.allUstValue[198], Global.allUstValue[199],  Global.allUstValue[200]};
            return DeviceStringCodec.UnpackFromDwords(dwords);
        }
        public string GetObjectNameOffline()
        {
            uint[] dwords = {Global.allUstValue[201], Global.allUstValue[202], Global.allUstValue[203], Global.allUstValue[204],
                Global.allUstValue[205], Global.allUstValue[206], Global.allUstValue[207],  Global.allUstValue[208]};
            return DeviceStringCodec.UnpackFromDwords(dwords);
        }
        public string GetCaseNameOffline()
        {
            uint[] dwords = {Global.allUstValue[209], Global.allUstValue[210], Global.allUstValue[211], Global.allUstValue[212],
                Global.allUstValue[213], Global.allUstValue[214], Global.allUstValue[215],  Global.allUstValue[216]};
            return DeviceStringCodec.UnpackFromDwords(dwords);
        }
        /// <summary>
        /// Uses sixteen dwords, twice as many as the other names, so the comment can hold a longer
        /// string.
        /// </summary>
        public string GetCommentOffline()
        {
            uint[] dwords = {Global.allUstValue[217], Global.allUstValue[218], Global.allUstValue[219], Global.allUstValue[220],
                Global.allUstValue[221], Global.allUstValue[222], Global.allUstValue[223],  Global.allUstValue[224],
                Global.allUstValue[225], Global.allUstValue[226], Global.allUstValue[227], Global.allUstValue[228],
                Global.allUstValue[229], Global.allUstValue[230], Global.allUstValue[231],  Global.allUstValue[232]};

            return DeviceStringCodec.UnpackFromDwords(dwords);
        }





        public string GetBluetoothNameOffline()
        {
            // Uses only three dwords, the fewest of the offline names.
            uint[] dwords = { Global.allUstValue[146], Global.allUstValue[147], Global.allUstValue[148] };
            return DeviceStringCodec.UnpackFromDwords(dwords);
        }
        /// <summary>
        /// Only when the password check passes does it call ApplyUst, and a false result calls
        /// RestoreUst. In either case it then clears the flag and reloads with force set to true,
        /// so the page shows the values read back from the device.
        /// </summary>
        public void SaveSetting()
        {
            if (MainPage.Instance.checkedPass())
            {
                bool res = Zalsaria.Global.modbusClient.GetMemMap().ApplyUst();
                if (! res )
                { 
                    Zalsaria.Global.modbusClient.GetMemMap().RestoreUst();
                }
            }
            this.isNeedSaveSetting = false;
            // Runs even when the password check failed, so any unsaved edits on screen are
            // replaced by the values read back.
            UpdateSetting(true);
        }

        /// <summary>
        /// Returns at once when the password check fails. Otherwise it sends the local time and
        /// time zone on a worker task. The caller gets no result, and Global.SetTimeDevice runs
        /// only when SynchTime returns true.
        /// </summary>
        public void SyncDateTime()
        {
            if (!MainPage.Instance.checkedPass()) return;

            Task.Run(() =>
            {
                // The time is captured once, so the value sent and the value recorded are the
                // same.
                DateTime newT = DateTime.Now;
                TimeZoneInfo localZone = TimeZoneInfo.Local;
                bool res = Zalsaria.Global.modbusClient.GetMemMap().SynchTime(newT, localZone);
                if (res == true) Global.SetTimeDevice(newT);
            });
        }
    }
}
