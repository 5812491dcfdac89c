/*
 * Tests, for each index i, whether the straight path from A[i] to B[i] is clear of the obstacle
 * meshes, using an Embree ray-occlusion query. The obstacle meshes are merged into one triangle
 * mesh, wrapped in a static geometry with a single identity-transform instance, and committed to a
 * scene. The device, the scene and the obstacle list that built it are cached on the component.
 * The scene is reused while later solves pass the same mesh objects in the same order. Each pair
 * becomes one occlusion ray, and the cached objects are released when the component leaves the
 * document.
 */
using Grasshopper.Kernel;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using Embree;
using System.Linq;
using WizardEmbreeUtils;

namespace WizardComponent
{
    public class Component_EmbreeLineOfSight : GH_Component
    {
        /// <summary>
        /// Created on the first solve and kept until the component is removed from the document;
        /// every scene is built on it.
        /// </summary>
        private Device _device;
        private Scene<DummyInstance> _scene;
        /// <summary>
        /// The list whose meshes built the current scene; later inputs are compared against it
        /// element by element.
        /// </summary>
        private List<Mesh> _lastObstacleMeshes;

        public Component_EmbreeLineOfSight()
          : base("Line of Sight", "LineOfSight",
              "Determines if a clear path exists between pairs of points, avoiding obstacles.",
              "Wizard", "G | Embree Analysis")
        { }

