// Stand-in for OpenCvSharp (not served here): only the members the app uses.
using System;

namespace OpenCvSharp
{
    public static class Cv2
    {
        /// <summary>
        /// Scales src into dst to dsize with a Lanczos filter of 4 lobes, the only interpolation
        /// the app asks for. Each byte of a pixel (B, G, R and A alike) is resampled on its own,
        /// so a pixel with alpha 0 keeps its colour: first along the rows, then along the columns,
        /// from the 8 source pixels around the mapped position (edge pixels repeated outward),
        /// rounded and clipped to 0..255. fx and fy are not used: dsize must be given.
        /// </summary>
        public static void Resize(Mat src, Mat dst, Size dsize, double fx, double fy, InterpolationFlags interpolation)
        {
            if (src == null || src.Empty())
                throw new ArgumentException("The source image is empty.", nameof(src));
            if (dst == null)
                throw new ArgumentNullException(nameof(dst));
            if (dsize.Width <= 0 || dsize.Height <= 0)
                throw new ArgumentException("The target size is empty.", nameof(dsize));

            int width = dsize.Width;
            int height = dsize.Height;
            int[] xTaps;
            int[] yTaps;
            double[] xWeights = Weights(src.Width, width, out xTaps);
            double[] yWeights = Weights(src.Height, height, out yTaps);

            double[] widened = new double[src.Height * width * 4];
            for (int row = 0; row < src.Height; row++)
                for (int x = 0; x < width; x++)
                    for (int channel = 0; channel < 4; channel++)
                    {
                        double sum = 0;
                        for (int k = 0; k < 8; k++)
                            sum += xWeights[x * 8 + k] * src.Data[(row * src.Width + xTaps[x * 8 + k]) * 4 + channel];
                        widened[(row * width + x) * 4 + channel] = sum;
                    }

            byte[] result = new byte[width * height * 4];
            for (int y = 0; y < height; y++)
                for (int i = 0; i < width * 4; i++)
                {
                    double sum = 0;
                    for (int k = 0; k < 8; k++)
                        sum += yWeights[y * 8 + k] * widened[yTaps[y * 8 + k] * width * 4 + i];
                    result[y * width * 4 + i] = (byte)Math.Clamp(Math.Round(sum), 0, 255);
                }
            dst.Assign(width, height, result);
        }

        /// <summary>
        /// For each target position, the 8 source indices it reads and their weights, which sum to
        /// 1. The target pixel's centre maps back to (t + 0.5) × from / to − 0.5; a source pixel at
        /// distance d from it weighs sinc(d)·sinc(d/4).
        /// </summary>
        private static double[] Weights(int from, int to, out int[] taps)
        {
            double[] weights = new double[to * 8];
            taps = new int[to * 8];
            for (int t = 0; t < to; t++)
            {
                double position = (t + 0.5) * from / to - 0.5;
                int first = (int)Math.Floor(position) - 3;
                double sum = 0;
                for (int k = 0; k < 8; k++)
                {
                    double d = Math.PI * (position - (first + k));
                    weights[t * 8 + k] = Math.Abs(d) < 1e-9 ? 1 : 4 * Math.Sin(d) * Math.Sin(d / 4) / (d * d);
                    sum += weights[t * 8 + k];
                }
                for (int k = 0; k < 8; k++)
                {
                    weights[t * 8 + k] /= sum;
                    taps[t * 8 + k] = Math.Clamp(first + k, 0, from - 1);
                }
            }
            return weights;
        }
    }
}
