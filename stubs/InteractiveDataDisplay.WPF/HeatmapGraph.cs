// Stand-in for InteractiveDataDisplay.WPF (not served here): only the members the app uses.
using System;
using System.Reactive.Subjects;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace InteractiveDataDisplay.WPF
{
    /// <summary>
    /// Sent through HeatmapGraph.RenderCompletion once the picture of a Plot call is on screen.
    /// </summary>
    public sealed class RenderTaskCompletion
    {
        internal RenderTaskCompletion(long taskId)
        {
            TaskId = taskId;
        }

        public long TaskId { get; }
    }

    public static class HeatmapBuilder
    {
        /// <summary>
        /// The smallest and largest finite values of data; Range.Empty when it has none.
        /// </summary>
        public static Range GetMaxMin(double[,] data)
        {
            if (data == null)
                throw new ArgumentNullException(nameof(data));
            double min = double.PositiveInfinity;
            double max = double.NegativeInfinity;
            foreach (double value in data)
            {
                if (!double.IsFinite(value))
                    continue;
                if (value < min)
                    min = value;
                if (value > max)
                    max = value;
            }
            return new Range(min, max);
        }
    }

    /// <summary>
    /// Shows a grid of values as an image, one pixel per value, coloured through Palette and
    /// stretched over the graph's area; the first column is at the left, the first row at the
    /// bottom. Values that are not finite stay transparent.
    /// </summary>
    public class HeatmapGraph : Image
    {
        private readonly Subject<RenderTaskCompletion> renderCompletion = new Subject<RenderTaskCompletion>();
        private Palette palette = Palette.Heat;
        private Range paletteRange = Range.Empty;
        private double[,] data;
        private WriteableBitmap bitmap;
        private long lastTaskId;
        private long lastDoneTaskId;
        private bool renderQueued;

        public HeatmapGraph()
        {
            Stretch = Stretch.Fill;
        }

        /// <summary>
        /// Setting a palette also sets PaletteRange to the palette's Range (Range.Empty for a
        /// normalized palette).
        /// </summary>
        public Palette Palette
        {
            get { return palette; }
            set
            {
                if (value == null)
                    throw new ArgumentNullException(nameof(value));
                palette = value;
                paletteRange = value.Range;
                QueueRender();
            }
        }

        /// <summary>
        /// The values laid over the whole palette. Range.Empty means the range of the plotted data.
        /// </summary>
        public Range PaletteRange
        {
            get { return paletteRange; }
            set
            {
                paletteRange = value;
                QueueRender();
            }
        }

        /// <summary>
        /// The smallest and largest finite values of the last plotted data.
        /// </summary>
        public Range DataRange { get; private set; } = Range.Empty;

        /// <summary>
        /// Gets the id of every Plot call once its picture is drawn, on the dispatcher thread and
        /// never before Plot has returned it.
        /// </summary>
        public IObservable<RenderTaskCompletion> RenderCompletion
        {
            get { return renderCompletion; }
        }

        /// <summary>
        /// Plots f[column, row]. x and y give the grid: one value per column and row (the values
        /// sit on grid points and are blended between), or one more (each value fills a cell).
        /// The data is copied; the drawing happens later on the dispatcher thread. Must be called
        /// on that thread.
        /// </summary>
        public long Plot(double[,] f, double[] x, double[] y)
        {
            VerifyAccess();
            if (f == null)
                throw new ArgumentNullException(nameof(f));
            if (x == null)
                throw new ArgumentNullException(nameof(x));
            if (y == null)
                throw new ArgumentNullException(nameof(y));
            int width = f.GetLength(0);
            int height = f.GetLength(1);
            bool points = x.Length == width && y.Length == height;
            bool cells = x.Length == width + 1 && y.Length == height + 1;
            if (!points && !cells)
                throw new ArgumentException("x and y must hold one value per column and row of f, or one more each.");

            data = (double[,])f.Clone();
            DataRange = HeatmapBuilder.GetMaxMin(data);
            RenderOptions.SetBitmapScalingMode(this, cells ? BitmapScalingMode.NearestNeighbor : BitmapScalingMode.Linear);
            lastTaskId++;
            QueueRender();
            return lastTaskId;
        }

        private void QueueRender()
        {
            if (renderQueued)
                return;
            renderQueued = true;
            Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(Render));
        }

        private void Render()
        {
            renderQueued = false;
            if (data != null)
                Draw();
            long done = lastTaskId;
            while (lastDoneTaskId < done)
            {
                lastDoneTaskId++;
                renderCompletion.OnNext(new RenderTaskCompletion(lastDoneTaskId));
            }
        }

        private void Draw()
        {
            int width = data.GetLength(0);
            int height = data.GetLength(1);
            if (width == 0 || height == 0)
            {
                bitmap = null;
                Source = null;
                return;
            }
            if (bitmap == null || bitmap.PixelWidth != width || bitmap.PixelHeight != height)
            {
                bitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgra32, null);
                Source = bitmap;
            }

            // Values are laid from the shown range onto the palette's own: 0..1 for a normalized
            // palette, its Range for an absolute one.
            Range shown = paletteRange.IsEmpty ? DataRange : paletteRange;
            double from = palette.IsNormalized ? 0 : palette.Range.Min;
            double to = palette.IsNormalized ? 1 : palette.Range.Max;
            double span = shown.Max - shown.Min;
            int[] pixels = new int[width * height];
            for (int row = 0; row < height; row++)
            {
                for (int column = 0; column < width; column++)
                {
                    double value = data[column, row];
                    if (!double.IsFinite(value))
                        continue;
                    double t = span > 0 ? (value - shown.Min) / span : 0.5;
                    Color color = palette.GetColor(from + t * (to - from));
                    pixels[(height - 1 - row) * width + column] = color.A << 24 | color.R << 16 | color.G << 8 | color.B;
                }
            }
            bitmap.WritePixels(new Int32Rect(0, 0, width, height), pixels, width * 4, 0);
        }
    }
}
