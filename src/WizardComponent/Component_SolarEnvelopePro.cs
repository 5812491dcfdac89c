/*
 * Finds which points above a site are shaded by surrounding meshes for a set of sun directions,
 * and shapes them into a surface and a voxel volume. SolveInstance reads the site curve, context,
 * sun vectors, voxel size and height, and rebuilds the shared Embree scene only when
 * MeshesHaveChanged finds a difference. It fills the site with a grid from CreateVoxelGrid and
 * casts, in parallel, one ray per voxel per sun direction. Voxels with at least one blocked ray
 * are kept; the highest kept voxel in each column feeds CreateMeshFromGridPoints, and every kept
 * voxel becomes a cube in the volume.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace WizardComponent
{
    public class Component_SolarEnvelopePro : GH_Component
    {
        /// <summary>
        /// Created on the first solve and reused; every scene and geometry is built on it.
        /// </summary>
        private Embree.Device _device;
        /// <summary>
        /// Read by the parallel ray loop, so it must be committed before that loop starts.
        /// </summary>
        private Embree.Scene<DummyInstance> _scene;
        /// <summary>
        /// Duplicates of the last context meshes, compared by geometry rather than by reference.
        /// </summary>
        private List<Mesh> _lastNeighborMeshes;

        public Component_SolarEnvelopePro()
            : base("Solar Envelope Pro", "SolarEnvelope",
                  "Generates a solar collection boundary (sky dome) or a solar rights boundary (buildable volume) using Embree.",
                  "Wizard", "G | Embree Analysis")
        {
        }

        public override Guid ComponentGuid => WizardEmbreeUtils.CompSettings.solarenvelopeembree_guid;
        public override GH_Exposure Exposure => WizardEmbreeUtils.CompSettings.solarenvelopeembree_exposure;
        protected override Bitmap Icon => WizardEmbreeUtils.CompSettings.solarenvelopeembree_icon;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddCurveParameter("Site Boundary", "Site", "A flat, closed curve representing the property boundary.", GH_ParamAccess.item);
            pManager.AddMeshParameter("Context Meshes", "Context", "The neighboring meshes that cast or receive shadows.", GH_ParamAccess.list);
            pManager.AddGenericParameter("Sun Path Info", "SPI", "Sun path data from the Sun Path Calculator component.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Voxel Size", "Size", "The resolution of the analysis grid. Smaller is more accurate but slower.", GH_ParamAccess.item, 2.0);
            pManager.AddNumberParameter("Max Height", "Height", "The maximum height to test for the envelope above the site.", GH_ParamAccess.item, 50.0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddMeshParameter("Envelope Surface", "Surface", "A mesh representing the boundary of the volume (Min Z for Solar Rights, Max Z for Shadow).", GH_ParamAccess.item);
            pManager.AddMeshParameter("Envelope Volume", "Volume", "A merged mesh of all voxels within the calculated boundary.", GH_ParamAccess.item);
            pManager.AddPointParameter("Envelope Points", "Points", "The actual center points of the voxels forming the boundary surface.", GH_ParamAccess.list);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Curve siteBoundary = null;
            if (!DA.GetData(0, ref siteBoundary)) return;
            var neighborMeshes = new List<Mesh>();
            DA.GetDataList(1, neighborMeshes);
            SunPathInfoGoo sunPathInfoGoo = null;
            // A missing input or a goo with no value ends the solve with no outputs and no
            // message.
            if (!DA.GetData(2, ref sunPathInfoGoo) || sunPathInfoGoo.Value == null) return;
            double voxelSize = 2.0;
            DA.GetData(3, ref voxelSize);
            // Zero or negative size would break the grid dimensions and the column keys, so the
            // solve stops with an error.
            if (voxelSize <= 0) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Voxel Size must be > 0."); return; }
            double maxHeight = 50.0;
            DA.GetData(4, ref maxHeight);
            List<Vector3d> sunVectors = sunPathInfoGoo.Value.SunVectors;
            // With no sun directions nothing can shade a voxel, so the solve returns without
            // outputs.
            if (sunVectors.Count == 0) return;

            if (_device == null) _device = new Embree.Device();

            // Change detection compares bounding boxes, vertex positions and faces of the stored
            // copies, so any edit of the context rebuilds the scene.
            if (_scene == null || MeshesHaveChanged(_lastNeighborMeshes, neighborMeshes))
            {
                _scene?.Dispose();
                _scene = new Embree.Scene<DummyInstance>(_device, Embree.SceneFlags.Static, Embree.TraversalFlags.Single);
                var combinedNeighborMesh = new Mesh();
                // Null entries are skipped here but still counted by MeshesHaveChanged.
                foreach (var m in neighborMeshes) if (m != null) combinedNeighborMesh.Append(m);
                // With no context vertices the scene is committed empty, no ray is ever occluded,
                // and the solve ends with the no-voxels warning.
                if (combinedNeighborMesh.Vertices.Count > 0)
                {
                    var neighborGeometry = CreateEmbreeGeometryForMesh(combinedNeighborMesh);
                    _scene.Add(new DummyInstance { Geometry = neighborGeometry });
                }
                _scene.Commit();
                // Copies are stored so a later in-place edit of an input mesh still shows up as a
                // difference.
                _lastNeighborMeshes = neighborMeshes.Select(m => m?.DuplicateMesh()).ToList();
            }

            var siteBBox = siteBoundary.GetBoundingBox(true);
            List<Point3d> allVoxels = CreateVoxelGrid(siteBBox, voxelSize, maxHeight, siteBoundary);
            var resultVoxels = new ConcurrentBag<Point3d>();
            // Each sun vector is negated so rays leave the voxel in the opposite direction;
            // components drop to float precision for Embree.
            var embreeSunVectors = sunVectors.Select(v => new DummyVector { X = (float)-v.X, Y = (float)-v.Y, Z = (float)-v.Z }).ToList();

            // resultVoxels is a ConcurrentBag because many threads add to it at once; its order is
            // not fixed.
            Parallel.ForEach(allVoxels, pt =>
            {
                var origin = new DummyPoint { X = (float)pt.X, Y = (float)pt.Y, Z = (float)pt.Z };
                bool isShaded = false;
                foreach (var sunDir in embreeSunVectors)
                {
                    var ray = new DummyRay { Origin = origin, Direction = sunDir };
                    // One blocked direction is enough to keep the voxel, so the remaining
                    // directions are skipped.
                    if (_scene.Occludes(ray, 0f, float.PositiveInfinity, 0f))
                    {
                        isShaded = true;
                        break;
                    }
                }
                if (isShaded) resultVoxels.Add(pt);
            });

            if (!resultVoxels.Any())
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "No valid voxels found.");
                return;
            }

            var topSurfaceGrid = new ConcurrentDictionary<Tuple<double, double>, Point3d>();
            foreach (var pt in resultVoxels)
            {
                // X and Y are turned into integer grid indices from the site's corner. For voxelSize
                // 2 and a site from x=0, x=10 becomes key 5, so each column maps to one key, and
                // adjacent columns differ by exactly 1.
                var key = Tuple.Create(Math.Round((pt.X - siteBBox.Min.X) / voxelSize), Math.Round((pt.Y - siteBBox.Min.Y) / voxelSize));
                // When two voxels share a column the higher one wins, so each key ends with the
                // topmost kept voxel.
                topSurfaceGrid.AddOrUpdate(key, pt, (k, existing) => pt.Z > existing.Z ? pt : existing);
            }

            // Only the column tops, in dictionary order, not every kept voxel.
            var gridPoints = topSurfaceGrid.Values.ToList();
            Mesh surfaceMesh = CreateMeshFromGridPoints(topSurfaceGrid, voxelSize);
            var volumeMesh = new Mesh();
            foreach (var pt in resultVoxels)
            {
                var plane = new Plane(pt, Vector3d.ZAxis);
                var interval = new Interval(-voxelSize / 2, voxelSize / 2);
                // Each box is centred on its voxel with side voxelSize and one face per side;
                // boxes are appended without welding, so touching faces stay duplicated.
                volumeMesh.Append(Mesh.CreateFromBox(new Box(plane, interval, interval, interval), 1, 1, 1));
            }

            DA.SetData(0, surfaceMesh);
            DA.SetData(1, volumeMesh);
            DA.SetDataList(2, gridPoints);
        }

        /// <summary>
        /// Builds a height-field mesh from column tops: one vertex per key, and a quad from a key
        /// to its +X, +X+Y and +Y neighbours only when all three exist, so a missing column leaves
        /// a hole in every quad touching it.
        /// </summary>
        private Mesh CreateMeshFromGridPoints(ConcurrentDictionary<Tuple<double, double>, Point3d> gridPoints, double voxelSize)
        {
            var mesh = new Mesh();
            var pointToVertexIndex = new Dictionary<Tuple<double, double>, int>();

            // All vertices are added first so the face loop can look up any neighbour.
            foreach (var kvp in gridPoints)
            {
                pointToVertexIndex[kvp.Key] = mesh.Vertices.Add(kvp.Value);
            }

            foreach (var kvp in gridPoints)
            {
                var p1_tuple = kvp.Key;
                var p2_tuple = new Tuple<double, double>(p1_tuple.Item1 + 1, p1_tuple.Item2);
                var p3_tuple = new Tuple<double, double>(p1_tuple.Item1 + 1, p1_tuple.Item2 + 1);
                var p4_tuple = new Tuple<double, double>(p1_tuple.Item1, p1_tuple.Item2 + 1);

                if (pointToVertexIndex.ContainsKey(p2_tuple) && pointToVertexIndex.ContainsKey(p3_tuple) && pointToVertexIndex.ContainsKey(p4_tuple))
                {
                    mesh.Faces.AddFace(
                        pointToVertexIndex[p1_tuple],
                        pointToVertexIndex[p2_tuple],
                        pointToVertexIndex[p3_tuple],
                        pointToVertexIndex[p4_tuple]
                    );
                }
            }

            mesh.Normals.ComputeNormals();
            // Welding with an angle of π treats every edge as smooth, so the surface shades
            // without creases.
            mesh.Weld(Math.PI);
            return mesh;
        }

        /// <summary>
        /// Returns grid points inside or on the site outline, each with a full stack of heights.
        /// </summary>
        private List<Point3d> CreateVoxelGrid(BoundingBox box, double res, double height, Curve boundary)
        {
            var points = new List<Point3d>();
            // The loops run to <= dim, giving dim + 1 samples per axis: a 10-unit side at res 2
            // gives xDim 5 and x at 0, 2, …, 10; an 11-unit side gives xDim 6 and reaches 12, past
            // the box, where the containment test can drop it.
            var xDim = (int)Math.Ceiling(box.Diagonal.X / res);
            var yDim = (int)Math.Ceiling(box.Diagonal.Y / res);
            var zDim = (int)Math.Ceiling(height / res);
            for (int i = 0; i <= xDim; i++)
            {
                for (int j = 0; j <= yDim; j++)
                {
                    var x = box.Min.X + i * res;
                    var y = box.Min.Y + j * res;
                    var ptOnSite = new Point3d(x, y, box.Min.Z);
                    // Containment is tested in the world XY plane at the box's lowest Z with
                    // tolerance 0.01; points on the outline count as inside.
                    if (boundary.Contains(ptOnSite, Plane.WorldXY, 0.01) != PointContainment.Outside)
                    {
                        for (int k = 0; k <= zDim; k++)
                        {
                            // Heights start at the box's lowest Z; maxHeight 50 at res 2 gives
                            // zDim 25 and 26 levels up to 50 above it.
                            points.Add(new Point3d(x, y, box.Min.Z + k * res));
                        }
                    }
                }
            }
            return points;
        }

        private Embree.Geometry CreateEmbreeGeometryForMesh(Mesh mesh)
        {
            var geometry = new Embree.Geometry(_device, Embree.SceneFlags.Static, Embree.TraversalFlags.Single);
            var points = mesh.Vertices.Select<Point3f, Embree.IEmbreePoint>(v => new DummyPoint { X = v.X, Y = v.Y, Z = v.Z }).ToList();
            var indices = new List<int>();
            foreach (var face in mesh.Faces)
            {
                indices.AddRange(new[] { face.A, face.B, face.C });
                // The Embree mesh takes triangles, so a quad is split along its A–C diagonal into
                // two.
                if (face.IsQuad) indices.AddRange(new[] { face.A, face.C, face.D });
            }
            geometry.Add(new Embree.TriangleMesh(_device, indices, points));
            return geometry;
        }

        private bool MeshesHaveChanged(List<Mesh> listA, List<Mesh> listB)
        {
            // A null entry on either side also returns true below, so a list holding nulls
            // rebuilds the scene on every solve.
            if (listA == null || listB == null || listA.Count != listB.Count) return true;
            for (int i = 0; i < listA.Count; i++)
            {
                var bboxA = listA[i]?.GetBoundingBox(false);
                var bboxB = listB[i]?.GetBoundingBox(false);
                if (bboxA == null || bboxB == null) return true;
                // The bounding-box test is a cheap early exit before the full vertex and face
                // comparison.
                if (bboxA.Value.Min != bboxB.Value.Min || bboxA.Value.Max != bboxB.Value.Max) return true;
                // False is returned only when every index has identical vertices and faces.
                if (!listA[i].Vertices.SequenceEqual(listB[i].Vertices) || !listA[i].Faces.SequenceEqual(listB[i].Faces)) return true;
            }
            return false;
        }

        public override void RemovedFromDocument(GH_Document document)
        {
            // Scene first, then the device it was built on.
            _scene?.Dispose(); _scene = null;
            _device?.Dispose(); _device = null;
            base.RemovedFromDocument(document);
        }

        private class DummyRay : Embree.IEmbreeRay { public Embree.IEmbreePoint Origin { get; set; } public Embree.IEmbreeVector Direction { get; set; } }
        private class DummyPoint : Embree.IEmbreePoint { public float X { get; set; } public float Y { get; set; } public float Z { get; set; } }
        /// <summary>
        /// Always enabled with an identity transform, so the context stays in world coordinates.
        /// </summary>
        private class DummyInstance : Embree.IInstance { public Embree.Geometry Geometry { get; set; } public bool Enabled => true; public Embree.IEmbreeMatrix Transform { get; set; } = new DummyMatrix(); }
        private class DummyMatrix : Embree.IEmbreeMatrix { public Embree.IEmbreeVector U => new DummyVector { X = 1 }; public Embree.IEmbreeVector V => new DummyVector { Y = 1 }; public Embree.IEmbreeVector W => new DummyVector { Z = 1 }; public Embree.IEmbreeVector T => new DummyVector(); }
        private class DummyVector : Embree.IEmbreeVector { public float X { get; set; } public float Y { get; set; } public float Z { get; set; } }
    }
}
