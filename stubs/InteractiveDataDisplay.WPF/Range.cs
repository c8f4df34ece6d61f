// Stand-in for InteractiveDataDisplay.WPF (not served here): only the members the app uses.
namespace InteractiveDataDisplay.WPF
{
    /// <summary>
    /// A closed interval of values. Empty has Min above Max, so any comparison with a real range
    /// finds both ends different.
    /// </summary>
    public readonly struct Range
    {
        internal Range(double min, double max)
        {
            Min = min;
            Max = max;
        }

        public double Min { get; }

        public double Max { get; }

        internal bool IsEmpty
        {
            get { return !(Min <= Max); }
        }

        public static Range Empty
        {
            get { return new Range(double.PositiveInfinity, double.NegativeInfinity); }
        }
    }
}
