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
    /// A quarter of the ellipse inscribed in the element's box, from 0 degrees at the top
    /// clockwise to 90, an open line drawn by Stroke. Stretch Uniform draws a circle on the
    /// shorter side, UniformToFill on the longer side; None and Fill use the whole box.
    /// </summary>
    public sealed class Arc : Shape
    {
        private const double StartAngle = 0;
        private const double EndAngle = 90;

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
            PathFigure arc = new PathFigure();
            arc.StartPoint = PointAt(center, StartAngle, rx, ry);
            arc.IsFilled = false;
            arc.Segments.Add(new ArcSegment(PointAt(center, EndAngle, rx, ry), new Size(rx, ry), 0, false, SweepDirection.Clockwise, true));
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
