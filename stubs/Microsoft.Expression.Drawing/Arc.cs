// Stand-in for Microsoft.Expression.Drawing (not served here): only the members the app uses.
using System;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/expression/2010/drawing", "Microsoft.Expression.Shapes")]
[assembly: XmlnsPrefix("http://schemas.microsoft.com/expression/2010/drawing", "ed")]

namespace Microsoft.Expression.Shapes
{
    /// <summary>
    /// How ArcThickness is read: in pixels, or as a fraction (0..1) of the radius.
    /// </summary>
    public enum UnitType
    {
        Pixel,
        Percent
    }

    /// <summary>
    /// A part of the ellipse inscribed in the element's box, from StartAngle to EndAngle in
    /// degrees, 0 at the top and growing clockwise. With ArcThickness 0 it is an open line drawn
    /// by Stroke; otherwise a ring segment of that thickness, filled by Fill and outlined by
    /// Stroke. Stretch Uniform draws a circle on the shorter side, UniformToFill on the longer
    /// side; None and Fill use the whole box.
    /// </summary>
    public sealed class Arc : Shape
    {
        public static readonly DependencyProperty StartAngleProperty = DependencyProperty.Register(
            "StartAngle", typeof(double), typeof(Arc),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty EndAngleProperty = DependencyProperty.Register(
            "EndAngle", typeof(double), typeof(Arc),
            new FrameworkPropertyMetadata(90.0, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty ArcThicknessProperty = DependencyProperty.Register(
            "ArcThickness", typeof(double), typeof(Arc),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty ArcThicknessUnitProperty = DependencyProperty.Register(
            "ArcThicknessUnit", typeof(UnitType), typeof(Arc),
            new FrameworkPropertyMetadata(UnitType.Pixel, FrameworkPropertyMetadataOptions.AffectsRender));

        public double StartAngle
        {
            get { return (double)GetValue(StartAngleProperty); }
            set { SetValue(StartAngleProperty, value); }
        }

        public double EndAngle
        {
            get { return (double)GetValue(EndAngleProperty); }
            set { SetValue(EndAngleProperty, value); }
        }

        public double ArcThickness
        {
            get { return (double)GetValue(ArcThicknessProperty); }
            set { SetValue(ArcThicknessProperty, value); }
        }

        public UnitType ArcThicknessUnit
        {
            get { return (UnitType)GetValue(ArcThicknessUnitProperty); }
            set { SetValue(ArcThicknessUnitProperty, value); }
        }

        protected override Geometry DefiningGeometry
        {
            get { return BuildGeometry(RenderSize); }
        }

        protected override Size MeasureOverride(Size constraint)
        {
            // The arc takes the size its layout slot gives it.
            return new Size(0, 0);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            return finalSize;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            Pen pen = null;
            if (Stroke != null && StrokeThickness > 0)
            {
                pen = new Pen(Stroke, StrokeThickness);
                pen.StartLineCap = StrokeStartLineCap;
                pen.EndLineCap = StrokeEndLineCap;
                pen.LineJoin = StrokeLineJoin;
            }
            drawingContext.DrawGeometry(Fill, pen, DefiningGeometry);
        }

        private Geometry BuildGeometry(Size size)
        {
            double inset = Stroke != null ? StrokeThickness / 2 : 0;
            double width = size.Width - 2 * inset;
            double height = size.Height - 2 * inset;
            if (Stretch == Stretch.Uniform)
                width = height = Math.Min(width, height);
            else if (Stretch == Stretch.UniformToFill)
                width = height = Math.Max(width, height);
            if (!(width > 0 && height > 0))
                return Geometry.Empty;

            Point center = new Point(size.Width / 2, size.Height / 2);
            double rx = width / 2;
            double ry = height / 2;
            double thickness = ArcThicknessUnit == UnitType.Percent ? ArcThickness * Math.Min(rx, ry) : ArcThickness;
            thickness = Math.Max(0, Math.Min(thickness, Math.Min(rx, ry)));
            double start = Math.Min(StartAngle, EndAngle);
            double end = Math.Max(StartAngle, EndAngle);
            double sweep = end - start;

            if (sweep >= 360)
            {
                if (thickness == 0)
                {
                    PathGeometry circle = new EllipseGeometry(center, rx, ry).GetFlattenedPathGeometry();
                    foreach (PathFigure figure in circle.Figures)
                        figure.IsFilled = false;
                    return circle;
                }
                GeometryGroup ring = new GeometryGroup();
                ring.FillRule = FillRule.EvenOdd;
                ring.Children.Add(new EllipseGeometry(center, rx, ry));
                ring.Children.Add(new EllipseGeometry(center, rx - thickness, ry - thickness));
                return ring;
            }

            PathFigure arc = new PathFigure();
            arc.StartPoint = PointAt(center, start, rx, ry);
            arc.IsClosed = thickness > 0;
            arc.IsFilled = thickness > 0;
            arc.Segments.Add(new ArcSegment(PointAt(center, end, rx, ry), new Size(rx, ry), 0, sweep > 180, SweepDirection.Clockwise, true));
            if (thickness > 0)
            {
                double innerRx = rx - thickness;
                double innerRy = ry - thickness;
                // With no inner radius left the figure closes through the centre, as a pie slice.
                arc.Segments.Add(new LineSegment(PointAt(center, end, innerRx, innerRy), true));
                if (innerRx > 0 && innerRy > 0)
                    arc.Segments.Add(new ArcSegment(PointAt(center, start, innerRx, innerRy), new Size(innerRx, innerRy), 0, sweep > 180, SweepDirection.Counterclockwise, true));
            }
            PathGeometry geometry = new PathGeometry();
            geometry.Figures.Add(arc);
            return geometry;
        }

        private static Point PointAt(Point center, double angle, double rx, double ry)
        {
            double radians = angle * Math.PI / 180;
            return new Point(center.X + rx * Math.Sin(radians), center.Y - ry * Math.Cos(radians));
        }
    }
}
