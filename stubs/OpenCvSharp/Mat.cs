// Stand-in for OpenCvSharp (not served here): only the members the app uses.

namespace OpenCvSharp
{
    /// <summary>
    /// An image of 4-byte pixels in B, G, R, A order, rows top to bottom with no padding (as
    /// OpenCvSharp's CV_8UC4 from a 32-bit bitmap); a new Mat is empty until an operation fills it.
    /// </summary>
    public class Mat
    {
        public Mat()
        {
        }

        internal Mat(int width, int height, byte[] data)
        {
            Assign(width, height, data);
        }

        internal int Width { get; private set; }

        internal int Height { get; private set; }

        internal byte[] Data { get; private set; }

        internal bool Empty()
        {
            return Data == null;
        }

        internal void Assign(int width, int height, byte[] data)
        {
            Width = width;
            Height = height;
            Data = data;
        }
    }

    public struct Size
    {
        /// <summary>
        /// Fractions are dropped, as a conversion to int does.
        /// </summary>
        public Size(double width, double height)
        {
            Width = (int)width;
            Height = (int)height;
        }

        internal int Width { get; }

        internal int Height { get; }
    }

    public enum InterpolationFlags
    {
        Lanczos4 = 4
    }
}
