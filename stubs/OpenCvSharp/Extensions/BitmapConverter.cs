// Stand-in for OpenCvSharp.Extensions (not served here): only the members the app uses.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace OpenCvSharp.Extensions
{
    public static class BitmapConverter
    {
        /// <summary>
        /// A Mat holding a copy of the bitmap's 32-bit ARGB pixel bytes as they are (a pixel with
        /// alpha 0 keeps its colour bytes); the caller keeps its bitmap.
        /// </summary>
        public static Mat ToMat(Bitmap bitmap)
        {
            if (bitmap == null)
                throw new ArgumentNullException(nameof(bitmap));
            byte[] data = new byte[bitmap.Width * bitmap.Height * 4];
            Copy(bitmap, ImageLockMode.ReadOnly, data, true);
            return new Mat(bitmap.Width, bitmap.Height, data);
        }

        /// <summary>
        /// A new 32-bit ARGB bitmap holding the mat's pixel bytes as they are; the mat keeps its own.
        /// </summary>
        public static Bitmap ToBitmap(Mat mat)
        {
            if (mat == null || mat.Empty())
                throw new ArgumentException("The image is empty.", nameof(mat));
            Bitmap bitmap = new Bitmap(mat.Width, mat.Height, PixelFormat.Format32bppArgb);
            Copy(bitmap, ImageLockMode.WriteOnly, mat.Data, false);
            return bitmap;
        }

        /// <summary>
        /// Copies row by row between the locked pixels of bitmap and data (width × 4 bytes a row).
        /// </summary>
        private static void Copy(Bitmap bitmap, ImageLockMode mode, byte[] data, bool fromBitmap)
        {
            int rowBytes = bitmap.Width * 4;
            BitmapData locked = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), mode, PixelFormat.Format32bppArgb);
            try
            {
                for (int row = 0; row < bitmap.Height; row++)
                {
                    IntPtr line = locked.Scan0 + row * locked.Stride;
                    if (fromBitmap)
                        Marshal.Copy(line, data, row * rowBytes, rowBytes);
                    else
                        Marshal.Copy(data, row * rowBytes, line, rowBytes);
                }
            }
            finally
            {
                bitmap.UnlockBits(locked);
            }
        }
    }
}
