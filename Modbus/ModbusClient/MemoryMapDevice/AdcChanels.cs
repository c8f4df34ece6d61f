namespace Modbus.ModbusClient.MemoryMapDevice
{
    /// <summary>
    /// Одна гармоника канала: значение и угол.
    /// </summary>
    public class Garmonica
    {
        public float curVal;
        public float ugol;
    }

    /// <summary>
    /// Измерения канала АЦП. The maps fill the constant component and the first harmonic.
    /// </summary>
    public class AdcChanelsData
    {
        public float constVal;
        public Garmonica[] garmonicas = new Garmonica[1];
        public float AdcMinVal;
        public float AdcMaxVal;
    }

    /// <summary>
    /// Калибровка канала АЦП: смещение, коэффициент, кусочно-линейные диапазоны и термокоррекция.
    /// </summary>
    public class AdcChanelsSettings
    {
        /// <summary>
        /// Один диапазон: левая граница и коэффициенты k, b.
        /// </summary>
        public class Range
        {
            public float LeftGran;
            public float KoefK;
            public float KoefB;
        }

        private const int CountRanges = 10;

        public float OffsetAdc;
        public float Ku1;
        public Range[] Ranges;
        public float OffsetAdcT;
        public float KuT;

        public AdcChanelsSettings()
        {
            Ranges = new Range[CountRanges];
            for (int i = 0; i < Ranges.Length; i++)
                Ranges[i] = new Range();
        }
    }
}
