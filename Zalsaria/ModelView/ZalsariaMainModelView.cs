/*
 * Keeps the main device screen's bindable state up to date by polling the current device through
 * the Modbus client on a background loop. UpdateCurrentModelZalsaria repeats UpdateSettings every
 * 2.5 seconds until the token is cancelled, the app closes, offline mode starts or the device
 * window is left. Each pass calls Init, which creates the ModelSetting objects once and sets the
 * firmware flags. The pass then copies settings registers, inputs and outputs, diagnostics, the
 * maximum-reading record, primary measures and event times into properties. Temperatures are
 * stored in °C and turned into °F text whenever Global.TempF is set. Much of the state is shared
 * through Global, and the decimal count and palette range are saved in the registry.
 */
using Zalsaria.Controls;
using Zalsaria.Model;
using Zalsaria.Properties;
using Zalsaria.Utilites;
using Microsoft.Win32;
using Modbus.Utility;
using NLog;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using Convert = Modbus.Utility.Convert;
using DeviceId = Modbus.ModbusClient.DeviceId;
using KakIdUst = Modbus.MemoryMap.MemoryMapDevice.KakIdUst;

namespace Zalsaria.ModelView
{
    /// <summary>
    /// Several getters read Global directly, so those values reach the UI only when a
    /// PropertyChanged is raised for their names, either by this class or relayed from
    /// NotifierStatic in the constructor.
    /// </summary>
    public class ZalsariaMainModelView : BaseModelView
    {
        /// <summary>
        /// Used only by the polling loop to record start, stop, pause changes and the first
        /// occurrence of each distinct pass exception.
        /// </summary>
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();


        /// <summary>
        /// Last primary measure block. A pass uses it only when it has exactly 15 elements: index 0
        /// feeds TempMin, 1 feeds TempEnvariment and 14 feeds OverHeat.
        /// </summary>
        public float[] measures;
        /// <summary>
        /// Input flags from the last pass; only element 0 is shown, through DI.
        /// </summary>
        public bool[] dis;
        /// <summary>
        /// Output flags from the last pass; elements 0 and 1 feed DO1 and DO2.
        /// </summary>
        public bool[] dos;
        /// <summary>
        /// Diagnostic flags from the last pass; elements 0, 1 and 9 become ErrMatrix, ErrSensor and
        /// ErrMicrophone.
        /// </summary>
        public bool[] diagnostics;
        private bool _TempF;
        private bool _TimeM;
        private ModelSetting _CorrectionMode;
        private ModelSetting _AlertLevel;
        private ModelSetting _AdmissibleTemp;
        private ModelSetting _AdmissibleTempF;
        private ModelSetting _AdmissibleTempStage2;
        private ModelSetting _AdmissibleTempFStage2;
        /// <summary>
        /// Firmware gates set by Init from Global.VersionPo; the 450 gate uses a strict comparison
        /// while 470 and 500 use greater-or-equal.
        /// </summary>
        private bool flagFWUpper450;
        private bool flagFWUpper470;
        private bool flagFWUpper500;
        private ModelSetting _WarningDelay;
        private ModelSetting _WarningDelayMin;
        private ModelSetting _WarningDelayStage2;
        private ModelSetting _WarningDelayMinStage2;
        private ModelSetting _k_back;
        private ModelSetting _k_backStage2;
        /// <summary>
        /// Already formatted text of the minimum measure, or empty while Global.IsUnloaded is set.
        /// </summary>
        private string _tempMin;
        private float _maxTempOverheat;
        private float _lengthOverheat;
        private float _maximetrTemperature;
        private float _overHeat;
        private string _maximetrTimestamp;
        private float _tempEnvariment;
        private bool _di;
        private bool _do1;
        private bool _do2;
        private string _errMatrixTimestamp;
        private string _errSensorTimestamp;
        private string _errMicrophoneTimestamp;
        private bool _errDiagnostic;
        private bool _errMatrix;
        private bool _errSensor;
        private bool _errMicrophone;
        /// <summary>
        /// Reset and set times stay at their previous values whenever the device returns a zero
        /// DateTime for them.
        /// </summary>
        private DateTime _warriningResetTime;
        private DateTime _alertResetTime;
        private DateTime _warringDate;
        private DateTime _alertDate;
        private bool _isAlertNow;
        private bool _isWarrningNow;
        /// <summary>
        /// Whole settings register block, indexed by each ModelSetting.Id. It is read from the
        /// device at most once every 5 seconds.
        /// </summary>
        private uint[] allUstValue;

        /// <summary>
        /// Числовая строка UST (в т.ч. из кэша) в float без падения при null/пусто/прочерках UI "-" "--" "_" и т.п.
        /// </summary>
        private static bool TryParseTempString(string value, out float result)
        {
            // result is 0 on every failure path, so callers that ignore the return value still get
            // 0.
            result = 0f;
            if (string.IsNullOrWhiteSpace(value))
                return false;

            value = value.Trim();
            // Placeholder texts that the UI shows for a missing value count as no number, so the
            // setters that call this store 0.
            if (value == "-" || value == "--" || value == "_" || value == "." || value == ",")
                return false;

            // The current culture is tried first, and invariant culture, where the decimal
            // separator is a dot, is the fallback. Text typed with either separator is therefore
            // accepted when the current culture rejects the dot.
            return float.TryParse(value, System.Globalization.NumberStyles.Float,
                       System.Globalization.CultureInfo.CurrentCulture, out result)
                || float.TryParse(value, System.Globalization.NumberStyles.Float,
                       System.Globalization.CultureInfo.InvariantCulture, out result);
        }

        /// <summary>
        /// Read live from Global; the constructor's relay raises IsUnloaded on this object when
        /// NotifierStatic reports it.
        /// </summary>
        public bool IsUnloaded
        {
            get
            {
                return Global.IsUnloaded;
            }
        }

        public bool TempF
        {
            get
            {
                return _TempF;
            }
            set
            {
                // Every *Str getter reads Global.TempF, not this field, so the global write is
                // what switches the displayed unit. Only the ambient pair is raised here; the
                // other strings refresh when their own values change.
                SetProperty(ref _TempF, value);
                _TempF = value;
                Global.TempF = value;
                NotifyPropertyChanged("AmbientLiveStr");
                NotifyPropertyChanged("AmbientLiveUnit");
            }
        }

        public bool TimeM
        {
            get
            {
                return _TimeM;
            }
            set
            {
                // TimeEnvarimentStr reads Global.TimeM to choose between the seconds and minutes
                // labels.
                SetProperty(ref _TimeM, value);
                _TimeM = value;
                Global.TimeM = value;
            }
        }

        /// <summary>Лимиты и уставки NTC для экрана уставок (<see cref="Global.Ntc"/>).</summary>
        public NtcUiState Ntc
        {
            get
            {
                // Returns the shared Global instance, so every view model that uses it sees the
                // same NTC limits.
                return Global.Ntc;
            }
        }

