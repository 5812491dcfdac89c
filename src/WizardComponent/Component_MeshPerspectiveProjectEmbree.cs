/*
 * Projects input geometry onto a target mesh by casting rays from a view point with the Embree
 * wrapper. Each solve reads the inputs and builds an Embree scene from the target mesh, or reuses
 * the one from the last solve. Each Brep, SubD or mesh input is turned into a vertex and face
 * list. One ray is cast per vertex, and the mesh is rebuilt from the hit points, keeping only
 * faces whose corners all hit and whose normal points up. The device, scene and copy of the last
 * target persist between solves and are released when the component leaves the document.
 */
using Embree;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace WizardComponent
{
    public class Component_MeshPerspectiveProjectEmbree : GH_Component
    {
        /// <summary>
        /// Created on the first solve and reused afterwards; disposed in RemovedFromDocument.
        /// </summary>
        private Device _device;
        /// <summary>
        /// Holds one instance wrapping the target mesh's triangles; replaced whenever the target
        /// mesh changes.
        /// </summary>
        private Scene<DummyInstance> _scene;
        /// <summary>
        /// A duplicate of the target used to build the current scene, so the next solve compares
        /// against the mesh as it was then.
        /// </summary>
        private Mesh _lastTargetMesh;

        public Component_MeshPerspectiveProjectEmbree()
          : base("Mesh Perspective Project", "MeshProject",
              "Project geometry onto a mesh using perspective projection with the Embree.NET wrapper.",
              "Wizard", "G | Embree Analysis")
        {
        }

        public override Guid ComponentGuid => WizardEmbreeUtils.CompSettings.meshperspectiveprojectembree_guid;
        public override GH_Exposure Exposure => WizardEmbreeUtils.CompSettings.meshperspectiveprojectembree_exposure;
        protected override Bitmap Icon => WizardEmbreeUtils.CompSettings.meshperspectiveprojectembree_icon;

        /// <summary>
        /// Minimal carrier types for the wrapper's interfaces; they only hold the coordinates
        /// passed to Embree.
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

        private class DummyInstance : IInstance
        {
            public Geometry Geometry { get; set; }
            /// <summary>
            /// Always enabled, so the single instance always takes part in intersection.
            /// </summary>
            public bool Enabled => true;
            public IEmbreeMatrix Transform { get; set; } = new DummyMatrix();
        }

        /// <summary>
        /// Identity transform: U, V and W are the unit axes and T is zero, so the target is placed
        /// as given; each getter builds a new vector.
        /// </summary>
        private class DummyMatrix : IEmbreeMatrix
        {
            public IEmbreeVector U => new DummyVector { X = 1.0f, Y = 0.0f, Z = 0.0f };
            public IEmbreeVector V => new DummyVector { X = 0.0f, Y = 1.0f, Z = 0.0f };
            public IEmbreeVector W => new DummyVector { X = 0.0f, Y = 0.0f, Z = 1.0f };
            public IEmbreeVector T => new DummyVector { X = 0.0f, Y = 0.0f, Z = 0.0f };
        }

        private class DummyVector : IEmbreeVector
        {
            public float X { get; set; }
            public float Y { get; set; }
            public float Z { get; set; }
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGeometryParameter("Geometry", "G", "Geometry to project (Brep, SubD, or Mesh)", GH_ParamAccess.list);
            pManager.AddMeshParameter("Target Mesh", "M", "Mesh surface to project onto", GH_ParamAccess.item);
            pManager.AddPointParameter("ViewPoint", "V", "Point from which to view the geometry", GH_ParamAccess.item, new Point3d(0, 0, 10));
            pManager.AddNumberParameter("Max Distance", "D", "Maximum projection distance", GH_ParamAccess.item, 1000.0);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGeometryParameter("Geometry", "G", "Projected geometry (meshes)", GH_ParamAccess.list);
            pManager.AddTextParameter("Info", "I", "Performance and debugging information", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var timeStart = DateTime.Now;

            var geometryList = new List<IGH_Goo>();
            // With no geometry the solve ends silently, with no output and no message.
            if (!DA.GetDataList(0, geometryList) || geometryList.Count == 0) return;

            Mesh targetMesh = null;
            if (!DA.GetData(1, ref targetMesh) || targetMesh == null || !targetMesh.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid target mesh");
                return;
            }

            Point3d viewPoint = Point3d.Unset;
            // An unset or invalid view point also ends the solve silently.
            if (!DA.GetData(2, ref viewPoint) || !viewPoint.IsValid) return;

            double maxDistance = 1000.0;
            // Not clamped; it is cast to float and used as the far limit of every ray.
            DA.GetData(3, ref maxDistance);

            try
            {
                // Initialize Embree device
                if (_device == null)
                    _device = new Device();

                // The Embree scene is rebuilt only when the target mesh has changed; the check
                // compares counts and bounding boxes, then the vertices and faces themselves.
                if (_scene == null || _lastTargetMesh == null || !MeshEquals(_lastTargetMesh, targetMesh))
                {
                    // The old scene is disposed before a new one replaces it.
                    _scene?.Dispose();

                    // Create scene and geometry using the Embree API
                    var geometry = new Geometry(_device, SceneFlags.Static, TraversalFlags.Single);
                    // Rhino mesh vertices are single precision already, so copying them to float
                    // keeps their values.
                    var embreeVertices = targetMesh.Vertices.Select(v => (IEmbreePoint)new DummyPoint { X = v.X, Y = v.Y, Z = v.Z }).ToList();
                    var indices = new List<int>();
                    // Quads are split along the A-C diagonal: quad 0,1,2,3 yields triangles 0,1,2
                    // and 0,2,3, while a triangle face yields only A,B,C.
                    foreach (var face in targetMesh.Faces)
                    {
                        indices.Add(face.A);
                        indices.Add(face.B);
                        indices.Add(face.C);
                        if (face.IsQuad)
                        {
                            indices.Add(face.A);
                            indices.Add(face.C);
                            indices.Add(face.D);
                        }
                    }

                    var embreeMesh = new TriangleMesh(_device, indices, embreeVertices);
                    geometry.Add(embreeMesh, MeshFlags.Static);

                    // Add must come before Commit, and Commit before any Intersects call on the
                    // scene.
                    _scene = new Scene<DummyInstance>(_device, SceneFlags.Static, TraversalFlags.Single);
                    _scene.Add(new DummyInstance { Geometry = geometry });
                    _scene.Commit();
                    _lastTargetMesh = targetMesh.DuplicateMesh();
                }

                // Create projected meshes
                var projectedMeshes = new List<Mesh>();
                int totalRayCastCount = 0;

                // Caches are rebuilt on every solve, even when the target scene is reused.
                var meshCaches = RebuildMeshCaches(geometryList);

                foreach (var cache in meshCaches.Values)
                {
                    var projectedMesh = CreateProjectedMeshFromCacheEmbree(
                        cache, viewPoint, (float)maxDistance, out int rayCastCount);

                    totalRayCastCount += rayCastCount;

                    // A null result means no vertex hit; a mesh with vertices but no surviving
                    // faces is dropped here.
                    if (projectedMesh != null && projectedMesh.IsValid && projectedMesh.Faces.Count > 0)
                    {
                        projectedMeshes.Add(projectedMesh);
                    }
                }

                // Convert to GH_Mesh and set output
                var outputGeometry = projectedMeshes.Select(m => (IGH_GeometricGoo)new GH_Mesh(m)).ToList();
                DA.SetDataList(0, outputGeometry);

                // The elapsed time includes any scene rebuild and the meshing of Breps and SubDs.
                var timeSpan = DateTime.Now - timeStart;
                var info = $"Embree Wrapper: {totalRayCastCount} rays cast, {projectedMeshes.Count} meshes projected in {timeSpan.TotalMilliseconds:F1}ms.";

                DA.SetData(1, info);
            }
            catch (Exception ex)
            {
                // Any exception becomes an error message, and the outputs stay unset.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Embree Wrapper error: {ex.Message}\n{ex.StackTrace}");
            }
        }

        private class MeshCache
        {
            public List<Point3d> OriginalVertices { get; set; } = new List<Point3d>();
            public List<MeshFace> Faces { get; set; } = new List<MeshFace>();
        }

        /// <summary>
        /// Returns the first hit along the ray from the view point through the point, which may lie
        /// before or beyond the point itself.
        /// </summary>
        private (Point3d projectedPoint, bool success) ProjectPointToMeshEmbree(Point3d point, Point3d viewPoint, float maxDistance)
        {
            if (_scene == null) return (Point3d.Unset, false);

            var rayVector = point - viewPoint;
            // A point on the view point gives no direction, so it counts as a miss.
            if (rayVector.SquareLength < 1e-12) return (Point3d.Unset, false);

            // Unitizing makes tfar a distance in model units. Example: view (0,0,10), point
            // (0,0,5), target on the z=0 plane gives direction (0,0,-1), tfar 10 and hit (0,0,0).
            rayVector.Unitize();

            var ray = new DummyRay
            {
                Origin = new DummyPoint { X = (float)viewPoint.X, Y = (float)viewPoint.Y, Z = (float)viewPoint.Z },
                Direction = new DummyVector { X = (float)rayVector.X, Y = (float)rayVector.Y, Z = (float)rayVector.Z }
            };

            // The near limit of 0.001 ignores hits right at the view point.
            var rayHit = _scene.Intersects(ray, 0.001f, maxDistance);

            // A geomID of uint.MaxValue marks a miss.
            if (rayHit.geomID != uint.MaxValue)
            {
                // Calculate the intersection point using the ray's parameters and its direction
                var projectedPoint = viewPoint + (rayVector * rayHit.tfar);
                return (projectedPoint, true);
            }

            return (Point3d.Unset, false);
        }

        /// <summary>
        /// Native Embree resources are released here, and the fields are cleared so a later solve
        /// builds them again.
        /// </summary>
        public override void RemovedFromDocument(GH_Document document)
        {
            _scene?.Dispose();
            _device?.Dispose();
            _lastTargetMesh?.Dispose();
            _scene = null;
            _device = null;
            _lastTargetMesh = null;
            base.RemovedFromDocument(document);
        }

        private Mesh CreateProjectedMeshFromCacheEmbree(MeshCache cache, Point3d viewPoint, float maxDistance, out int rayCastCount)
        {
            rayCastCount = 0;
            // Both arrays run parallel to the cache's vertex list.
            var projectedVertices = new Point3d[cache.OriginalVertices.Count];
            var validVertices = new bool[cache.OriginalVertices.Count];

            // One ray per vertex, so rayCastCount ends equal to the vertex count.
            for (int i = 0; i < cache.OriginalVertices.Count; i++)
            {
                var vertex = cache.OriginalVertices[i];
                var result = ProjectPointToMeshEmbree(vertex, viewPoint, maxDistance);
                rayCastCount++;

                projectedVertices[i] = result.projectedPoint;
                validVertices[i] = result.success;
            }

            var outputMesh = new Mesh();
            var vertexIndexMap = new Dictionary<int, int>();
            int newVertexIndex = 0;

            // Hit vertices are packed in order: valid [true,false,true] adds two vertices and maps
            // 0 to 0 and 2 to 1.
            for (int i = 0; i < projectedVertices.Length; i++)
            {
                if (validVertices[i])
                {
                    outputMesh.Vertices.Add(projectedVertices[i]);
                    vertexIndexMap[i] = newVertexIndex++;
                }
            }

            // A face is kept only if every corner hit; one missed corner drops the whole face.
            foreach (var face in cache.Faces)
            {
                bool allValid = true;
                int a = GetNewVertexIndex(face.A, validVertices, vertexIndexMap, ref allValid);
                int b = GetNewVertexIndex(face.B, validVertices, vertexIndexMap, ref allValid);
                int c = GetNewVertexIndex(face.C, validVertices, vertexIndexMap, ref allValid);

                if (allValid)
                {
                    if (face.IsQuad)
                    {
                        // The fourth corner is looked up only for quads, after the first three
                        // passed.
                        int d = GetNewVertexIndex(face.D, validVertices, vertexIndexMap, ref allValid);
                        if (allValid) outputMesh.Faces.AddFace(a, b, c, d);
                    }
                    else
                    {
                        outputMesh.Faces.AddFace(a, b, c);
                    }
                }
            }

            // Vertices can remain with no faces; KeepUpwardFaces then returns an empty mesh, which
            // the caller discards.
            return outputMesh.Vertices.Count > 0 ? KeepUpwardFaces(outputMesh) : null;
        }

        /// <summary>
        /// Rebuilds the mesh with only faces whose normal has a non-negative Z, adding only the
        /// vertices those faces use, in first-use order.
        /// </summary>
        private Mesh KeepUpwardFaces(Mesh sourceMesh)
        {
            var cleanMesh = new Mesh();
            var vertexIndexMap = new Dictionary<int, int>();

            sourceMesh.FaceNormals.ComputeFaceNormals();

            Func<int, int> getMappedIndex = oldIndex =>
            {
                if (vertexIndexMap.TryGetValue(oldIndex, out int newIndex)) return newIndex;
                newIndex = cleanMesh.Vertices.Count;
                cleanMesh.Vertices.Add(sourceMesh.Vertices[oldIndex]);
                vertexIndexMap.Add(oldIndex, newIndex);
                return newIndex;
            };

            for (int i = 0; i < sourceMesh.Faces.Count; i++)
            {
                // Written as a negated test so faces whose normal Z is NaN are skipped as well.
                if (!(sourceMesh.FaceNormals[i].Z >= 0)) continue;

                var face = sourceMesh.Faces[i];
                int a = getMappedIndex(face.A);
                int b = getMappedIndex(face.B);
                int c = getMappedIndex(face.C);

                if (face.IsQuad)
                {
                    int d = getMappedIndex(face.D);
                    cleanMesh.Faces.AddFace(a, b, c, d);
                }
                else
                {
                    cleanMesh.Faces.AddFace(a, b, c);
                }
            }

            // Vertex normals are computed only when some face survived.
            if (cleanMesh.Faces.Count > 0) cleanMesh.Normals.ComputeNormals();
            return cleanMesh;
        }

        /// <summary>
        /// Returns the packed index of a hit vertex. Otherwise it returns -1 and clears allValid,
        /// so callers must check the flag before using the result.
        /// </summary>
        private int GetNewVertexIndex(int originalIndex, bool[] validVertices, Dictionary<int, int> vertexIndexMap, ref bool allValid)
        {
            if (originalIndex < validVertices.Length && validVertices[originalIndex] &&
                vertexIndexMap.TryGetValue(originalIndex, out int newIndex))
            {
                return newIndex;
            }
            allValid = false;
            return -1;
        }

        /// <summary>
        /// Two meshes count as equal when they have the same vertex and face counts, the same
        /// bounding box and the same vertices and faces.
        /// </summary>
        private bool MeshEquals(Mesh mesh1, Mesh mesh2)
        {
            if (ReferenceEquals(mesh1, mesh2)) return true;
            if (mesh1 == null || mesh2 == null) return false;
            if (mesh1.Vertices.Count != mesh2.Vertices.Count || mesh1.Faces.Count != mesh2.Faces.Count) return false;

            var bbox1 = mesh1.GetBoundingBox(false);
            var bbox2 = mesh2.GetBoundingBox(false);
            // The bounding boxes are compared before the full sequences. The sequences compare
            // vertices and faces in order, so the same shape with reordered vertices counts as
            // changed and rebuilds the scene.
            return bbox1.Min == bbox2.Min && bbox1.Max == bbox2.Max && mesh1.Vertices.SequenceEqual(mesh2.Vertices) && mesh1.Faces.SequenceEqual(mesh2.Faces);
        }

        /// <summary>
        /// Keys are input indices. Inputs that are not Brep, SubD or mesh, or that give no
        /// vertices, get no entry, so the keys can have gaps.
        /// </summary>
        private Dictionary<int, MeshCache> RebuildMeshCaches(List<IGH_Goo> geometryList)
        {
            var caches = new Dictionary<int, MeshCache>();
            for (int i = 0; i < geometryList.Count; i++)
            {
                if (!(geometryList[i] is IGH_GeometricGoo gooGeometry)) continue;

                var mesh = new Mesh();
                if (gooGeometry is GH_Brep brep)
                {
                    // Breps are meshed with default parameters, and every resulting mesh is
                    // appended into one.
                    var breps_meshes = Mesh.CreateFromBrep(brep.Value, MeshingParameters.Default);
                    if (breps_meshes != null) mesh.Append(breps_meshes);
                }
                else if (gooGeometry is GH_SubD subd)
                {
                    // A SubD is converted to a Brep first, then meshed the same way.
                    var subdBrep = subd.Value.ToBrep(SubDToBrepOptions.Default);
                    if (subdBrep != null)
                    {
                        var subd_meshes = Mesh.CreateFromBrep(subdBrep, MeshingParameters.Default);
                        if (subd_meshes != null) mesh.Append(subd_meshes);
                    }
                }
                else if (gooGeometry is GH_Mesh meshGoo)
                {
                    mesh.Append(meshGoo.Value);
                }

                if (mesh.Vertices.Count > 0)
                {
                    // Vertices are stored as double-precision points, and faces are copied into a
                    // new list, separate from the source mesh.
                    caches[i] = new MeshCache
                    {
                        OriginalVertices = new List<Point3d>(mesh.Vertices.ToPoint3dArray()),
                        Faces = new List<MeshFace>(mesh.Faces)
                    };
                }
            }
            return caches;
        }
    }
}
