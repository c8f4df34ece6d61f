// Stand-in for InteractiveDataDisplay.WPF (not served here): only the members the app uses.
using System;
using System.Globalization;
using System.Text;
using System.Windows.Media;

namespace InteractiveDataDisplay.WPF
{
    /// <summary>
    /// Colours pinned to values, with linear blending between them. The text form is a comma list
    /// of colours (names or #hex). Given without values ("Black,Blue,White") the palette is
    /// normalized: its colours spread evenly over whatever range it is shown on, and its Range is
    /// Range.Empty. Given with values, each item as "value=colour" or "colour=value"
    /// ("-20=#000000,#FF0000=60"), it is absolute and its Range runs from the first value to the
    /// last.
    /// </summary>
    public sealed class Palette
    {
        private static readonly Palette heat = Parse("Blue,Cyan,Yellow,Red");

        private readonly double[] points;
        private readonly Color[] colors;

        private Palette(double[] points, Color[] colors, bool isNormalized)
        {
            this.points = points;
            this.colors = colors;
            IsNormalized = isNormalized;
        }

        public static Palette Heat
        {
            get { return heat; }
        }

        internal bool IsNormalized { get; }

        public Range Range
        {
            get { return IsNormalized ? Range.Empty : new Range(points[0], points[points.Length - 1]); }
        }

        /// <summary>
        /// Reads the text form described on the class. Throws FormatException when the text is
        /// empty, a colour or a value cannot be read, only some items have values, or the values
        /// decrease.
        /// </summary>
        public static Palette Parse(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                throw new FormatException("The palette string is empty.");
            string[] items = value.Split(',');
            double[] points = new double[items.Length];
            Color[] colors = new Color[items.Length];
            int withValue = 0;
            for (int i = 0; i < items.Length; i++)
            {
                string[] parts = items[i].Split('=');
                if (parts.Length == 1)
                {
                    colors[i] = ParseColor(parts[0]);
                }
                else if (parts.Length == 2)
                {
                    if (TryParseNumber(parts[0], out points[i]))
                        colors[i] = ParseColor(parts[1]);
                    else if (TryParseNumber(parts[1], out points[i]))
                        colors[i] = ParseColor(parts[0]);
                    else
                        throw new FormatException("No value in palette item '" + items[i] + "'.");
                    withValue++;
                }
                else
                {
                    throw new FormatException("Bad palette item '" + items[i] + "'.");
                }
            }
            if (withValue == 0)
            {
                for (int i = 0; i < points.Length; i++)
                    points[i] = points.Length == 1 ? 0 : (double)i / (points.Length - 1);
                return new Palette(points, colors, true);
            }
            if (withValue != items.Length)
                throw new FormatException("Either every palette item has a value or none has.");
            for (int i = 1; i < points.Length; i++)
            {
                if (points[i] < points[i - 1])
                    throw new FormatException("Palette values must not decrease.");
            }
            return new Palette(points, colors, false);
        }

        /// <summary>
        /// The colour at value: for a normalized palette value runs from 0 to 1, for an absolute
        /// one over Range. Values outside take the colour of the nearer end.
        /// </summary>
        internal Color GetColor(double value)
        {
            if (value <= points[0])
                return colors[0];
            int last = points.Length - 1;
            if (value >= points[last])
                return colors[last];
            int i = 0;
            while (value > points[i + 1])
                i++;
            double span = points[i + 1] - points[i];
            double t = span > 0 ? (value - points[i]) / span : 1;
            Color a = colors[i];
            Color b = colors[i + 1];
            return Color.FromArgb(Blend(a.A, b.A, t), Blend(a.R, b.R, t), Blend(a.G, b.G, t), Blend(a.B, b.B, t));
        }

        /// <summary>
        /// The text form, which Parse reads back.
        /// </summary>
        public override string ToString()
        {
            StringBuilder text = new StringBuilder();
            for (int i = 0; i < points.Length; i++)
            {
                if (i > 0)
                    text.Append(',');
                if (!IsNormalized)
                    text.Append(points[i].ToString("R", CultureInfo.InvariantCulture)).Append('=');
                text.Append(colors[i].ToString(CultureInfo.InvariantCulture));
            }
            return text.ToString();
        }

        private static byte Blend(byte a, byte b, double t)
        {
            return (byte)Math.Round(a + (b - a) * t);
        }

        private static bool TryParseNumber(string text, out double value)
        {
            return double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        private static Color ParseColor(string text)
        {
            object color = ColorConverter.ConvertFromString(text.Trim());
            if (color == null)
                throw new FormatException("Bad colour '" + text + "'.");
            return (Color)color;
        }
    }
}
