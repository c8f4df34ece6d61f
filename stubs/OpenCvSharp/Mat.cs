// Stand-in for OpenCvSharp (not served here): only the members the app uses.
using System;
using System.Drawing;

namespace OpenCvSharp
{
    /// <summary>
    /// An image held as a System.Drawing.Bitmap; a new Mat is empty until an operation fills it.
    /// </summary>
    public class Mat : IDisposable
    {
        public Mat()
        {
        }

        internal Mat(Bitmap bitmap)
        {
            Bitmap = bitmap;
        }

        internal Bitmap Bitmap { get; private set; }

        internal int Width
        {
            get { return Bitmap == null ? 0 : Bitmap.Width; }
        }

        internal int Height
        {
            get { return Bitmap == null ? 0 : Bitmap.Height; }
        }

        internal bool Empty()
        {
            return Bitmap == null;
        }

        internal void Assign(Bitmap bitmap)
        {
            Bitmap?.Dispose();
            Bitmap = bitmap;
        }

        public void Dispose()
        {
            Assign(null);
        }
    }

    public struct Size
    {
        public Size(int width, int height)
        {
            Width = width;
            Height = height;
        }

        /// <summary>
        /// Fractions are dropped, as a conversion to int does.
        /// </summary>
        public Size(double width, double height)
            : this((int)width, (int)height)
        {
        }

        public int Width { get; }

        public int Height { get; }
    }

    public enum InterpolationFlags
    {
        Nearest = 0,
        Linear = 1,
        Cubic = 2,
        Area = 3,
        Lanczos4 = 4
    }
}
