/*
 * Limits hit testing of the image to a rectangle taken from its parent's opacity mask, so clicks
 * outside that rectangle pass through to elements beneath.
 */
using System.Windows.Controls;
using System.Windows;
using System.Windows.Media;

namespace Chaos.GameLauncher
{
    public class GAGAImage : Image
    {
        protected override System.Windows.Media.HitTestResult HitTestCore(PointHitTestParameters hitTestParameters)
        {
            // Precondition: the parent is a Grid whose mask is a DrawingBrush over a DrawingGroup,
            // with child 1 a GeometryDrawing of a CombinedGeometry whose Geometry2 is a
            // RectangleGeometry; any other shape makes a cast yield null and the member access
            // throw.
            if (!((((((this.Parent as Grid).OpacityMask as DrawingBrush).Drawing as DrawingGroup).Children[1] as
                GeometryDrawing).Geometry as CombinedGeometry).Geometry2 as RectangleGeometry).FillContains(hitTestParameters.HitPoint))
            {
                return null;
            }
            else
            {
                return base.HitTestCore(hitTestParameters);
            }
        }
    }
}
