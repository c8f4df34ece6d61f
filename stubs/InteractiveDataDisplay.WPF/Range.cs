// Stand-in for InteractiveDataDisplay.WPF (not served here): only the members the app uses.
using System.Globalization;

namespace InteractiveDataDisplay.WPF
{
    /// <summary>
    /// A closed interval of values. Empty has Min above Max, so any comparison with a real range
    /// finds both ends different.
    /// </summary>
    public readonly struct Range
    {
        public Range(double min, double max)
        {
            Min = min;
            Max = max;
        }

        public double Min { get; }

        public double Max { get; }

        public bool IsEmpty
        {
            get { return !(Min <= Max); }
        }

        public static Range Empty
        {
            get { return new Range(double.PositiveInfinity, double.NegativeInfinity); }
        }

        public override string ToString()
        {
            if (IsEmpty)
                return "Empty";
            return string.Format(CultureInfo.InvariantCulture, "[{0}, {1}]", Min, Max);
        }
    }
}
