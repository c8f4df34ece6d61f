// Stand-in for Spectrogram (not served here): only the members the app uses.
using System;
using System.Drawing;

namespace Spectrogram
{
    /// <summary>
    /// Turns a level from 0 to 1 into a colour: the level is raised to a power, then blended
    /// between evenly spaced colours.
    /// </summary>
    public sealed class Colormap
    {
        /// <summary>
        /// Black through blue and cyan to white; weak levels are lifted (square root) so quiet
        /// sound still shows.
        /// </summary>
        public static readonly Colormap BrightLowPass = new Colormap(0.5,
            Color.Black, Color.FromArgb(0, 0, 160), Color.FromArgb(0, 170, 255), Color.White);

        private readonly double exponent;
        private readonly Color[] colors;

        private Colormap(double exponent, params Color[] colors)
        {
            this.exponent = exponent;
            this.colors = colors;
        }

        internal Color GetColor(double level)
        {
            level = Math.Pow(Math.Max(0, Math.Min(1, level)), exponent);
            double position = level * (colors.Length - 1);
            int i = Math.Min((int)position, colors.Length - 2);
            double t = position - i;
            Color a = colors[i];
            Color b = colors[i + 1];
            return Color.FromArgb(Blend(a.R, b.R, t), Blend(a.G, b.G, t), Blend(a.B, b.B, t));
        }

        private static int Blend(byte a, byte b, double t)
        {
            return (int)Math.Round(a + (b - a) * t);
        }
    }
}
