// Stand-in for OpenCvSharp.Extensions (not served here): only the members the app uses.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace OpenCvSharp.Extensions
{
    public static class BitmapConverter
    {
        /// <summary>
        /// A Mat holding a 32-bit copy of bitmap; the caller keeps its bitmap.
        /// </summary>
        public static Mat ToMat(Bitmap bitmap)
        {
            if (bitmap == null)
                throw new ArgumentNullException(nameof(bitmap));
            Bitmap copy = new Bitmap(bitmap.Width, bitmap.Height, PixelFormat.Format32bppArgb);
            using (Graphics graphics = Graphics.FromImage(copy))
            {
                graphics.CompositingMode = CompositingMode.SourceCopy;
                graphics.DrawImage(bitmap, new Rectangle(0, 0, bitmap.Width, bitmap.Height));
            }
            return new Mat(copy);
        }

        /// <summary>
        /// A new bitmap copied from mat; the mat keeps its own.
        /// </summary>
        public static Bitmap ToBitmap(Mat mat)
        {
            if (mat == null || mat.Empty())
                throw new ArgumentException("The image is empty.", nameof(mat));
            return new Bitmap(mat.Bitmap);
        }
    }
}