        public override Guid ComponentGuid => CompSettings.embreelineofsight_guid;
        public override GH_Exposure Exposure => CompSettings.embreelineofsight_exposure;

        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                return CompSettings.embreelineofsight_icon;
            }
        }

        protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
        {
            pManager.AddMeshParameter("Obstacles", "O", "The mesh geometry that blocks the line of sight.", GH_ParamAccess.list);
            pManager.AddPointParameter("Points A", "A", "The starting points (sources).", GH_ParamAccess.list);
            pManager.AddPointParameter("Points B", "B", "The ending points (receivers).", GH_ParamAccess.list);
        }

        protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
        {
            pManager.AddBooleanParameter("Visibility", "V", "A list of booleans. True if the path is clear, false if it is blocked.", GH_ParamAccess.list);
            pManager.AddTextParameter("Info", "I", "Performance and debugging information.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            DateTime t_start = DateTime.Now;

            var obstacles = new List<Mesh>();
            // With no obstacles the solve ends without setting any output.
            if (!DA.GetDataList(0, obstacles) || obstacles.Count == 0) return;

            var pointsA = new List<Point3d>();
            if (!DA.GetDataList(1, pointsA)) return;

            var pointsB = new List<Point3d>();
            if (!DA.GetDataList(2, pointsB)) return;

            // Points are paired by index, so both lists must line up one to one.
            if (pointsA.Count != pointsB.Count)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "The number of points in list A must equal the number of points in list B.");
                return;
            }

            try
            {
                // 1. Build Scene (Cache if possible)
                if (_device == null) _device = new Device(false);

                // Meshes are compared by reference, so a list holding geometrically equal but
                // different mesh objects still counts as changed and forces a rebuild.
                bool meshesChanged = _scene == null || !MeshesEqual(_lastObstacleMeshes, obstacles);
                if (meshesChanged)
                {
                    // The previous scene is disposed before it is replaced.
                    _scene?.Dispose(); _scene = null;

                    var combined = new Mesh();
                    // Appending offsets each mesh's face indices into the combined vertex list, so
                    // one triangle mesh covers all obstacles.
                    foreach (var m in obstacles) combined.Append(m);

                    var geometry = new Geometry(_device, SceneFlags.Static, TraversalFlags.Single);
                    var vertices = combined.Vertices.Select(v => (IEmbreePoint)new DummyPoint { X = v.X, Y = v.Y, Z = v.Z }).ToList();
                    var indices = new List<int>();
                    // Each quad is split along its A–C diagonal: a quad (0,1,2,3) yields triangles
                    // 0,1,2 and 0,2,3.
                    foreach (var f in combined.Faces)
                    {
                        indices.Add(f.A);
                        indices.Add(f.B);
                        indices.Add(f.C);
                        if (f.IsQuad)
                        {
                            indices.Add(f.A);
                            indices.Add(f.C);
                            indices.Add(f.D);
                        }
                    }

                    var mesh = new TriangleMesh(_device, indices, vertices);
                    geometry.Add(mesh, MeshFlags.Static);

                    _scene = new Scene<DummyInstance>(_device, SceneFlags.Static, TraversalFlags.Single);
                    // The single instance uses an identity transform, so the geometry is
                    // hit-tested in world coordinates.
                    _scene.Add(new DummyInstance { Geometry = geometry });
                    // The scene must be committed before Occludes is called on it.
                    _scene.Commit();

                    _lastObstacleMeshes = obstacles;
                }

                // 2. Cast Rays
                var results = new List<bool>();
                for (int i = 0; i < pointsA.Count; i++)
                {
                    Point3d pA = pointsA[i];
                    Point3d pB = pointsB[i];

                    Vector3d dir = pB - pA;
                    float dist = (float)dir.Length;

                    // Pairs closer than 0.001 are reported visible without casting a ray.
                    if (dist < 1e-3f)
                    {
                        results.Add(true);
                        continue;
                    }

                    dir.Unitize();
                    
                    // Offset origin slightly to avoid self-intersection at A
                    Point3d origin = pA + (dir * 1e-3);

                    // Embree works in single precision, so the origin and unit direction are
                    // narrowed to float here.
                    var ray = new DummyRay
                    {
                        Origin = new DummyPoint { X = (float)origin.X, Y = (float)origin.Y, Z = (float)origin.Z },
                        Direction = new DummyVector { X = (float)dir.X, Y = (float)dir.Y, Z = (float)dir.Z }
                    };

                    // Check for any hit along the ray up to point B, the offset short of the distance
                    bool blocked = _scene.Occludes(ray, 0, dist - 1e-3f, 0);
                    // For A=(0,0,0) and B=(10,0,0), the origin is x=0.001 and the far limit is
                    // 9.999, so the tested span runs from x=0.001 to x=10.0. Any hit in that span
                    // marks the pair blocked.
                    results.Add(!blocked);
                }

                DA.SetDataList(0, results);

                // When the scene was rebuilt in this solve, the elapsed time includes that build.
                TimeSpan duration = DateTime.Now - t_start;
                string debugMsg = $"Line of Sight: {pointsA.Count} rays cast in {duration.TotalMilliseconds:F1}ms.";
                DA.SetData(1, debugMsg);
            }
            catch (Exception ex)
            {
                // Any exception becomes a warning, and outputs not yet set stay empty.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Embree Wrapper error: " + ex.Message + "\n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// Returns false when either list is null, as on the first solve. Returns true only when
        /// both lists have the same count and hold the same object at every index.
        /// </summary>
        private bool MeshesEqual(List<Mesh> listA, List<Mesh> listB)
        {
            if (listA == null || listB == null) return false;
            if (listA.Count != listB.Count) return false;
            for (int i = 0; i < listA.Count; i++)
            {
                if (!ReferenceEquals(listA[i], listB[i])) return false;
            }
            return true;
        }

        public override void RemovedFromDocument(GH_Document document)
        {
            // Scene is released before the device it was created on; both are cleared with the
            // cached list, so a later solve builds new ones and matches no stale meshes.
            _scene?.Dispose(); _scene = null;
            _device?.Dispose(); _device = null;
            _lastObstacleMeshes = null;
            base.RemovedFromDocument(document);
        }

        /// <summary>
        /// Carries the origin and unit direction of one line-of-sight test.
        /// </summary>
        private class DummyRay : IEmbreeRay
        {
            public IEmbreePoint Origin { get; set; }
            public IEmbreeVector Direction { get; set; }
        }

        private class DummyPoint : IEmbreePoint
        {
            public float X { get; set; }
            public float Y { get; set; }
            public float Z { get; set; }
        }

        /// <summary>
        /// Always enabled; it exposes the combined obstacle geometry through an identity transform.
        /// </summary>
        private class DummyInstance : IInstance
        {
            public Geometry Geometry { get; set; }
            public bool Enabled => true;
            public IEmbreeMatrix Transform { get; set; } = new DummyMatrix();
        }

        /// <summary>
        /// Identity matrix: U, V and W are the unit X, Y and Z axes, and T is a zero translation.
        /// </summary>
        private class DummyMatrix : IEmbreeMatrix
        {
            public IEmbreeVector U => new DummyVector { X = 1 };
            public IEmbreeVector V => new DummyVector { Y = 1 };
            public IEmbreeVector W => new DummyVector { Z = 1 };
            public IEmbreeVector T => new DummyVector();
        }

        private class DummyVector : IEmbreeVector
        {
            public float X { get; set; }
            public float Y { get; set; }
            public float Z { get; set; }
        }
    }
}
