/*
 * Visual tree helpers: one walks up to the nearest ancestor of a given type, the other renders a
 * visual into a bitmap.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Zalsaria.Utilites
{
    public static class ExVisualTreeHelper
    {
        /// <summary>
        /// Ближайший родитель типа T в визуальном дереве, или null
        /// </summary>
        public static T FindVisualParent<T>(DependencyObject child) where T : DependencyObject
        {
            // The search starts at the parent, so child itself is never returned even when it is a
            // T.
            DependencyObject parent = VisualTreeHelper.GetParent(child);
            while (parent != null && !(parent is T))
                parent = VisualTreeHelper.GetParent(parent);
            return parent as T;
        }

        /// <summary>
        /// Снимок элемента в изображение (96 dpi)
        /// </summary>
        public static BitmapSource GetImage(Visual visual)
        {
            Rect bounds = VisualTreeHelper.GetDescendantBounds(visual);
            // The size is truncated to whole pixels, one pixel per unit at 96 dpi; for example,
            // bounds of 150.7 × 40.2 give 150 × 40.
            RenderTargetBitmap bitmap = new RenderTargetBitmap((int)bounds.Width, (int)bounds.Height, 96, 96, PixelFormats.Pbgra32);
            DrawingVisual drawingVisual = new DrawingVisual();
            using (DrawingContext context = drawingVisual.RenderOpen())
            {
                // The visual is painted through a VisualBrush into a rectangle at the origin, so
                // an offset in its bounds does not shift the image.
                context.DrawRectangle(new VisualBrush(visual), null, new Rect(bounds.Size));
            }
            // The bitmap is not frozen, so only its creating thread may use it until Freeze is
            // called.
            bitmap.Render(drawingVisual);
            return bitmap;
        }
    }
}
