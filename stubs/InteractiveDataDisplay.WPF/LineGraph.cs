// Stand-in for InteractiveDataDisplay.WPF (not served here): only the members the app uses.
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace InteractiveDataDisplay.WPF
{
    /// <summary>
    /// Joins its points with a line in the order given. The line graphs of one panel share one
    /// scale: together their points span the graph's area, X to the right and Y up. Points that
    /// are not finite are left out. A collection of points that raises changes is redrawn on each.
    /// </summary>
    public class LineGraph : FrameworkElement
    {
        public static readonly DependencyProperty PointsProperty = DependencyProperty.Register(
            nameof(Points), typeof(IEnumerable<Point>), typeof(LineGraph), new PropertyMetadata(null, OnPointsChanged));

        public static readonly DependencyProperty StrokeProperty = DependencyProperty.Register(
            nameof(Stroke), typeof(Brush), typeof(LineGraph),
            new FrameworkPropertyMetadata(Brushes.Black, FrameworkPropertyMetadataOptions.AffectsRender));

        public IEnumerable<Point> Points
        {
            get { return (IEnumerable<Point>)GetValue(PointsProperty); }
            set { SetValue(PointsProperty, value); }
        }

        public Brush Stroke
        {
            get { return (Brush)GetValue(StrokeProperty); }
            set { SetValue(StrokeProperty, value); }
        }

        private static void OnPointsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            LineGraph graph = (LineGraph)d;
            if (e.OldValue is INotifyCollectionChanged oldPoints)
                oldPoints.CollectionChanged -= graph.OnPointsCollectionChanged;
            if (e.NewValue is INotifyCollectionChanged newPoints)
                newPoints.CollectionChanged += graph.OnPointsCollectionChanged;
            graph.InvalidateGraphs();
        }

        private void OnPointsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            InvalidateGraphs();
        }

        // A change in one graph's points may change the shared scale, so all are redrawn.
        private void InvalidateGraphs()
        {
            foreach (LineGraph graph in Graphs())
                graph.InvalidateVisual();
        }

        private IEnumerable<LineGraph> Graphs()
        {
            return Parent is Panel panel ? panel.Children.OfType<LineGraph>() : new[] { this };
        }

        private static IEnumerable<Point> Finite(IEnumerable<Point> points)
        {
            return (points ?? Enumerable.Empty<Point>()).Where(p => double.IsFinite(p.X) && double.IsFinite(p.Y));
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            List<Point> all = Graphs().SelectMany(graph => Finite(graph.Points)).ToList();
            if (all.Count == 0)
                return;
            double minX = all.Min(p => p.X), spanX = all.Max(p => p.X) - minX;
            double maxY = all.Max(p => p.Y), spanY = maxY - all.Min(p => p.Y);

            StreamGeometry line = new StreamGeometry();
            using (StreamGeometryContext context = line.Open())
            {
                bool first = true;
                foreach (Point p in Finite(Points))
                {
                    Point screen = new Point(
                        spanX > 0 ? (p.X - minX) / spanX * ActualWidth : ActualWidth / 2,
                        spanY > 0 ? (maxY - p.Y) / spanY * ActualHeight : ActualHeight / 2);
                    if (first)
                        context.BeginFigure(screen, false, false);
                    else
                        context.LineTo(screen, true, false);
                    first = false;
                }
            }
            drawingContext.DrawGeometry(null, new Pen(Stroke, 1.5), line);
        }
    }
}
