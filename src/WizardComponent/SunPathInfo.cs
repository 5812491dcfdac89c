/*
 * Carries sun-path data between components. SunPathInfo holds sun vectors and positions plus
 * latitude, longitude, a north vector, a date range and hours. SunPathInfoGoo wraps it as a
 * Grasshopper value so it can pass through generic parameters, and the solar envelope component
 * reads its SunVectors list.
 */
using System;
using System.Collections.Generic;
using Rhino.Geometry;
using Grasshopper.Kernel.Types;

namespace WizardComponent
{
    public class SunPathInfo
    {
        public List<Vector3d> SunVectors { get; set; }
        public List<Point3d> SunPositions { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public Vector3d NorthVector { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public List<int> Hours { get; set; }

        /// <summary>
        /// Only the two lists are created; Hours stays null until a caller sets it.
        /// </summary>
        public SunPathInfo()
        {
            SunVectors = new List<Vector3d>();
            SunPositions = new List<Point3d>();
        }
    }

    public class SunPathInfoGoo : GH_Goo<SunPathInfo>
    {
        public SunPathInfoGoo()
        {
            Value = new SunPathInfo();
        }

        public SunPathInfoGoo(SunPathInfo info)
        {
            Value = info;
        }

        /// <summary>
        /// Valid only with at least one sun vector and exactly as many positions as vectors;
        /// latitude, dates and hours are not checked.
        /// </summary>
        public override bool IsValid => Value != null && Value.SunVectors != null && Value.SunPositions != null && Value.SunVectors.Count > 0 && Value.SunVectors.Count == Value.SunPositions.Count;
        public override string TypeName => "Sun Path Info";
        public override string TypeDescription => "Contains paired sun vectors and sun positions for an analysis period.";
        /// <summary>
        /// The new goo wraps the same SunPathInfo object, so changes made through either goo show
        /// in both.
        /// </summary>
        public override IGH_Goo Duplicate() => new SunPathInfoGoo(Value);
        public override string ToString() => $"Sun Path Info ({Value.SunVectors.Count} vectors/positions)";
    }
}
