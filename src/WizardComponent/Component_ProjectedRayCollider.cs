/*
 * Casts one ray from a single source point toward each given point and records where it first
 * strikes any target mesh, as a coloured point cloud with optional lines. SolveInstance reads the
 * inputs and creates an Embree device on the first solve. It rebuilds the Embree scene only when
 * MeshesHaveChanged finds that the target list differs from the copies kept at the last build;
 * otherwise it reuses the committed scene. The device, the scene and those copies persist between
 * solves, and RemovedFromDocument disposes the scene before the device it was built on. The nested
 * classes supply the point, vector, ray, instance and matrix types the Embree wrapper requires.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Embree;
using WizardEmbreeUtils;

namespace WizardComponent
{
    /// <summary>
    /// Grasshopper component to simulate light projecting from a perspective (single source) and hitting multiple meshes.
    /// </summary>
    public class Component_ProjectedRayCollider : GH_Component
    {
        private Device _device;
        private Scene<DummyInstance> _scene;
        private List<Mesh> _lastObstacleMeshes;

        public Component_ProjectedRayCollider()
          : base("Projector Simulator (PointCloud)", "ProjectorPCloud", "Projects a source image mesh onto multiple target meshes as PointCloud, preserving topology and color.", "Wizard", "G | Embree Analysis")
        { }

        public override Guid ComponentGuid => CompSettings.projectedraycollider_guid;
        public override GH_Exposure Exposure => CompSettings.projectedraycollider_exposure;
        protected override System.Drawing.Bitmap Icon => CompSettings.projectedraycollider_icon;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddMeshParameter("Target Meshes", "T", "The list of meshes to project onto.", GH_ParamAccess.list);
            pManager.AddPointParameter("Source", "S", "The single source point for the perspective projection.", GH_ParamAccess.item);
            pManager.AddPointParameter("Points", "P", "The points that define the direction of each ray.", GH_ParamAccess.list);
            pManager.AddColourParameter("Colors", "C", "A list of colors to assign to the collision points and lines.", GH_ParamAccess.list);
            pManager.AddBooleanParameter("Show Lines", "SL", "If true, outputs the lines from the projector to the hit points.", GH_ParamAccess.item, false);
            // With the colours optional, an empty colour list does not stop the solve, and every
            // hit falls back to white.
            pManager[3].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Collision Points", "C", "The points where rays collided with obstacles, colored by their source.", GH_ParamAccess.item);
            pManager.AddLineParameter("Ray Lines", "L", "Lines from the projector to the collision points.", GH_ParamAccess.list);
            pManager.AddTextParameter("Info", "I", "Performance and debugging information.", GH_ParamAccess.item);
            pManager.HideParameter(1); // Hide line output by default
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var startTime = DateTime.Now;

            var targetMeshes = new List<Mesh>();
            var sourcePoint = Point3d.Unset;
            var directionPoints = new List<Point3d>();
            var sourceColors = new List<System.Drawing.Color>();
            bool showLines = false;

            // Missing or empty meshes, source or direction points end the solve with no output
            // set.
            if (!DA.GetDataList(0, targetMeshes) || targetMeshes.Count == 0) return;
            if (!DA.GetData(1, ref sourcePoint)) return;
            if (!DA.GetDataList(2, directionPoints) || directionPoints.Count == 0) return;
            DA.GetDataList(3, sourceColors);
            DA.GetData(4, ref showLines);

            // The device is created once and shared by every later scene build until the component
            // leaves the document.
            if (_device == null)
                _device = new Device(false);

            // --- Check if the input geometry has changed ---
            if (_scene == null || MeshesHaveChanged(_lastObstacleMeshes, targetMeshes))
            {
                // The old scene is released before its field is overwritten, so its native
                // resources are not left behind.
                _scene?.Dispose();

                // --- Build a new Embree scene with all target meshes ---
                var combinedMesh = new Mesh();
                // Appending offsets each mesh's face indices, so all faces index into the single
                // combined vertex list.
                foreach (var m in targetMeshes) combinedMesh.Append(m);

                var geometry = new Geometry(_device, SceneFlags.Static, TraversalFlags.Single);
                var vertices = combinedMesh.Vertices.Select(v => new DummyPoint { X = v.X, Y = v.Y, Z = v.Z }).ToList<global::Embree.IEmbreePoint>();
                var indices = new List<int>();
                foreach (var face in combinedMesh.Faces)
                {
                    // Embree takes triangles only, so a quad A-B-C-D is split along the A-C
                    // diagonal into A-B-C and A-C-D.
                    indices.AddRange(new[] { face.A, face.B, face.C });
                    if (face.IsQuad) indices.AddRange(new[] { face.A, face.C, face.D });
                }

                var embreeMesh = new TriangleMesh(_device, indices, vertices);
                geometry.Add(embreeMesh, MeshFlags.Static);

                _scene = new Scene<DummyInstance>(_device, SceneFlags.Static, TraversalFlags.Single);
                // All targets share one geometry in one instance, so a hit says that something was
                // struck but not which target mesh.
                _scene.Add(new DummyInstance { Geometry = geometry });
                // Commit builds the acceleration structure, which must exist before Intersects is
                // called below.
                _scene.Commit();

                // Store a deep copy of the current target meshes for comparison on the next solve
                _lastObstacleMeshes?.ForEach(m => m?.Dispose()); // Dispose old copies
                _lastObstacleMeshes = targetMeshes.Select(m => m?.DuplicateMesh()).ToList();
            }
            // --- End of scene building block ---

            var collisionPointCloud = new PointCloud();
            var rayLines = new List<Line>();
            for (int i = 0; i < directionPoints.Count; ++i)
            {
                // The ray is aimed at the point, so only its direction matters and the point may
                // lie before or beyond the surface hit.
                var direction = directionPoints[i] - sourcePoint;
                direction.Unitize();
                var dummyRay = new DummyRay
                {
                    Origin = new DummyPoint { X = (float)sourcePoint.X, Y = (float)sourcePoint.Y, Z = (float)sourcePoint.Z },
                    Direction = new DummyVector { X = (float)direction.X, Y = (float)direction.Y, Z = (float)direction.Z }
                };
                // The 0 to infinity interval accepts the nearest hit anywhere ahead of the source.
                var hit = _scene.Intersects(dummyRay, 0.0f, float.PositiveInfinity, 0.0f);
                // uint.MaxValue is Embree's invalid geometry id, meaning this ray missed every
                // triangle.
                if (hit.geomID != uint.MaxValue)
                {
                    // Because the direction was unitized, tfar is a true distance: a ray along
                    // (0,0,-1) from (0,0,10) with tfar 4 lands at (0,0,6).
                    var hitPoint = sourcePoint + direction * hit.tfar;
                    // Colours cycle by ray index: with 3 colours, ray 4 takes colour 4 % 3 = 1,
                    // the second one.
                    var color = sourceColors.Count > 0 ? sourceColors[i % sourceColors.Count] : System.Drawing.Color.White;
                    collisionPointCloud.Add(hitPoint, color);

                    if (showLines)
                    {
                        rayLines.Add(new Line(sourcePoint, hitPoint));
                    }
                }
            }

            DA.SetData(0, collisionPointCloud);
            // The list is set even when lines are off, so the output is then empty rather than
            // stale.
            DA.SetDataList(1, rayLines);

            var elapsed = DateTime.Now - startTime;
            // The count is of rays cast, hits or not, and the time includes any scene rebuild in
            // this solve.
            string info = $"Projected Collider: {directionPoints.Count} rays cast in {elapsed.TotalMilliseconds:F1}ms.";
            DA.SetData(2, info);
        }

        private bool MeshesHaveChanged(List<Mesh> listA, List<Mesh> listB)
        {
            // A null list, as on the first solve, or a different count always forces a rebuild.
            if (listA == null || listB == null || listA.Count != listB.Count) return true;
            if (listA.Count == 0 && listB.Count == 0) return false;

            for (int i = 0; i < listA.Count; i++)
            {
                var meshA = listA[i];
                var meshB = listB[i];
                // Nulls at the same index match, so null entries kept by DuplicateMesh compare
                // equal.
                if (meshA == null && meshB == null) continue;
                if (meshA == null || meshB == null) return true;

                var boxA = meshA.GetBoundingBox(false);
                var boxB = meshB.GetBoundingBox(false);
                // Meshes are compared pairwise by bounding box, vertices and faces, so a change
                // that keeps every box the same is seen too.
                if (boxA.Min != boxB.Min || boxA.Max != boxB.Max || !meshA.Vertices.SequenceEqual(meshB.Vertices) || !meshA.Faces.SequenceEqual(meshB.Faces))
                {
                    return true;
                }
            }
            return false;
        }

        public override void RemovedFromDocument(GH_Document document)
        {
            // The scene is disposed before the device it was created on.
            _scene?.Dispose(); _scene = null;
            _device?.Dispose(); _device = null;
            base.RemovedFromDocument(document);
        }

        #region Dummy Embree Classes

        // These are necessary to satisfy the Embree.NET wrapper's type requirements.
        private class DummyRay : Embree.IEmbreeRay { public Embree.IEmbreePoint Origin { get; set; } public Embree.IEmbreeVector Direction { get; set; } }
        private class DummyPoint : Embree.IEmbreePoint { public float X { get; set; } public float Y { get; set; } public float Z { get; set; } }
        /// <summary>
        /// Enabled is always true and the transform is the identity matrix below, so the geometry
        /// is used in place.
        /// </summary>
        private class DummyInstance : Embree.IInstance { public Geometry Geometry { get; set; } public bool Enabled => true; public IEmbreeMatrix Transform { get; set; } = new DummyMatrix(); }
        /// <summary>
        /// U, V and W are the unit axes and T is zero, leaving points unmoved.
        /// </summary>
        private class DummyMatrix : Embree.IEmbreeMatrix { public Embree.IEmbreeVector U => new DummyVector { X = 1 }; public Embree.IEmbreeVector V => new DummyVector { Y = 1 }; public Embree.IEmbreeVector W => new DummyVector { Z = 1 }; public Embree.IEmbreeVector T => new DummyVector(); }
        private class DummyVector : Embree.IEmbreeVector { public float X { get; set; } public float Y { get; set; } public float Z { get; set; } }
        #endregion

    }
}