        /// <summary>
        /// Panel colour: white on live passes, and the warning or alarm brush while the journal
        /// state (Global.IsUnloaded) is shown.
        /// </summary>
        private System.Windows.Media.Brush _AOSColor = System.Windows.Media.Brushes.White;
        private static readonly System.Windows.Media.Brush AmbientExceedIdle = System.Windows.Media.Brushes.White;
        /// <summary>
        /// Grey used for the ambient value while the sensor diagnostic flag is set.
        /// </summary>
        private static readonly System.Windows.Media.Brush AmbientExceedDim = FreezeBrush(128, 128, 128);

        /// <summary>
        /// Public so other views can use the same warning and alarm colours. Because they are
        /// frozen, they can be read from the polling thread as well as the UI thread.
        /// </summary>
        public static readonly System.Windows.Media.Brush StageValueWarn = FreezeBrush(0xE3, 0xA5, 0x41);
        public static readonly System.Windows.Media.Brush StageValueAlarm = FreezeBrush(0xE3, 0x41, 0x45);
        private static readonly System.Windows.Media.Brush StageValueIdle = System.Windows.Media.Brushes.White;
        private System.Windows.Media.Brush _stage1ValueBrush = StageValueIdle;
        private System.Windows.Media.Brush _stage2ValueBrush = StageValueIdle;
        private System.Windows.Media.Brush _dt1ValueBrush = StageValueIdle;
        private System.Windows.Media.Brush _dt2ValueBrush = StageValueIdle;
        private System.Windows.Media.Brush _legacyValueBrush = StageValueIdle;
        /// <summary>
        /// 1 on live passes and 0 while Global.IsUnloaded is set.
        /// </summary>
        private int _SettingBorderThickness = 1;
        /// <summary>
        /// Copied from the AVE_ID_SET_measureUnit register on each pass that reads the settings
        /// from the device.
        /// </summary>
        private int _currentMeasureUnit = 1;
        /// <summary>
        /// Placeholder text that the first pass inside the device window replaces.
        /// </summary>
        private string _lastJournalWarrnigInfo = "срабатывание \n 2020 1 января \n 0:0:0";
        private string _lastJournalAlertInfo = "срабатывание \n 2020 2 января \n 10:0:0";
        /// <summary>
        /// Starts at the heat map default and is replaced by GetDataReg when the registry holds a
        /// saved range.
        /// </summary>
        private string paleteRangeString = HeatMapControl.paleteRangeStringDefault;
        private DateTime startdate = DateTime.Now;
        /// <summary>
        /// MinValue together with a null allUstValue makes the first pass read the settings from
        /// the device.
        /// </summary>
        private DateTime _lastUstRefresh = DateTime.MinValue;

        public ZalsariaMainModelView()
        {
            // Ambient default shown until the first measure block arrives.
            _tempEnvariment = 25f;
            // Init returns early when the port is closed outside offline mode, which leaves the
            // settings null. UpdateSettings therefore calls Init again on every pass.
            Init();
            // Every NotifierStatic change is raised again under the same name on this object, so
            // properties that read Global, such as FwHasDtPixMaps and IsUnloaded, refresh. Those
            // two names also affect the visibility trio.
            NotifierStatic.PropertyChanged += (s, e) =>
            {
                NotifyPropertyChanged(e.PropertyName);
                if (e.PropertyName == "FwHasDtPixMaps" || e.PropertyName == "IsUnloaded")
                {
                    RefreshAmbientChrome();
                }
            };
        }

