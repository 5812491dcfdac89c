// Stand-in for RhinoCommon (Rhino is not available here): LinearDimension (an annotation that only holds its data).
namespace Rhino.Geometry
{
    public class LinearDimension : GeometryBase
    {
        internal readonly Plane plane;
        internal readonly Point2d extensionLine1End, extensionLine2End, pointOnDimensionLine;

        public LinearDimension(Plane plane, Point2d extensionLine1End, Point2d extensionLine2End, Point2d pointOnDimensionLine)
        {
            this.plane = plane;
            this.extensionLine1End = extensionLine1End;
            this.extensionLine2End = extensionLine2End;
            this.pointOnDimensionLine = pointOnDimensionLine;
        }

        /// <summary>The two measured points and the ends of the dimension line (text is not sized).</summary>
        public override BoundingBox GetBoundingBox(bool accurate)
        {
            double lineY = pointOnDimensionLine.Y;
            return BoundingBox.Of(new[]
            {
                plane.PointAt(extensionLine1End.x, extensionLine1End.Y),
                plane.PointAt(extensionLine2End.x, extensionLine2End.Y),
                plane.PointAt(extensionLine1End.x, lineY),
                plane.PointAt(extensionLine2End.x, lineY),
            });
        }
    }
}
