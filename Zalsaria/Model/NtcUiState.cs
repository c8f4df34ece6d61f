using System;
using System.ComponentModel;
using Modbus.MemoryMap.MemoryMapDevice;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace Zalsaria.Model
{
    /// <summary>
    /// Уставки превышения над окружающей температурой (dT) и кривая датчика NTC
    /// </summary>
    public class NtcUiState : Notifier
    {
        /// <summary>
        /// Точки таблицы NTC идут от -40 °C через 5 °C: 29 точек доходят до +100 °C.
        /// </summary>
        private const int NtcTempStart = -40;
        private const int NtcTempStep = 5;

        /// <summary>
        /// Кривая по умолчанию: NTC 10 кОм при 25 °C, B = 3950.
        /// </summary>
        private const double NtcR25 = 10000.0;
        private const double NtcBeta = 3950.0;

        private bool _isOverlayOpen = false;
        private bool _ambientTimeM = false;
        private uint[] _ntcCalTable = null;

        public ModelSetting AmbientStage1 { get; private set; }        // уставка dT 1 ступени
        public ModelSetting AmbientStage2 { get; private set; }        // уставка dT 2 ступени
        public ModelSetting AmbientDelay1 { get; private set; }        // время срабатывания dT 1 ступени
        public ModelSetting AmbientDelay2 { get; private set; }        // время срабатывания dT 2 ступени

        public NtcTempSensor TempSensorModel { get; private set; }
        public NtcTempSensor TempSensorModelDefault { get; private set; } = new NtcTempSensor(DefaultNtcTable(), "NTC 10 кОм (B 3950)");

        /// <summary>
        /// Пока открыт слой NTC, тепловая карта не перерисовывается.
        /// </summary>
        public bool IsOverlayOpen
        {
            get => _isOverlayOpen;
            set => SetProperty(ref _isOverlayOpen, value);
        }

        /// <summary>
        /// Время срабатывания dT в минутах (true) или в секундах (false)
        /// </summary>
        public bool AmbientTimeM
        {
            get => _ambientTimeM;
            set => SetProperty(ref _ambientTimeM, value);
        }

        /// <summary>
        /// Creates the dT settings once and subscribes the handler; a repeated call does not
        /// subscribe the same handler twice.
        /// </summary>
        public void BindDeviceSettings(PropertyChangedEventHandler handler)
        {
            if (AmbientStage1 == null)
            {
                AmbientStage1 = new ModelSetting((int)KakIdUst.KAK_ID_SET_dTust_1, "AmbientStage1");
                AmbientStage2 = new ModelSetting((int)KakIdUst.KAK_ID_SET_dTust_2, "AmbientStage2");
                AmbientDelay1 = new ModelSetting((int)KakIdUst.KAK_ID_SET_dT_SRAB_1, "AmbientDelay1");
                AmbientDelay2 = new ModelSetting((int)KakIdUst.KAK_ID_SET_dT_SRAB_2, "AmbientDelay2");
                NotifyPropertyChanged("AmbientStage1");
                NotifyPropertyChanged("AmbientStage2");
                NotifyPropertyChanged("AmbientDelay1");
                NotifyPropertyChanged("AmbientDelay2");
            }
            if (handler == null)
                return;
            foreach (ModelSetting setting in new[] { AmbientStage1, AmbientStage2, AmbientDelay1, AmbientDelay2 })
            {
                setting.PropertyChanged -= handler;
                setting.PropertyChanged += handler;
            }
        }

        /// <summary>
        /// Values from the device settings array; on a live device the NTC table is read too (once,
        /// then from the memory map cache).
        /// </summary>
        public void ApplyFromDevice(uint[] allUstValue)
        {
            if (allUstValue == null)
                return;
            BindDeviceSettings(null);
            AmbientStage1.Value = allUstValue[AmbientStage1.Id];
            AmbientStage2.Value = allUstValue[AmbientStage2.Id];
            AmbientDelay1.Value = allUstValue[AmbientDelay1.Id];
            AmbientDelay2.Value = allUstValue[AmbientDelay2.Id];

            if (Global.isOfflineMode)
                return;
            uint[] table = Global.modbusClient.GetMemMap().GetNtcCalTable();
            if (table != null && table != _ntcCalTable)
            {
                _ntcCalTable = table;
                TempSensorModel = new NtcTempSensor(table, "NTC устройства");
                NotifyPropertyChanged("TempSensorModel");
            }
        }

        /// <summary>
        /// Values stored in a snapshot file (version 5 and later).
        /// </summary>
        public void ApplyFromSnapshot(ushort dT1, ushort dT2, ushort dTSrab1, ushort dTSrab2)
        {
            BindDeviceSettings(null);
            AmbientStage1.Value = dT1;
            AmbientStage2.Value = dT2;
            AmbientDelay1.Value = dTSrab1;
            AmbientDelay2.Value = dTSrab2;
        }

        private static uint[] DefaultNtcTable()
        {
            uint[] table = new uint[MMZalsaria.NTC_CAL_POINTS];
            for (int i = 0; i < table.Length; i++)
            {
                double kelvin = NtcTempStart + i * NtcTempStep + 273.15;
                table[i] = (uint)Math.Round(NtcR25 * Math.Exp(NtcBeta * (1.0 / kelvin - 1.0 / 298.15)));
            }
            return table;
        }

        /// <summary>
        /// Кривая датчика: температура по сопротивлению
        /// </summary>
        public class NtcTempSensor
        {
            public PlotModel TempByResistModel { get; private set; }

            public NtcTempSensor(uint[] table, string title)
            {
                TempByResistModel = new PlotModel { Title = title };
                TempByResistModel.Axes.Add(new LinearAxis { Position = AxisPosition.Bottom, Title = "R, Ом" });
                TempByResistModel.Axes.Add(new LinearAxis { Position = AxisPosition.Left, Title = "T, °C" });
                LineSeries series = new LineSeries();
                for (int i = 0; i < table.Length && i < MMZalsaria.NTC_CAL_POINTS; i++)
                    series.Points.Add(new DataPoint(table[i], NtcTempStart + i * NtcTempStep));
                TempByResistModel.Series.Add(series);
            }
        }
    }
}