        public Visibility AmbientLiveVisibility
        {
            get
            {
                // Live ambient value: shown only when Global.FwHasDtPixMaps is set and the journal
                // state is not shown.
                if (!Global.FwHasDtPixMaps || Global.IsUnloaded)
                    return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }

        public Visibility AmbientSnapVisibility
        {
            get
            {
                // Snapshot ambient value: the reverse case on IsUnloaded, so at most one of the
                // two visibilities is Visible at a time.
                if (!Global.FwHasDtPixMaps || !Global.IsUnloaded)
                    return Visibility.Collapsed;
                return Visibility.Visible;
            }
        }

        public bool LiveChrome
        {
            get
            {
                return !Global.IsUnloaded;
            }
        }

        /// <summary>
        /// Raises the three names that depend on Global.FwHasDtPixMaps and Global.IsUnloaded. The
        /// relay calls it, and it is public for callers that change those globals directly.
        /// </summary>
        public void RefreshAmbientChrome()
        {
            NotifyPropertyChanged("AmbientLiveVisibility");
            NotifyPropertyChanged("AmbientSnapVisibility");
            NotifyPropertyChanged("LiveChrome");
        }

        private static System.Windows.Media.Brush FreezeBrush(byte r, byte g, byte b)
        {
            // Freezing makes the brush immutable so one static instance can be shared by all
            // instances and threads.
            var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        /// <summary>
        /// Raises no change notification itself; only RefreshStageValueBrushes reads it.
        /// </summary>
        public bool HighlightJournalStage { get; private set; }

        public System.Windows.Media.Brush Stage1ValueBrush
        {
            get { return _stage1ValueBrush; }
            private set { SetProperty(ref _stage1ValueBrush, value); }
        }

        public System.Windows.Media.Brush Stage2ValueBrush
        {
            get { return _stage2ValueBrush; }
            private set { SetProperty(ref _stage2ValueBrush, value); }
        }

        public System.Windows.Media.Brush Dt1ValueBrush
        {
            get { return _dt1ValueBrush; }
            private set { SetProperty(ref _dt1ValueBrush, value); }
        }

        public System.Windows.Media.Brush Dt2ValueBrush
        {
            get { return _dt2ValueBrush; }
            private set { SetProperty(ref _dt2ValueBrush, value); }
        }

        public System.Windows.Media.Brush LegacyValueBrush
        {
            get { return _legacyValueBrush; }
            private set { SetProperty(ref _legacyValueBrush, value); }
        }

        public void SetJournalStageHighlight(bool on)
        {
            // UpdateSettings calls this with false on every live pass. The unloaded branch only
            // calls RefreshStageValueBrushes, so it uses whatever flag was last set.
            HighlightJournalStage = on;
            RefreshStageValueBrushes();
        }

        public void RefreshStageValueBrushes()
        {
            // With highlighting off, all five brushes go back to white whatever Global.Stage
            // holds.
            if (!HighlightJournalStage)
            {
                Stage1ValueBrush = StageValueIdle;
                Stage2ValueBrush = StageValueIdle;
                Dt1ValueBrush = StageValueIdle;
                Dt2ValueBrush = StageValueIdle;
                LegacyValueBrush = StageValueIdle;
                return;
            }

            // Global.Stage is either a plain stage number or a bit mask, as Global.StageIsMask
            // says.
            int st = Global.Stage;
            bool s1, s2, dt1, dt2;

            if (!Global.StageIsMask)
            {
                // Plain mode looks only at bit 0: an odd value means stage 2 and an even value
                // means stage 1, so 3 gives s2 and 2 gives s1. The dt brushes stay idle in this
                // mode.
                bool secondStage = (st & 1) != 0;
                s2 = secondStage;
                s1 = !secondStage;
                dt1 = dt2 = false;
            }
            else
            {
                // Mask mode tests each JournalModel flag on its own, so several brushes can light
                // up at once.
                s1 = (st & JournalModel.StageS1) != 0;
                s2 = (st & JournalModel.StageS2) != 0;
                dt1 = (st & JournalModel.StageDt1) != 0;
                dt2 = (st & JournalModel.StageDt2) != 0;
            }

            Stage1ValueBrush = s1 ? StageValueWarn : StageValueIdle;
            Stage2ValueBrush = s2 ? StageValueAlarm : StageValueIdle;
            Dt1ValueBrush = dt1 ? StageValueWarn : StageValueIdle;
            Dt2ValueBrush = dt2 ? StageValueAlarm : StageValueIdle;

            // Stage 2 takes priority: a mask with both S1 and S2 gives the alarm brush here.
            LegacyValueBrush = s2 ? StageValueAlarm : (s1 ? StageValueWarn : StageValueIdle);
        }

        public int SettingBorderThickness
        {
            get
            {
                return _SettingBorderThickness;
            }
            set
            {
                SetProperty(ref _SettingBorderThickness, value);
            }
        }

        public string TimeDeviceMain
        {
            get
            {
                // Built from Global.GetTimeDevice, which UpdateSettings updates only with readings
                // from the year 2000 or later.
                return Global.GetTimeDevice().ToString("HH:mm:ss");
            }
        }

        public string DateDeviceMain
        {
            get
            {
                return Global.GetTimeDevice().ToString("dd.MM.yyyy");
            }
        }

        public int currentMeasureUnit
        {
            get
            {
                return _currentMeasureUnit;
            }
            set
            {
                SetProperty(ref _currentMeasureUnit, value);
            }
        }

        public DateTime WarriningResetTime
        {
            get
            {
                // Changes only when the device reports a non-zero reset time, so the last valid
                // time stays on screen.
                return _warriningResetTime;
            }
            set
            {
                SetProperty(ref _warriningResetTime, value);
            }
        }

        public DateTime AlertResetTime
        {
            get
            {
                return _alertResetTime;
            }
            set
            {
                SetProperty(ref _alertResetTime, value);
            }
        }

        public string LastJournalWarrnigInfo
        {
            get
            {
                // Rebuilt on every pass inside the device window from WarringDate, with the month
                // name from the current culture.
                return _lastJournalWarrnigInfo;
            }
            set
            {
                SetProperty(ref _lastJournalWarrnigInfo, value);
            }
        }

        public string LastJournalAlertInfo
        {
            get
            {
                return _lastJournalAlertInfo;
            }
            set
            {
                SetProperty(ref _lastJournalAlertInfo, value);
            }
        }

        public DateTime WarringDate
        {
            get
            {
                return _warringDate;
            }
            set
            {
                SetProperty(ref _warringDate, value);
            }
        }

        public DateTime AlertDate
        {
            get
            {
                return _alertDate;
            }

            set
            {
                SetProperty(ref _alertDate, value);
            }
        }

        /// <summary>
        /// Number of decimals for temperature text. It is loaded from the SignPos registry value (0
        /// when absent) and raises no change notification.
        /// </summary>
        public int SignPosTemp { get; set; }

        public bool IsAlertNow
        {
            // Taken from output element 1 on passes inside the device window; IsWarrningNow takes
            // element 0 from the same read.
            get
            {
                return _isAlertNow;
            }
            set
            {
                SetProperty(ref _isAlertNow, value);
            }
        }

        public bool IsWarrningNow
        {
            get
            {
                return _isWarrningNow;
            }
            set
            {
                SetProperty(ref _isWarrningNow, value);
            }
        }

        public string PaleteRangeString
        {
            get
            {
                return paleteRangeString;
            }
            set
            {
                SetProperty(ref paleteRangeString, value);
            }
        }

        public ModelSetting CorrectionMode
        {
            get
            {
                return _CorrectionMode;
            }
            set
            {
                // Filled from the register whose Id is given in Init, on passes that load settings
                // from the device, including while Global.IsUnloaded is set.
                SetProperty(ref _CorrectionMode, value);
            }
        }

        public ModelSetting AlertLevel
        {
            get
            {
                return _AlertLevel;
            }
            set
            {
                SetProperty(ref _AlertLevel, value);
            }
        }

        /// <summary>
        /// Formats the stage-1 threshold with SignPosTemp decimals. Example: 71 becomes "159.8" in
        /// °F with one decimal place. The setter takes text in the same unit and writes the
        /// threshold; text that is not a number, such as "-" or "--", sets it to 0.
        /// </summary>
        public string AdmissibleTempStr
        {
            get
            {
                string result;
                if (!Global.TempF)
                {
                    // Rounds before formatting, so with SignPosTemp 0 a value of 25.6 is shown as
                    // "26".
                    result = Math.Round(System.Convert.ToDouble(_AdmissibleTemp.Value), this.SignPosTemp).ToString(string.Format("F{0}", this.SignPosTemp));
                }
                else
                {
                    result = Math.Round((System.Convert.ToDouble(_AdmissibleTemp.Value) * 1.8 + 32.0), this.SignPosTemp).ToString(string.Format("F{0}", this.SignPosTemp));
                }
                return result;
            }
            set
            {
                float f;
                if (TryParseTempString(value, out f))
                {
                    // °F input is turned back into °C, and the uint cast truncates: "160" in °F
                    // gives 71.1 and is stored as 71.
                    _AdmissibleTemp.Value = (uint)(Global.TempF ? (f - 32.0) / 1.8 : f);
                }
                else
                {
                    _AdmissibleTemp.Value = 0;
                }
            }

        }

        public ModelSetting AdmissibleTemp
        {
            get
            {
                // Holds the register value in °C; AdmissibleTempStr formats it for display.
                return _AdmissibleTemp;
            }
            set
            {
                SetProperty(ref _AdmissibleTemp, value);
            }
        }

        public ModelSetting AdmissibleTempF
        {
            get
            {
                // Uses the same register Id as AdmissibleTemp. UpdateSettings fills it with that
                // register converted to °F, truncated: 71 gives 159.8, stored as 159.
                return _AdmissibleTempF;
            }
            set
            {
                SetProperty(ref _AdmissibleTempF, value);
            }
        }

        public ModelSetting AdmissibleTempStage2
        {
            get
            {
                // Stage 2 threshold in °C; AdmissibleTempFStage2 mirrors it in °F the same way as
                // the stage 1 pair.
                return _AdmissibleTempStage2;
            }
            set
            {
                SetProperty(ref _AdmissibleTempStage2, value);
            }
        }

        public ModelSetting AdmissibleTempFStage2
        {
            get
            {
                return _AdmissibleTempFStage2;
            }
            set
            {
                SetProperty(ref _AdmissibleTempFStage2, value);
            }
        }

        public bool FlagFWUpper450
        {
            get
            {
                return flagFWUpper450;
            }
            set
            {
                // Mirrored into Global so that other screens read the same firmware gate.
                SetProperty(ref flagFWUpper450, value);
                Global.FlagFWUpper450 = value;
            }
        }

        public bool FlagFWUpper470
        {
            get
            {
                return flagFWUpper470;
            }
            set
            {
                SetProperty(ref flagFWUpper470, value);
                Global.FlagFWUpper470 = value;
            }
        }

        public bool FlagFWUpper500
        {
            get
            {
                return flagFWUpper500;
            }
            set
            {
                SetProperty(ref flagFWUpper500, value);
                Global.FlagFWUpper500 = value;
            }
        }

        /// <summary>
        /// Read live from Global; the NotifierStatic relay raises this name when it changes.
        /// </summary>
        public bool FwHasDtPixMaps => Global.FwHasDtPixMaps;

        public ModelSetting WarningDelay
        {
            get
            {
                // Raw register value. WarningDelayMin shows the same register in minutes.
                return _WarningDelay;
            }
            set
            {
                SetProperty(ref _WarningDelay, value);
            }
        }

        public ModelSetting WarningDelayMin
        {
            get
            {
                // Register value divided by 60 in integer arithmetic: 150 gives 2 and 59 gives 0.
                return _WarningDelayMin;
            }
            set
            {
                SetProperty(ref _WarningDelayMin, value);
            }
        }

        public ModelSetting WarningDelayStage2
        {
            get
            {
                // Stage 2 counterpart of WarningDelay; WarningDelayMinStage2 shows the same
                // register divided by 60.
                return _WarningDelayStage2;
            }
            set
            {
                SetProperty(ref _WarningDelayStage2, value);
            }
        }

        public ModelSetting WarningDelayMinStage2
        {
            get
            {
                return _WarningDelayMinStage2;
            }
            set
            {
                SetProperty(ref _WarningDelayMinStage2, value);
            }
        }

        public ModelSetting K_back
        {
            get
            {
                // Copied straight from its register on passes that load the settings.
                return _k_back;
            }
            set
            {
                SetProperty(ref _k_back, value);
            }
        }

        public ModelSetting K_backStage2
        {
            get
            {
                return _k_backStage2;
            }
            set
            {
                SetProperty(ref _k_backStage2, value);
            }
        }

        public string TempMin
        {
            get
            {
                // Set on live passes from measures[0], rounded to SignPosTemp decimals.
                return _tempMin;
            }
            set
            {
                SetProperty(ref _tempMin, value);
            }
        }

        public float MaxTempOverheat
        {
            get
            {
                return _maxTempOverheat;
            }
            set
            {
                SetProperty(ref _maxTempOverheat, value);
                NotifyPropertyChanged("MaxTempOverheat");
                NotifyPropertyChanged("MaxTempOverheatStr");
            }
        }

        public string MaxTempOverheatStr
        {
            get
            {
                string result;
                if (!Global.TempF)
                {
                    // Math.Floor removes the fraction before formatting, so with SignPosTemp 1 the
                    // value 71.9 becomes "71.0 °C". In °F it is 161.42 floored to "161.0 °F".
                    result = Math.Floor(System.Convert.ToDouble(_maxTempOverheat)).ToString(string.Format("F{0}", this.SignPosTemp)) + " °C";
                }
                else
                {
                    result = Math.Floor((System.Convert.ToDouble(_maxTempOverheat) * 1.8 + 32.0)).ToString(string.Format("F{0}", this.SignPosTemp)) + " °F";
                }

                return result;
            }
            set
            {
                float f;
                // Input is taken as a number without the unit suffix that the getter adds.
                if (TryParseTempString(value, out f))
                    SetProperty(ref _maxTempOverheat, f);
                else
                    SetProperty(ref _maxTempOverheat, 0f);
            }

        }


        public float LengthOverheat
        {
            get
            {
                return _lengthOverheat;
            }
            set
            {
                SetProperty(ref _lengthOverheat, value);
                NotifyPropertyChanged("LengthOverheat");
            }
        }

        public float MaximetrTemperature
        {
            get
            {
                // Filled from the word at byte offset 2 of the maximum-reading block read in
                // UpdateSettings.
                return _maximetrTemperature;
            }
            set
            {
                SetProperty(ref _maximetrTemperature, value);
                NotifyPropertyChanged("MaximetrTemperature");
                NotifyPropertyChanged("MaximetrTemperatureStr");
            }
        }

        public string MaximetrTemperatureStr
        {
            get
            {
                string result;
                if (!Global.TempF)
                {
                    // Rounded, not floored, unlike MaxTempOverheatStr and OverHeatStr.
                    result = Math.Round(System.Convert.ToDouble(_maximetrTemperature), this.SignPosTemp).ToString(string.Format("F{0}", this.SignPosTemp));
                }
                else
                {
                    result = Math.Round((System.Convert.ToDouble(_maximetrTemperature) * 1.8 + 32.0), this.SignPosTemp).ToString(string.Format("F{0}", this.SignPosTemp));
                }

                return result;
            }
            set
            {
                float f;
                if (TryParseTempString(value, out f))
                    SetProperty(ref _maximetrTemperature, f);
                else
                    SetProperty(ref _maximetrTemperature, 0f);
            }

        }

        public float OverHeat
        {
            get
            {
                // Set from measures[14] on live passes, or from the cached Global.OverHeat text
                // while the journal state is shown.
                return _overHeat;
            }
            set
            {
                SetProperty(ref _overHeat, value);
                NotifyPropertyChanged("OverHeatStr");
            }

        }

        public string OverHeatStr
        {
            get
            {
                string result;
                if (!Global.TempF)
                {
                    // Floored before formatting: 12.7 gives "12" when SignPosTemp is 0. In °F,
                    // 12.7 becomes 54.86 and is floored to "54".
                    result = Math.Floor(System.Convert.ToDouble(_overHeat)).ToString(string.Format("F{0}", this.SignPosTemp));
                }
                else
                {
                    result = Math.Floor((System.Convert.ToDouble(_overHeat) * 1.8 + 32.0)).ToString(string.Format("F{0}", this.SignPosTemp));
                }
                return result;
            }
            set
            {
                float f;
                if (TryParseTempString(value, out f))
                    SetProperty(ref _overHeat, f);
                else
                    SetProperty(ref _overHeat, 0f);
            }
        }

        public string MaximetrTimestamp
        {
            get
            {
                // Date and time text built from the maximum-reading block after time zone
                // correction.
                return _maximetrTimestamp;
            }
            set
            {
                SetProperty(ref _maximetrTimestamp, value);
                NotifyPropertyChanged("MaximetrTimestamp");
            }
        }

        public float TempEnvariment
        {
            get
            {
                // Set from measures[1] on live passes, or parsed from Global.TempEnvariment while
                // the journal state is shown.
                return _tempEnvariment;
            }
            set
            {
                // Ambient text depends on this value, so both string forms are raised along with
                // it.
                SetProperty(ref _tempEnvariment, value);
                NotifyPropertyChanged("TempEnvarimentStr");
                NotifyPropertyChanged("AmbientLiveStr");
            }
        }

        /// <summary>С устройства: при неисправном датчике — прочерк.</summary>
        public string AmbientLiveStr => ErrSensor ? "--" : TempEnvarimentStr;

        /// <summary>
        /// Empty during a sensor fault so that the "--" placeholder appears without a unit. The
        /// unit follows the TempF property here rather than Global.TempF.
        /// </summary>
        public string AmbientLiveUnit => ErrSensor ? "" : (TempF ? "°F" : "°C");

        public System.Windows.Media.Brush AmbientExceedBrush =>
            ErrSensor ? AmbientExceedDim : AmbientExceedIdle;

        public string TempEnvarimentStr
        {
            get
            {
                string result;
                if (!Global.TempF)
                {
                    // Formatted the same way as MaximetrTemperatureStr: rounded to SignPosTemp
                    // decimals, with °F worked out as value × 1.8 + 32.
                    result = Math.Round(System.Convert.ToDouble(_tempEnvariment), this.SignPosTemp).ToString(string.Format("F{0}", this.SignPosTemp));
                }
                else
                {
                    result = Math.Round((System.Convert.ToDouble(_tempEnvariment) * 1.8 + 32.0), this.SignPosTemp).ToString(string.Format("F{0}", this.SignPosTemp));
                }
                return result;
            }
            set
            {
                float f;
                if (TryParseTempString(value, out f))
                    SetProperty(ref _tempEnvariment, f);
                else
                    SetProperty(ref _tempEnvariment, 0f);
            }
        }

        public string TimeEnvarimentStr
        {
            get
            {
                string result;

                // Only the getter has an effect: the label follows Global.TimeM alone.
                if (Global.TimeM == false)
                {
                    result = "с";
                }
                else
                {
                    result = "мин";
                }

                return result;
            }

            set
            {

            }
        }

        public bool DI
        {
            get
            {
                // Taken from input element 0 on each pass that reads the inputs successfully.
                return _di;
            }
            set
            {
                SetProperty(ref _di, value);
            }
        }

        public bool DO1
        {
            get
            {
                return _do1;
            }
            set
            {
                SetProperty(ref _do1, value);
            }
        }

        public bool DO2
        {
            get
            {
                return _do2;
            }
            set
            {
                SetProperty(ref _do2, value);
            }
        }

        public string ErrMatrixTimestamp
        {
            get
            {
                // The getter adds the fault-time label in front of the stored text, so the stored
                // value holds only the date and time.
                return "Время фиксации неисправности: " + _errMatrixTimestamp;
            }
            set
            {
                SetProperty(ref _errMatrixTimestamp, value);
            }
        }

        public string ErrSensorTimestamp
        {
            get
            {
                // Filled together with ErrMatrixTimestamp and only while ErrDiagnostic is set.
                return "Время фиксации неисправности: " + _errSensorTimestamp;
            }
            set
            {
                SetProperty(ref _errSensorTimestamp, value);
            }
        }

        public string ErrMicrophoneTimestamp
        {
            get
            {
                return _errMicrophoneTimestamp;
            }
            set
            {
                SetProperty(ref _errMicrophoneTimestamp, value);
            }
        }

        public bool ErrDiagnostic
        {
            get
            {
                // True when the matrix, sensor or microphone flag is set. It keeps its last value
                // when the diagnostic read returns null, and it decides whether the timestamps are
                // read.
                return _errDiagnostic;
            }
            set
            {
                SetProperty(ref _errDiagnostic, value);
            }
        }

        public bool ErrMatrix
        {
            get
            {
                return _errMatrix;
            }
            set
            {
                SetProperty(ref _errMatrix, value);
            }
        }

        public bool ErrSensor
        {
            get
            {
                return _errSensor;
            }
            set
            {
                // The ambient text, unit and brush all depend on this flag, so they are raised
                // with it.
                SetProperty(ref _errSensor, value);
                NotifyPropertyChanged("AmbientLiveStr");
                NotifyPropertyChanged("AmbientLiveUnit");
                NotifyPropertyChanged("AmbientExceedBrush");
            }
        }
        public bool ErrMicrophone
        {
            get
            {
                return _errMicrophone;
            }
            set
            {
                SetProperty(ref _errMicrophone, value);
            }
        }
        public System.Windows.Media.Brush AOSColor
        {
            get
            {
                // Set by UpdateSettings to white on live passes, or to the warning or alarm brush
                // from the journal stage.
                return _AOSColor;
            }
            set
            {
                SetProperty(ref _AOSColor, value);
                NotifyPropertyChanged("AOSColor");
            }
        }

        private void ModelChangedEventHandler(object sender, PropertyChangedEventArgs e)
        {
            // Each setting's Name matches the property name it was created under in Init, so a
            // Value change raises that property and also "Ntc".
            if (sender is ModelSetting && e.PropertyName == "Value")
            {
                NotifyPropertyChangedNew((sender as ModelSetting).Name);
                NotifyPropertyChangedNew("Ntc");
            }
        }

        public void Init()
        {
            // Settings are created only when the port is open or the app is in offline mode.
            if (!Global.modbusClient.GetMemMap(DeviceId.Current).modbusTransport.SerialIsOpen() & !Global.isOfflineMode)
                return;

            // The null checks create each setting once and subscribe the handler once, so Init can
            // run on every pass.
            if (CorrectionMode == null)
            {
                CorrectionMode = new ModelSetting(160, "CorrectionMode") {IsForceSave = true };
                CorrectionMode.PropertyChanged += ModelChangedEventHandler;
            }

            if (AlertLevel == null)
            {
                AlertLevel = new ModelSetting((int)KakIdUst.AVE_ID_SET_alertLevel, "AlertLevel") {IsForceSave = true };
                AlertLevel.PropertyChanged += ModelChangedEventHandler;
            }

            if (AdmissibleTemp == null)
            {
                AdmissibleTemp = new ModelSetting((int)KakIdUst.AVE_ID_SET_admissibleTemp, "AdmissibleTemp");
                AdmissibleTemp.PropertyChanged += ModelChangedEventHandler;
            }

            if (AdmissibleTempF == null)
            {
                AdmissibleTempF = new ModelSetting((int)KakIdUst.AVE_ID_SET_admissibleTemp, 32, 572, "AdmissibleTempF");
                AdmissibleTempF.PropertyChanged += ModelChangedEventHandler;
            }

            if (AdmissibleTempStage2 == null)
            {
                AdmissibleTempStage2 = new ModelSetting((int)KakIdUst.AVE_ID_SET_admissibleTempStage2, "AdmissibleTempStage2");
                AdmissibleTempStage2.PropertyChanged += ModelChangedEventHandler;
            }

            if (AdmissibleTempFStage2 == null)
            {
                AdmissibleTempFStage2 = new ModelSetting((int)KakIdUst.AVE_ID_SET_admissibleTempStage2, 32, 572, "AdmissibleTempFStage2");
                AdmissibleTempFStage2.PropertyChanged += ModelChangedEventHandler;
            }

            if (WarningDelay == null)
            {
                WarningDelay = new ModelSetting((int)KakIdUst.AVE_ID_SET_warrningDelay, "WarningDelay");
                WarningDelay.PropertyChanged += ModelChangedEventHandler;
            }

            if (WarningDelayMin == null)
            {
                WarningDelayMin = new ModelSetting((int)KakIdUst.AVE_ID_SET_warrningDelay, 1, 30, "WarningDelayMin");
                WarningDelayMin.PropertyChanged += ModelChangedEventHandler;
            }

            if (WarningDelayStage2 == null)
            {
                WarningDelayStage2 = new ModelSetting((int)KakIdUst.AVE_ID_SET_warrningDelayStage2, "WarningDelayStage2");
                WarningDelayStage2.PropertyChanged += ModelChangedEventHandler;
            }

            if (WarningDelayMinStage2 == null)
            {
                WarningDelayMinStage2 = new ModelSetting((int)KakIdUst.AVE_ID_SET_warrningDelayStage2, 1, 30, "WarningDelayMinStage2");
                WarningDelayMinStage2.PropertyChanged += ModelChangedEventHandler;
            }

            if (K_back == null)
            {
                K_back = new ModelSetting((int)KakIdUst.AVE_ID_SET_k_back, 10, 100, 1, 1, "K_back", 95);
                K_back.PropertyChanged += ModelChangedEventHandler;
            }

            if (K_backStage2 == null)
            {
                K_backStage2 = new ModelSetting((int)KakIdUst.AVE_ID_SET_k_backStage2, 10, 100, 1, 1, "K_backStage2", 95);
                K_backStage2.PropertyChanged += ModelChangedEventHandler;
            }

            // Called before Global.VersionPo is read below.
            Global.EnsureDeviceVersion();

            // Passes the same change handler to the shared NTC state on every Init call.
            Ntc.BindDeviceSettings(ModelChangedEventHandler);

            // Example: with VersionPo 470 the 500 gate is false and the 470 and 450 gates are
            // true. With 450, all three gates are false.
            if (System.Convert.ToInt16(Global.VersionPo) >= 500)
            {
                FlagFWUpper500 = true;

            }
            else
            {
                FlagFWUpper500 = false;
            }

            if (System.Convert.ToInt16(Global.VersionPo) >= 470)
            {
                FlagFWUpper470 = true;
            }
            else
            {
                FlagFWUpper470 = false;
            }

            if (System.Convert.ToInt16(Global.VersionPo) > 450)
            {
                FlagFWUpper450 = true;
            }
            else
            {
                FlagFWUpper450 = false;
            }

        }

        /// <summary>
        /// Returning false means the pass did nothing and lets the loop check for a pause or a lost
        /// connection. Returning true means the pass ran, even when no settings came back.
        /// </summary>
        protected override bool UpdateSettings(CancellationToken cancellationToken)
        {
            if (Global.isOfflineMode)
                return false;

            if (!Global.IsDeviceWindow)
            {
                // The 2-second sleep before returning keeps the loop from polling quickly while
                // the device window is closed.
                Thread.Sleep(2000);
                return false;
            }

            if (Global.IsPauseDeviceThreadUpdate)
                return false;

            // Retries creating the settings, which may have failed while the port was still
            // closed.
            Init();

            if (!Global.modbusClient.GetMemMap(DeviceId.Current).modbusTransport.SerialIsOpen() & !Global.isOfflineMode)
                return false;

            // Example: 3 seconds after the last refresh the cached block is reused, and after 6
            // seconds it is read again. With the loop's 2.5-second wait, a fresh read happens
            // about every second pass.
            bool useCachedSettings;
            if (allUstValue != null)
            {
                var elapsed = DateTime.Now - _lastUstRefresh;
                useCachedSettings = elapsed.TotalSeconds < 5;
            }
            else
                useCachedSettings = false;

            bool settingsLoadedNow = false;
            if (!Global.isOfflineMode)
            {
                if (!useCachedSettings)
                {
                    allUstValue = Global.modbusClient.GetMemMap(DeviceId.Current).GetSettings(false);
                    _lastUstRefresh = DateTime.Now;
                    settingsLoadedNow = true;
                }
            }
            else
            {
                allUstValue = Global.allUstValue;
            }

            // A missing block counts as a finished pass (true), so the loop does not treat it as a
            // connection failure.
            if (allUstValue == null)
            {
                Thread.Sleep(2000);
                return true;
            }

            // Checked again because the settings read can take long enough for a pause to begin.
            if (Global.IsPauseDeviceThreadUpdate)
                return true;

            // Only freshly read blocks are copied; cached passes leave the ModelSetting values
            // unchanged. Nothing is copied while the journal state is shown.
            if (!Global.IsUnloaded && allUstValue != null && settingsLoadedNow)
            {
                AdmissibleTemp.Value = allUstValue[AdmissibleTemp.Id];
                // The °F mirror is computed from the same register: 71 gives 159.8, truncated to
                // 159.
                AdmissibleTempF.Value = (uint)(allUstValue[AdmissibleTemp.Id] * 1.8 + 32.0);

                WarningDelay.Value = allUstValue[WarningDelay.Id];
                // Integer division by 60 turns the delay register into whole minutes: 150 gives 2.
                WarningDelayMin.Value = allUstValue[WarningDelayMin.Id] / 60u;
                WarningDelayStage2.Value = allUstValue[WarningDelayStage2.Id];
                WarningDelayMinStage2.Value = allUstValue[WarningDelayMinStage2.Id] / 60u;

                K_back.Value = allUstValue[K_back.Id];
                K_backStage2.Value = allUstValue[K_backStage2.Id];

                AdmissibleTempStage2.Value = allUstValue[AdmissibleTempStage2.Id];
                AdmissibleTempFStage2.Value = (uint)(allUstValue[AdmissibleTempStage2.Id] * 1.8 + 32.0);

                Ntc.ApplyFromDevice(allUstValue);
            }

            if (allUstValue != null && settingsLoadedNow)
            {
                // Copied whenever the settings were just read, including while Global.IsUnloaded
                // is set.
                CorrectionMode.Value = allUstValue[CorrectionMode.Id];
                currentMeasureUnit = (int)allUstValue[(int)KakIdUst.AVE_ID_SET_measureUnit];
            }

            // Clearing first means a throwing read leaves null rather than the previous pass's
            // flags.
            dis = null;
            dis = Global.modbusClient.GetMemMap(DeviceId.Current).GetDI();
            if (dis != null)
                DI = dis[0];

            dos = null;
            dos = Global.modbusClient.GetMemMap(DeviceId.Current).GetDO();
            if (dos != null)
            {
                DO1 = dos[0];
                DO2 = dos[1];
            }

            diagnostics = null;
            diagnostics = Global.modbusClient.GetMemMap(DeviceId.Current).GetDiagnostic();
            if (diagnostics != null)
            {
                ErrMatrix = diagnostics[0];
                ErrSensor = diagnostics[1];
                // Element 9 is the third flag that counts toward ErrDiagnostic, together with 0
                // and 1.
                ErrMicrophone = diagnostics[9];

                if (diagnostics[0] || diagnostics[1] || diagnostics[9])
                {
                    ErrDiagnostic = true;
                }
                else
                {
                    ErrDiagnostic = false;
                }
            }

            if (ErrDiagnostic)
            {
                // Element 0 holds the matrix fault time and element 1 the sensor fault time, both
                // corrected with Global.TimeZoneOffset.
                int[] diagnosticTimestamps = Global.modbusClient.GetMemMap(DeviceId.Current).GetDiagnosticTimestamp();

                if (diagnosticTimestamps != null)
                {
                    ErrMatrixTimestamp = Convert.FromUnixTimeSec(Utilites.Utilites.TimeZoneCorrectionInt(diagnosticTimestamps[0], ref Global.TimeZoneOffset)).ToLongDateString() + " " + Convert.FromUnixTimeSec(Utilites.Utilites.TimeZoneCorrectionInt(diagnosticTimestamps[0], ref Global.TimeZoneOffset)).ToLongTimeString();
                    ErrSensorTimestamp = Convert.FromUnixTimeSec(Utilites.Utilites.TimeZoneCorrectionInt(diagnosticTimestamps[1], ref Global.TimeZoneOffset)).ToLongDateString() + " " + Convert.FromUnixTimeSec(Utilites.Utilites.TimeZoneCorrectionInt(diagnosticTimestamps[1], ref Global.TimeZoneOffset)).ToLongTimeString();
                }
            }

            // The seconds value is put together from bytes 4 to 7: on little-endian hardware the
            // word at byte 6 becomes the high half and the word at byte 4 the low half. Example:
            // bytes 00 02 00 01 give 0x00010002 = 65538.
            var maximetrTimestampByte = Global.modbusClient.GetMemMap(DeviceId.Current).GetMaximetrTimestamp();
            var resMaximetrTimestamp = new byte[4];
            if (maximetrTimestampByte != null)
            {
                resMaximetrTimestamp[3] = maximetrTimestampByte[6];
                resMaximetrTimestamp[2] = maximetrTimestampByte[7];
                resMaximetrTimestamp[1] = maximetrTimestampByte[4];
                resMaximetrTimestamp[0] = maximetrTimestampByte[5];

                uint maximetrSeconds = BitConverter.ToUInt32(resMaximetrTimestamp, 0);
                MaximetrTimestamp = Convert.FromUnixTimeSec(Utilites.Utilites.TimeZoneCorrectionLong(maximetrSeconds, ref Global.TimeZoneOffset)).ToShortDateString() + " " + Convert.FromUnixTimeSec(Utilites.Utilites.TimeZoneCorrectionLong(maximetrSeconds, ref Global.TimeZoneOffset)).ToLongTimeString();
                MaximetrTemperature = Convert.GetWord(maximetrTimestampByte, 2);
            }

            measures = null;
            measures = Global.modbusClient.GetMemMap(DeviceId.Current).GetAOSPrimary();
            // Any other length or a null read leaves every measure-based property unchanged for
            // this pass.
            if (measures != null && measures.Length == 15)
            {
                if (!Global.IsUnloaded)
                {
                    // Live values: full border, white panel and no stage highlighting.
                    SettingBorderThickness = 1;
                    AOSColor = System.Windows.Media.Brushes.White;
                    SetJournalStageHighlight(false);

                    TempMin = Math.Round(System.Convert.ToDouble(measures[0]), SignPosTemp).ToString(string.Format("F{0}", SignPosTemp));
                    OverHeat = measures[14];
                    TempEnvariment = measures[1];
                }
                else
                {
                    // Journal state: border hidden and minimum cleared, with overheat and ambient
                    // taken from cached Global strings only when they parse.
                    SettingBorderThickness = 0;
                    TempMin = "";
                    if (TryParseTempString(Global.OverHeat, out float overHeatCache))
                        OverHeat = overHeatCache;

                    // The panel colour is the alarm brush for an alarm stage and the warning brush
                    // for any other stage.
                    if (!Zalsaria.Model.JournalModel.IsAlarmStage(Global.Stage, Global.StageIsMask))
                        AOSColor = StageValueWarn;
                    else
                        AOSColor = StageValueAlarm;
                    RefreshStageValueBrushes();
                    if (TryParseTempString(Global.TempEnvariment, out float tempEnvCache))
                        TempEnvariment = tempEnvCache;
                }
            }
            if (Global.IsDeviceWindow)
            {
                // A failed time read is ignored, and a date earlier than the year 2000 is not
                // applied, so the previous device time stays.
                try
                {
                    DateTime timeDevice = Global.modbusClient.GetMemMap(DeviceId.Current).GetDateTime(ref Global.TimeZoneOffset);

                    if (timeDevice.Year >= 2000)
                    {
                        Global.SetTimeDevice(timeDevice);
                    }

                }
                catch
                {

                }


                DateTime warningResetTime = Global.modbusClient.GetMemMap(DeviceId.Current).GetDateTimeWarrningReset();
                // A zero DateTime means the device reported no time, and the last known value is
                // kept.
                if (warningResetTime != new DateTime(0L))
                {
                    WarriningResetTime = warningResetTime;
                }
                DateTime alertResetTime = Global.modbusClient.GetMemMap(DeviceId.Current).GetDateTimeAlertReset();
                if (alertResetTime != new DateTime(0L))
                {
                    AlertResetTime = alertResetTime;
                }
                DateTime warningSetTime = Global.modbusClient.GetMemMap(DeviceId.Current).GetDateTimeWarrningSet();
                if (warningSetTime != new DateTime(0L))
                {
                    WarringDate = warningSetTime;
                }
                // Rebuilt on every pass even when the date has not changed, with the month name
                // from the current culture.
                LastJournalWarrnigInfo = "срабатывание \n" + WarringDate.ToString("dd MMMM yyyy") + "\n" + WarringDate.ToString("HH:mm:ss");
                DateTime alertSetTime = Global.modbusClient.GetMemMap(DeviceId.Current).GetDateTimeAlertSet();
                if (alertSetTime != new DateTime(0L))
                {
                    AlertDate = alertSetTime;
                }
                LastJournalAlertInfo = "срабатывание \n" + AlertDate.ToString("dd MMMM yyyy") + "\n" + AlertDate.ToString("HH:mm:ss");

                // Outputs are read a second time to set the live warning and alert flags.
                bool[] outputs = Global.modbusClient.GetMemMap(DeviceId.Current).GetDO();
                if (outputs != null)
                {
                    IsWarrningNow = outputs[0];
                    IsAlertNow = outputs[1];
                }
            }
            return true;
        }

        public override void UpdateCurrentModelZalsaria(CancellationToken cancellationToken)
        {
            int pollingThreadId = Thread.CurrentThread.ManagedThreadId;
            Logger.Info($"Опрос главного экрана: поток {pollingThreadId} запущен");

            // Gives the transport a callback that reports cancellation of this token.
            if (Global.modbusClient.GetMemMap(DeviceId.Current).modbusTransport.SerialIsOpen())
            {
                Global.modbusClient.GetMemMap(DeviceId.Current).modbusTransport.setStopFlag(() =>
                {
                    return cancellationToken.IsCancellationRequested;
                });
            }

            // Kept as the reason when the loop ends because the token was cancelled.
            string exitReason = "токен отменён (страница устройства скрыта)";
            // ex.ToString includes the stack trace, so the same failure from the same place is
            // logged only once until a pass succeeds again.
            string firstFailureSignature = null;
            bool pauseLogged = false;
            try
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    if (Global.IsAppClosing)
                    {
                        exitReason = "закрытие приложения";
                        return;
                    }

                    if (Global.isOfflineMode)
                    {
                        exitReason = "офлайн-режим";
                        return;
                    }

                    if (!Global.IsDeviceWindow)
                    {
                        exitReason = "выход с устройства";
                        return;
                    }

                    bool updateSucceeded;
                    try
                    {
                        updateSucceeded = UpdateSettings(cancellationToken);
                        if (firstFailureSignature != null)
                        {
                            Logger.Info($"Опрос главного экрана: проход снова выполняется без ошибок (поток {pollingThreadId})");
                            firstFailureSignature = null;
                        }
                    }
                    catch (Exception ex)
                    {
                        string signature = ex.ToString();
                        if (signature != firstFailureSignature)
                        {
                            Logger.Error(ex, $"Опрос главного экрана: исключение в проходе, опрос продолжается (поток {pollingThreadId})");
                        }
                        firstFailureSignature = signature;
                        // A thrown pass is treated as finished, so it does not trigger the
                        // connection check; the next pass simply tries again.
                        updateSucceeded = true;
                    }

                    if (!updateSucceeded)
                    {
                        // While paused or showing the journal inside the device window, the loop
                        // keeps waiting and logs the pause only once.
                        if ((Global.IsPauseDeviceThreadUpdate || Global.IsUnloaded)
                            && Global.IsDeviceWindow && !Global.IsAppClosing)
                        {
                            if (!pauseLogged)
                            {
                                Logger.Debug($"Опрос главного экрана: пауза (IsPause={Global.IsPauseDeviceThreadUpdate}, журнал={Global.IsUnloaded}), ждём");
                            }
                            pauseLogged = true;
                        }
                        else if (!CheckConnectAndMessage() && (!Global.IsDeviceWindow || Global.IsAppClosing))
                        {
                            exitReason = "потеря связи, пользователь вышел с устройства";
                            return;
                        }
                    }
                    else if (pauseLogged)
                    {
                        Logger.Debug("Опрос главного экрана: пауза снята, опрос возобновлён");
                        pauseLogged = false;
                    }

                    // WaitOne returns true as soon as the token is cancelled, so the loop stops at
                    // once instead of waiting the full 2.5 seconds.
                    if (cancellationToken.WaitHandle.WaitOne(2500))
                        break;
                }
            }
            catch (Exception ex)
            {
                exitReason = "необработанное исключение";
                Logger.Error(ex, $"Опрос главного экрана: поток {pollingThreadId} упал");
            }
            finally
            {
                Logger.Info($"Опрос главного экрана: поток {pollingThreadId} остановлен, причина: {exitReason}");
                // Runs on every exit path, including exceptions, after the stop callback set
                // above.
                Global.modbusClient.GetMemMap(DeviceId.Current).modbusTransport.ResetStopFlag();
            }
        }

