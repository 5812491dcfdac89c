// Stand-in for RhinoCommon (Rhino is not available here): RhinoMath and the active document's settings.
using System;

namespace Rhino
{
    public static class RhinoMath
    {
        internal const double UnsetValue = -1.23432101234321E+308;
        internal const double ZeroTolerance = 1e-12;

        public static double ToRadians(double degrees) => degrees * Math.PI / 180.0;

        internal static bool IsValidDouble(double x) => x != UnsetValue && !double.IsNaN(x) && !double.IsInfinity(x);
    }

    public class RhinoDoc
    {
        private RhinoDoc() { }

        public static RhinoDoc ActiveDoc { get; } = new RhinoDoc();

        public double ModelAbsoluteTolerance { get; set; } = 0.001;
    }
}
