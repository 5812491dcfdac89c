// Stand-in for RhinoCommon (Rhino is not available here): Point3dList.
using System.Collections.Generic;
using Rhino.Geometry;

namespace Rhino.Collections
{
    public class Point3dList
    {
        private readonly List<Point3d> items = new List<Point3d>();

        public void Add(Point3d point) => items.Add(point);

        public int Count => items.Count;

        public Point3d this[int index] => items[index];
    }
}