        /// <summary>
        /// Saves the decimal places and the palette range under HKCU\MT\ZALSARIA and creates the keys
        /// when they are missing. Registry errors are ignored.
        /// </summary>
        public void SetDataToReg()
        {
            try
            {
                RegistryKey currentUser = Registry.CurrentUser;
                // Opened writable because values are written into the subkey below.
                RegistryKey registryKey = currentUser.OpenSubKey("MT", true);
                if (registryKey == null)
                {
                    registryKey = currentUser.CreateSubKey("MT", true);
                }
                RegistryKey zalsariaKey = registryKey.OpenSubKey("ZALSARIA", true);
                if (zalsariaKey == null)
                {
                    zalsariaKey = registryKey.CreateSubKey("ZALSARIA", true);
                }
                // An int is stored as a DWORD, which matches the (int) cast in GetDataReg.
                zalsariaKey.SetValue("SignPos", SignPosTemp);
                zalsariaKey.SetValue("PaleteRange", PaleteRangeString);
            }
            catch
            {
            }
        }

        public void GetDataReg()
        {
            try
            {
                // OpenSubKey returns null when MT is missing, and the chained call then throws
                // into the empty catch. That leaves SignPosTemp and the palette range unchanged.
                // The ?. below covers only a missing ZALSARIA key.
                RegistryKey registryKey = Registry.CurrentUser.OpenSubKey("MT").OpenSubKey("ZALSARIA");
                object value = registryKey?.GetValue("SignPos");
                if (value != null)
                {
                    SignPosTemp = (int)value;
                }
                else
                {
                    // A missing value means zero decimals.
                    SignPosTemp = 0;
                }
                object paleteRange = registryKey?.GetValue("PaleteRange");
                // Without a saved range, the palette keeps its current value, which is the heat
                // map default unless something else set it.
                if (paleteRange != null)
                {
                    PaleteRangeString = (string)paleteRange;
                }
            }
            catch
            {
            }
        }
    }
}
