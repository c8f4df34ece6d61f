// Stand-in for OpenCvSharp (not served here): only the members the app uses.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace OpenCvSharp
{
    public static class Cv2
    {
        /// <summary>
        /// Scales src into dst: to dsize, or when dsize is 0×0 by the factors fx and fy. The
        /// scaling is done by GDI+; Lanczos4, Cubic and Area take its high-quality bicubic filter,
        /// Linear its bilinear one, Nearest its nearest-neighbour one.
        /// </summary>
        public static void Resize(Mat src, Mat dst, Size dsize, double fx = 0, double fy = 0, InterpolationFlags interpolation = InterpolationFlags.Linear)
        {
            if (src == null || src.Empty())
                throw new ArgumentException("The source image is empty.", nameof(src));
            if (dst == null)
                throw new ArgumentNullException(nameof(dst));
            int width = dsize.Width;
            int height = dsize.Height;
            if (width == 0 && height == 0)
            {
                width = (int)Math.Round(src.Width * fx);
                height = (int)Math.Round(src.Height * fy);
            }
            if (width <= 0 || height <= 0)
                throw new ArgumentException("The target size is empty.", nameof(dsize));

            Bitmap result = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            using (Graphics graphics = Graphics.FromImage(result))
            using (ImageAttributes attributes = new ImageAttributes())
            {
                graphics.InterpolationMode = ToInterpolationMode(interpolation);
                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                graphics.CompositingMode = CompositingMode.SourceCopy;
                graphics.CompositingQuality = CompositingQuality.HighQuality;
                // Edge pixels are repeated outward instead of fading to transparent.
                attributes.SetWrapMode(WrapMode.TileFlipXY);
                graphics.DrawImage(src.Bitmap, new Rectangle(0, 0, width, height), 0, 0, src.Width, src.Height, GraphicsUnit.Pixel, attributes);
            }
            dst.Assign(result);
        }

        private static InterpolationMode ToInterpolationMode(InterpolationFlags interpolation)
        {
            switch (interpolation)
            {
                case InterpolationFlags.Nearest:
                    return InterpolationMode.NearestNeighbor;
                case InterpolationFlags.Linear:
                    return InterpolationMode.HighQualityBilinear;
                default:
                    return InterpolationMode.HighQualityBicubic;
            }
        }
    }
}
