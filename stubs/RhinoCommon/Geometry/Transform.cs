// Stand-in for RhinoCommon (Rhino is not available here): Transform (affine; only identity and rotations are built).
using System;

namespace Rhino.Geometry
{
    public struct Transform
    {
        // Rows of the 3x4 affine part; the bottom row is always 0,0,0,1.
        private double m00, m01, m02, m03;
        private double m10, m11, m12, m13;
        private double m20, m21, m22, m23;

        public static Transform Identity => new Transform { m00 = 1, m11 = 1, m22 = 1 };

        /// <summary>Right-handed rotation by angleRadians about the axis through rotationCenter.</summary>
        public static Transform Rotation(double angleRadians, Vector3d rotationAxis, Point3d rotationCenter)
        {
            var a = rotationAxis;
            a.Unitize();
            double c = Math.Cos(angleRadians), s = Math.Sin(angleRadians), t = 1 - c;
            double x = a.X, y = a.Y, z = a.Z;
            var r = new Transform
            {
                m00 = t * x * x + c, m01 = t * x * y - s * z, m02 = t * x * z + s * y,
                m10 = t * x * y + s * z, m11 = t * y * y + c, m12 = t * y * z - s * x,
                m20 = t * x * z - s * y, m21 = t * y * z + s * x, m22 = t * z * z + c,
            };
            // Keep the centre fixed: p' = R p + (c - R c).
            Vector3d moved = r.ApplyLinear(new Vector3d(rotationCenter.X, rotationCenter.Y, rotationCenter.Z));
            r.m03 = rotationCenter.X - moved.X;
            r.m13 = rotationCenter.Y - moved.Y;
            r.m23 = rotationCenter.Z - moved.Z;
            return r;
        }

        /// <summary>
        /// Smallest rotation turning startDirection onto endDirection about rotationCenter. Opposite
        /// directions turn half a circle about an axis perpendicular to the start (world Z's
        /// perpendicular part if there is one, else world X's).
        /// </summary>
        public static Transform Rotation(Vector3d startDirection, Vector3d endDirection, Point3d rotationCenter)
        {
            if (!startDirection.Unitize() || !endDirection.Unitize()) return Identity;
            Vector3d axis = Vector3d.CrossProduct(startDirection, endDirection);
            double dot = startDirection * endDirection;
            if (axis.Length > RhinoMath.ZeroTolerance)
                return Rotation(Math.Atan2(axis.Length, dot), axis, rotationCenter);
            if (dot > 0) return Identity;
            axis = Vector3d.ZAxis - startDirection * startDirection.Z;
            if (axis.IsTiny(1e-9)) axis = Vector3d.XAxis - startDirection * startDirection.X;
            return Rotation(Math.PI, axis, rotationCenter);
        }

        internal Vector3d ApplyLinear(Vector3d v) => new Vector3d(
            m00 * v.X + m01 * v.Y + m02 * v.Z,
            m10 * v.X + m11 * v.Y + m12 * v.Z,
            m20 * v.X + m21 * v.Y + m22 * v.Z);

        internal Point3d Apply(Point3d p) => new Point3d(
            m00 * p.X + m01 * p.Y + m02 * p.Z + m03,
            m10 * p.X + m11 * p.Y + m12 * p.Z + m13,
            m20 * p.X + m21 * p.Y + m22 * p.Z + m23);
    }
}
