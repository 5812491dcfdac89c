/*
 * Grasshopper component that turns an input mesh into a blocky voxel shell. SolveInstance
 * triangulates the mesh into an Embree scene and caches the device, the scene and a copy of the
 * mesh, so the scene is rebuilt only when the mesh changes. VoxelizeToShell sizes a grid from the
 * mesh bounds and marks voxels whose short axis rays hit the surface. It then emits only the voxel
 * faces that no marked neighbour shares. AddFace and GetOrAddVertex share one dictionary so that
 * equal corner points become one vertex, and RemovedFromDocument disposes the cached state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using Embree;
using Grasshopper.Kernel;
using Rhino.Geometry;
using WizardEmbreeUtils;

namespace WizardComponent
{
    public class VoxelShellComponent : GH_Component
    {
        /// <summary>
        /// Created on the first solve and reused for every later solve until the component is
        /// removed from the document.
        /// </summary>
        private Device _device;
        private Scene<DummyInstance> _scene;
        /// <summary>
        /// The copy of the mesh that the current scene was built from; MeshHasChanged compares each
        /// new input against it.
        /// </summary>
        private Mesh _lastProcessedMesh = null;

        public VoxelShellComponent()
          : base("Voxel Shell", "VoxelShell",
              "Creates a clean, welded, lightweight outer shell of voxels that accurately follows the input mesh shape.",
              "Wizard", "G | Embree Analysis")
        {
        }

        public override Guid ComponentGuid => CompSettings.voxelshell_guid;
        public override GH_Exposure Exposure => CompSettings.voxelshell_exposure;
        protected override Bitmap Icon => CompSettings.voxelshell_icon;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddMeshParameter("Input Mesh", "M", "The mesh to voxelize.", GH_ParamAccess.item);
            pManager.AddIntegerParameter("Resolution", "R", "Number of voxels along the longest axis.", GH_ParamAccess.item, 64);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddMeshParameter("Voxel Shell", "M", "A single, welded mesh representing the outer surface of the voxels.", GH_ParamAccess.item);
            pManager.AddBoxParameter("Grid Bounds", "B", "The final bounding box of the voxel geometry.", GH_ParamAccess.item);
            // Hides the preview of the Grid Bounds box output, so only the voxel mesh is drawn.
            pManager.HideParameter(1);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Mesh inputMesh = null;
            int resolution = 64;

            if (!DA.GetData(0, ref inputMesh)) return;
            if (!DA.GetData(1, ref resolution)) return;
            if (inputMesh == null || !inputMesh.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Input mesh is not valid.");
                return;
            }
            
            try
            {
                if (_device == null) _device = new Device(false);

                // The scene is rebuilt when none exists yet or when the input differs from the
                // cached copy; otherwise the committed scene is reused as is.
                if (_scene == null || MeshHasChanged(_lastProcessedMesh, inputMesh))
                {
                    // The previous scene is disposed before it is replaced, because the field is
                    // then overwritten.
                    _scene?.Dispose();
                    var geom = new Geometry(_device);
                    var points = inputMesh.Vertices.Select(v => (IEmbreePoint)new DummyPoint { X = v.X, Y = v.Y, Z = v.Z }).ToList();
                    var indices = new List<int>();
                    // Each quad is split along its A–C diagonal into triangles ABC and ACD, while
                    // a triangle face adds only ABC. For example, a single quad yields indices
                    // 0,1,2,0,2,3.
                    foreach (var face in inputMesh.Faces)
                    {
                        indices.AddRange(new[] { face.A, face.B, face.C });
                        if (face.IsQuad) indices.AddRange(new[] { face.A, face.C, face.D });
                    }
                    var triMesh = new TriangleMesh(_device, indices, points);
                    geom.Add(triMesh);
                    _scene = new Scene<DummyInstance>(_device);
                    _scene.Add(new DummyInstance { Geometry = geom });
                    // The scene is committed after the instance is added, before any ray query
                    // runs against it.
                    _scene.Commit();
                    // A duplicate is stored rather than the input reference, so later comparisons
                    // use the geometry as it was when the scene was built.
                    _lastProcessedMesh = inputMesh.DuplicateMesh();
                }

                var result = VoxelizeToShell(inputMesh, resolution, _scene);

                DA.SetData(0, result.VoxelMesh);
                DA.SetData(1, new Box(result.GridBounds));
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "An error occurred: " + ex.Message);
            }
        }

        private VoxelizationResult VoxelizeToShell(Mesh mesh, int resolution, Scene<DummyInstance> scene)
        {
            var result = new VoxelizationResult();
            var bbox = mesh.GetBoundingBox(true);
            // Worked example for a 10×4×2 box at resolution 64: the voxel size is 10/64 = 0.15625.
            // Padding by half a voxel on each side adds one voxel per axis, so resX =
            // ceil(10.15625/0.15625) = 65, resY = ceil(26.6) = 27 and resZ = ceil(13.8) = 14.
            double maxExtent = Math.Max(bbox.Diagonal.X, Math.Max(bbox.Diagonal.Y, bbox.Diagonal.Z));
            double voxelSize = maxExtent / resolution;
            double halfSize = voxelSize * 0.5;

            BoundingBox gridBbox = new BoundingBox(bbox.Min - new Vector3d(halfSize, halfSize, halfSize), bbox.Max + new Vector3d(halfSize, halfSize, halfSize));
            int resX = (int)Math.Ceiling(gridBbox.Diagonal.X / voxelSize);
            int resY = (int)Math.Ceiling(gridBbox.Diagonal.Y / voxelSize);
            int resZ = (int)Math.Ceiling(gridBbox.Diagonal.Z / voxelSize);

            var intersectingVoxels = new bool[resX, resY, resZ];

            // The ray limits and the unit axis directions are shared by all parallel iterations
            // and are only read.
            var tnear = 0f;
            var tfar = float.MaxValue;
            var dirX = new DummyVector { X = 1.0f };
            var dirY = new DummyVector { Y = 1.0f };
            var dirZ = new DummyVector { Z = 1.0f };

            // Z slices run in parallel, and each iteration writes only the cells of its own slice.
            Parallel.For(0, resZ, z =>
            {
                for (int y = 0; y < resY; y++)
                {
                    for (int x = 0; x < resX; x++)
                    {
                        Point3d minCorner = new Point3d(gridBbox.Min.X + x * voxelSize, gridBbox.Min.Y + y * voxelSize, gridBbox.Min.Z + z * voxelSize);
                        Point3d center = minCorner + new Vector3d(halfSize, halfSize, halfSize);

                        // The ray starts at the centre of the voxel's min-X face and points along
                        // +X. A hit whose distance (tfar) is at most one voxel size means the
                        // surface crosses that voxel's centre line; geomID uint.MaxValue is
                        // treated as no hit.
                        var rayX = new DummyRay { Origin = new DummyPoint { X = (float)minCorner.X, Y = (float)center.Y, Z = (float)center.Z }, Direction = dirX };
                        var hitX = scene.Intersects<DummyRay>(rayX, tnear, tfar);
                        // Once a voxel is marked, `continue` skips the remaining axis rays for it.
                        if (hitX.geomID != uint.MaxValue && hitX.tfar <= voxelSize) { intersectingVoxels[x, y, z] = true; continue; }

                        var rayY = new DummyRay { Origin = new DummyPoint { X = (float)center.X, Y = (float)minCorner.Y, Z = (float)center.Z }, Direction = dirY };
                        var hitY = scene.Intersects<DummyRay>(rayY, tnear, tfar);
                        if (hitY.geomID != uint.MaxValue && hitY.tfar <= voxelSize) { intersectingVoxels[x, y, z] = true; continue; }

                        var rayZ = new DummyRay { Origin = new DummyPoint { X = (float)center.X, Y = (float)center.Y, Z = (float)minCorner.Z }, Direction = dirZ };
                        var hitZ = scene.Intersects<DummyRay>(rayZ, tnear, tfar);
                        if (hitZ.geomID != uint.MaxValue && hitZ.tfar <= voxelSize) { intersectingVoxels[x, y, z] = true; continue; }
                    }
                }
            });

            // This pass runs sequentially and appends faces to one mesh and one vertex dictionary.
            Mesh voxelMesh = new Mesh();
            Dictionary<Point3d, int> vertexDict = new Dictionary<Point3d, int>();

            for (int x = 0; x < resX; x++)
            {
                for (int y = 0; y < resY; y++)
                {
                    for (int z = 0; z < resZ; z++)
                    {
                        if (intersectingVoxels[x, y, z])
                        {
                            // A face is emitted only where the neighbour on that side is outside
                            // the grid or unmarked, so faces between two marked voxels are
                            // dropped. For example, two marked voxels adjacent in x give 10 faces
                            // instead of 12.
                            if (x == resX - 1 || !intersectingVoxels[x + 1, y, z]) AddFace(x, y, z, VoxelFace.Right, voxelSize, gridBbox.Min, voxelMesh, vertexDict);
                            if (x == 0 || !intersectingVoxels[x - 1, y, z]) AddFace(x, y, z, VoxelFace.Left, voxelSize, gridBbox.Min, voxelMesh, vertexDict);
                            if (y == resY - 1 || !intersectingVoxels[x, y + 1, z]) AddFace(x, y, z, VoxelFace.Back, voxelSize, gridBbox.Min, voxelMesh, vertexDict);
                            if (y == 0 || !intersectingVoxels[x, y - 1, z]) AddFace(x, y, z, VoxelFace.Front, voxelSize, gridBbox.Min, voxelMesh, vertexDict);
                            if (z == resZ - 1 || !intersectingVoxels[x, y, z + 1]) AddFace(x, y, z, VoxelFace.Top, voxelSize, gridBbox.Min, voxelMesh, vertexDict);
                            if (z == 0 || !intersectingVoxels[x, y, z - 1]) AddFace(x, y, z, VoxelFace.Bottom, voxelSize, gridBbox.Min, voxelMesh, vertexDict);
                        }
                    }
                }
            }

            // Duplicate vertices are merged first; welding with an angle of π then welds every
            // edge regardless of its crease angle. Normals are recomputed on the welded mesh, and
            // Compact drops unused elements.
            voxelMesh.Vertices.CombineIdentical(true, true);
            voxelMesh.Weld(Math.PI);
            voxelMesh.Normals.ComputeNormals();
            voxelMesh.Compact();
            
            result.VoxelMesh = voxelMesh;
            // GridBounds is the bounding box of the output mesh, not the padded grid box. It is
            // Empty when no voxel was marked.
            if (result.VoxelMesh.Vertices.Count > 0) result.GridBounds = result.VoxelMesh.GetBoundingBox(true);
            else result.GridBounds = BoundingBox.Empty;

            return result;
        }

        private void AddFace(int x, int y, int z, VoxelFace faceSide, double size, Point3d origin, Mesh mesh, Dictionary<Point3d, int> vDict)
        {
            // p0–p3 are the bottom corners in counter‑clockwise order seen from +Z, and p4–p7 are
            // the same corners raised by one voxel. Each case below lists its quad so that, by the
            // right-hand rule, the normal points out of the voxel; for example, Right p1,p2,p6,p5
            // gives (0,1,0)×(0,0,1) = +X.
            Point3d p0 = new Point3d(origin.X + x * size, origin.Y + y * size, origin.Z + z * size);
            Point3d p1 = new Point3d(p0.X + size, p0.Y, p0.Z);
            Point3d p2 = new Point3d(p0.X + size, p0.Y + size, p0.Z);
            Point3d p3 = new Point3d(p0.X, p0.Y + size, p0.Z);
            Point3d p4 = new Point3d(p0.X, p0.Y, p0.Z + size);
            Point3d p5 = new Point3d(p1.X, p1.Y, p1.Z + size);
            Point3d p6 = new Point3d(p2.X, p2.Y, p2.Z + size);
            Point3d p7 = new Point3d(p3.X, p3.Y, p3.Z + size);

            int v0, v1, v2, v3;
            switch (faceSide)
            {
                case VoxelFace.Top: v0 = GetOrAddVertex(p4, mesh, vDict); v1 = GetOrAddVertex(p5, mesh, vDict); v2 = GetOrAddVertex(p6, mesh, vDict); v3 = GetOrAddVertex(p7, mesh, vDict); break;
                case VoxelFace.Bottom: v0 = GetOrAddVertex(p0, mesh, vDict); v1 = GetOrAddVertex(p3, mesh, vDict); v2 = GetOrAddVertex(p2, mesh, vDict); v3 = GetOrAddVertex(p1, mesh, vDict); break;
                case VoxelFace.Left: v0 = GetOrAddVertex(p0, mesh, vDict); v1 = GetOrAddVertex(p4, mesh, vDict); v2 = GetOrAddVertex(p7, mesh, vDict); v3 = GetOrAddVertex(p3, mesh, vDict); break;
                case VoxelFace.Right: v0 = GetOrAddVertex(p1, mesh, vDict); v1 = GetOrAddVertex(p2, mesh, vDict); v2 = GetOrAddVertex(p6, mesh, vDict); v3 = GetOrAddVertex(p5, mesh, vDict); break;
                case VoxelFace.Front: v0 = GetOrAddVertex(p0, mesh, vDict); v1 = GetOrAddVertex(p1, mesh, vDict); v2 = GetOrAddVertex(p5, mesh, vDict); v3 = GetOrAddVertex(p4, mesh, vDict); break;
                case VoxelFace.Back: v0 = GetOrAddVertex(p3, mesh, vDict); v1 = GetOrAddVertex(p7, mesh, vDict); v2 = GetOrAddVertex(p6, mesh, vDict); v3 = GetOrAddVertex(p2, mesh, vDict); break;
                // Any value outside the six enum members adds no face.
                default: return;
            }
            mesh.Faces.AddFace(v0, v1, v2, v3);
        }

        private int GetOrAddVertex(Point3d pt, Mesh mesh, Dictionary<Point3d, int> vDict)
        {
            // Keys match only on exact coordinate equality. When a key matches, faces of
            // neighbouring voxels reuse the same vertex index instead of adding a copy.
            if (vDict.TryGetValue(pt, out int index)) return index;
            int newIndex = mesh.Vertices.Add(pt);
            vDict.Add(pt, newIndex);
            return newIndex;
        }

        /// <summary>
        /// Counts, the bounding box, the vertex positions and the faces are compared. Only a mesh
        /// equal in all of them reuses the existing scene.
        /// </summary>
        private bool MeshHasChanged(Mesh oldMesh, Mesh newMesh)
        {
            // A missing cached mesh counts as a change, which forces the first scene build.
            if (oldMesh == null || newMesh == null) return true;
            if (oldMesh.Vertices.Count != newMesh.Vertices.Count) return true;
            if (oldMesh.Faces.Count != newMesh.Faces.Count) return true;

            var b1 = oldMesh.GetBoundingBox(false);
            var b2 = newMesh.GetBoundingBox(false);
            // The cheap count and bounds checks run before the element-by-element comparisons of
            // vertices and faces, which use exact equality.
            return b1.Min != b2.Min || b1.Max != b2.Max || !oldMesh.Vertices.SequenceEqual(newMesh.Vertices) || !oldMesh.Faces.SequenceEqual(newMesh.Faces);
        }

        public override void RemovedFromDocument(GH_Document document)
        {
            // The scene is disposed before the device it was created on; each field is then nulled
            // so a later solve would recreate it.
            _scene?.Dispose(); _scene = null;
            _device?.Dispose(); _device = null;
            _lastProcessedMesh?.Dispose(); _lastProcessedMesh = null;
            base.RemovedFromDocument(document);
        }
        
        /// <summary>
        /// Carries the welded shell and the bounds of that shell from VoxelizeToShell back to
        /// SolveInstance.
        /// </summary>
        private class VoxelizationResult
        {
            public Mesh VoxelMesh { get; set; }
            public BoundingBox GridBounds { get; set; }
        }

        private enum VoxelFace { Top, Bottom, Left, Right, Front, Back }

        /// <summary>
        /// These adapters supply the plain property bags that the Embree wrapper interfaces require
        /// for rays, points and vectors.
        /// </summary>
        private class DummyRay : IEmbreeRay { public IEmbreePoint Origin { get; set; } public IEmbreeVector Direction { get; set; } }
        private class DummyPoint : IEmbreePoint { public float X { get; set; } public float Y { get; set; } public float Z { get; set; } }
        /// <summary>
        /// The single instance is always enabled and uses an identity transform, so rays are tested
        /// against the mesh in its own coordinates.
        /// </summary>
        private class DummyInstance : IInstance { public Geometry Geometry { get; set; } public bool Enabled => true; public IEmbreeMatrix Transform { get; set; } = new DummyMatrix(); }
        /// <summary>
        /// Unit X, Y and Z axes with a zero translation make up the identity transform.
        /// </summary>
        private class DummyMatrix : IEmbreeMatrix { public IEmbreeVector U => new DummyVector { X = 1, Y = 0, Z = 0 }; public IEmbreeVector V => new DummyVector { X = 0, Y = 1, Z = 0 }; public IEmbreeVector W => new DummyVector { X = 0, Y = 0, Z = 1 }; public IEmbreeVector T => new DummyVector { X = 0, Y = 0, Z = 0 }; }
        private class DummyVector : IEmbreeVector { public float X { get; set; } public float Y { get; set; } public float Z { get; set; } }
    }
}
