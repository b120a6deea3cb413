// Stand-in for the arc shape of the Blend drawing library (xmlns
// http://schemas.microsoft.com/expression/2010/drawing), which no registry here serves.
// It draws the ring segment that CircularProgressBar.xaml asks for.
using System;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shapes;

[assembly: XmlnsDefinition("http://schemas.microsoft.com/expression/2010/drawing", "ExpressionDrawing")]

namespace ExpressionDrawing
{
    /// <summary>
    /// A ring segment inside the shape's bounds, ArcThickness wide, from StartAngle to EndAngle in
    /// degrees, 0 at the top and growing clockwise. Fill and Stretch are Shape's own.
    /// </summary>
    public class Arc : Shape
    {
        public static readonly DependencyProperty StartAngleProperty = DependencyProperty.Register("StartAngle", typeof(double), typeof(Arc),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsRender));
        public static readonly DependencyProperty EndAngleProperty = DependencyProperty.Register("EndAngle", typeof(double), typeof(Arc),
            new FrameworkPropertyMetadata(90.0, FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsRender));
        /// <summary>
        /// This stub has no ArcThicknessUnit, so ArcThickness is always in pixels, unlike the Blend
        /// Arc, which can also take it as a percent.
        /// </summary>
        public static readonly DependencyProperty ArcThicknessProperty = DependencyProperty.Register("ArcThickness", typeof(double), typeof(Arc),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsArrange | FrameworkPropertyMetadataOptions.AffectsRender));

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

        /// <summary>
        /// The arc takes the size its parent gives it, so it asks for none.
        /// </summary>
        protected override Size MeasureOverride(Size constraint)
        {
            return new Size(0, 0);
        }

        protected override Geometry DefiningGeometry
        {
            get
            {
                double rx = RenderSize.Width / 2;
                double ry = RenderSize.Height / 2;
                double thickness = Math.Max(0, Math.Min(ArcThickness, Math.Min(rx, ry)));
                double sweep = EndAngle - StartAngle;
                // A zero ArcThickness makes this stub return empty geometry and draw nothing,
                // unlike the Blend Arc, which then draws the bare arc curve with its Stroke.
                if (rx <= 0 || ry <= 0 || thickness <= 0 || sweep == 0)
                {
                    return Geometry.Empty;
                }
                Point center = new Point(rx, ry);
                if (Math.Abs(sweep) >= 360)
                {
                    return new CombinedGeometry(GeometryCombineMode.Exclude, new EllipseGeometry(center, rx, ry),
                        new EllipseGeometry(center, rx - thickness, ry - thickness));
                }

                bool large = Math.Abs(sweep) > 180;
                SweepDirection outer_direction = sweep > 0 ? SweepDirection.Clockwise : SweepDirection.Counterclockwise;
                SweepDirection inner_direction = sweep > 0 ? SweepDirection.Counterclockwise : SweepDirection.Clockwise;
                StreamGeometry geometry = new StreamGeometry();
                using (StreamGeometryContext context = geometry.Open())
                {
                    context.BeginFigure(pointAt(center, rx, ry, StartAngle), true, true);
                    context.ArcTo(pointAt(center, rx, ry, EndAngle), new Size(rx, ry), 0, large, outer_direction, true, false);
                    context.LineTo(pointAt(center, rx - thickness, ry - thickness, EndAngle), true, false);
                    context.ArcTo(pointAt(center, rx - thickness, ry - thickness, StartAngle), new Size(rx - thickness, ry - thickness), 0, large, inner_direction, true, false);
                }
                geometry.Freeze();
                return geometry;
            }
        }

        static Point pointAt(Point center, double rx, double ry, double angle)
        {
            double radians = angle * Math.PI / 180;
            return new Point(center.X + rx * Math.Sin(radians), center.Y - ry * Math.Cos(radians));
        }
    }
}
