// Stand-in for RhinoCommon (Rhino is not available here): RTree (a plain list scan) and RTreeEventArgs.
using System;
using System.Collections.Generic;

namespace Rhino.Geometry
{
    /// <summary>Searches only read the list, so they may run in parallel once the inserts are done.</summary>
    public class RTree
    {
        private readonly List<(Point3d point, int id)> items = new List<(Point3d, int)>();

        public bool Insert(Point3d point, int elementId)
        {
            items.Add((point, elementId));
            return true;
        }

        /// <summary>Calls back once for each inserted point inside or on the sphere, in insertion order.</summary>
        public bool Search(Sphere sphere, EventHandler<RTreeEventArgs> callback)
        {
            foreach (var (point, id) in items)
                if (point.DistanceTo(sphere.center) <= sphere.radius) callback(this, new RTreeEventArgs(id));
            return true;
        }
    }

    public class RTreeEventArgs : EventArgs
    {
        internal RTreeEventArgs(int id)
        {
            Id = id;
        }

        public int Id { get; }
    }
}
