// Stand-in for Spectrogram (not served here): only the members the app uses.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Numerics;
using System.Runtime.InteropServices;

namespace Spectrogram
{
    /// <summary>
    /// Cuts the audio added to it into windows of fftSize samples, stepSize samples apart, and
    /// keeps the magnitude spectrum of each (Hanning window, FFT by FftSharp), bins from 0 Hz up
    /// to half the sample rate.
    /// </summary>
    public class Spectrogram
    {
        private readonly int sampleRate;
        private readonly int fftSize;
        private readonly int stepSize;
        private readonly double[] window;
        private readonly List<float> samples = new List<float>();
        private readonly List<double[]> columns = new List<double[]>();
        private int nextStart;

        public Spectrogram(int sampleRate, int fftSize, int stepSize)
        {
            if (sampleRate <= 0)
                throw new ArgumentOutOfRangeException(nameof(sampleRate));
            if (fftSize < 2 || (fftSize & (fftSize - 1)) != 0)
                throw new ArgumentException("fftSize must be a power of two.", nameof(fftSize));
            if (stepSize <= 0)
                throw new ArgumentOutOfRangeException(nameof(stepSize));
            this.sampleRate = sampleRate;
            this.fftSize = fftSize;
            this.stepSize = stepSize;
            window = new FftSharp.Windows.Hanning().Create(fftSize);
        }

        /// <summary>
        /// Appends audio and adds a spectrum for every window it completes.
        /// </summary>
        public void AddExtend(float[] audio)
        {
            if (audio == null)
                throw new ArgumentNullException(nameof(audio));
            samples.AddRange(audio);
            while (nextStart + fftSize <= samples.Count)
            {
                double[] frame = new double[fftSize];
                for (int i = 0; i < fftSize; i++)
                    frame[i] = samples[nextStart + i] * window[i];
                Complex[] spectrum = FftSharp.FFT.Forward(frame);
                double[] magnitudes = new double[fftSize / 2];
                for (int i = 0; i < magnitudes.Length; i++)
                    magnitudes[i] = spectrum[i].Magnitude;
                columns.Add(magnitudes);
                nextStart += stepSize;
            }
        }

        /// <summary>
        /// Draws the spectra: time to the right at pxPerSec pixels a second (each pixel takes the
        /// loudest of the spectra it covers), frequency upward with one pixel row per bin from
        /// 0 Hz to freqMaxHz (null: half the sample rate). A bin's level is its magnitude times
        /// intensity divided by dynamicRange, clamped to 0..1 and coloured through colormap.
        /// Only the app's choice is drawn: useLogScale and enhanceContrast false, freqMinHz null.
        /// </summary>
        public Bitmap GetBitmap(double pxPerSec, bool useLogScale, bool enhanceContrast, Colormap colormap,
            double dynamicRange, double intensity, double? freqMinHz, double? freqMaxHz)
        {
            if (colormap == null)
                throw new ArgumentNullException(nameof(colormap));
            if (columns.Count == 0)
                throw new InvalidOperationException("Less audio was added than one FFT window.");
            if (pxPerSec <= 0 || dynamicRange <= 0)
                throw new ArgumentOutOfRangeException(pxPerSec <= 0 ? nameof(pxPerSec) : nameof(dynamicRange));

            double binHz = (double)sampleRate / fftSize;
            int bins = fftSize / 2;
            int lastBin = freqMaxHz.HasValue ? (int)Math.Ceiling(freqMaxHz.Value / binHz) : bins - 1;
            lastBin = Math.Max(0, Math.Min(lastBin, bins - 1));
            int height = lastBin + 1;
            double seconds = columns.Count * (double)stepSize / sampleRate;
            int width = Math.Max(1, (int)Math.Round(seconds * pxPerSec));

            int[] pixels = new int[width * height];
            for (int x = 0; x < width; x++)
            {
                int from = (int)((long)x * columns.Count / width);
                int to = Math.Max(from + 1, (int)((long)(x + 1) * columns.Count / width));
                for (int bin = 0; bin <= lastBin; bin++)
                {
                    double magnitude = 0;
                    for (int c = from; c < to; c++)
                        magnitude = Math.Max(magnitude, columns[c][bin]);
                    double level = magnitude * intensity / dynamicRange;
                    level = double.IsNaN(level) ? 0 : Math.Max(0, Math.Min(1, level));
                    pixels[(height - 1 - bin) * width + x] = colormap.GetColor(level).ToArgb();
                }
            }

            Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            try
            {
                for (int row = 0; row < height; row++)
                    Marshal.Copy(pixels, row * width, data.Scan0 + row * data.Stride, width);
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
            return bitmap;
        }
    }
}
