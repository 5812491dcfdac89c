/*
 * Builds a hemisphere mesh around one viewpoint and colours each face by whether a ray from the
 * viewpoint toward that face's centre is blocked by the obstacle meshes. SolveInstance reads the
 * inputs and builds or reuses an Embree scene of the combined obstacles. It then asks
 * CreateDomeMesh for the dome, tests one ray per face, and splits the faces into a full coloured
 * dome plus separate visible and blocked meshes. The device and scene stay in fields across
 * solves: the scene is rebuilt only when MeshesEqual reports a different obstacle list, and both
 * are disposed, scene before device, when the component leaves the document.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;

namespace WizardComponent
{
    public class Component_SkyDomeVisualizer : GH_Component
    {
        /// <summary>
        /// Created on the first solve and reused for every later scene build; disposed only in
        /// RemovedFromDocument.
        /// </summary>
        private Embree.Device _device;
        /// <summary>
        /// All obstacles as one triangle mesh, kept between solves so unchanged obstacles are not
        /// rebuilt.
        /// </summary>
        private Embree.Scene<DummyInstance> _scene;
        /// <summary>
        /// Shallow copy of the obstacle list used for the last scene build; MeshesEqual compares
        /// against it by reference.
        /// </summary>
        private List<Mesh> _lastObstacleMeshes;

        public Component_SkyDomeVisualizer()
            : base("Sky Dome Visualizer", "SkyDomeViz",
                  "Creates a colored hemisphere mesh representing the visible and blocked sky from a single viewpoint.",
                  "Wizard", "G | Embree Analysis")
        {
        }

        public override Guid ComponentGuid => WizardEmbreeUtils.CompSettings.skydomevisualiser_guid;
        public override GH_Exposure Exposure => WizardEmbreeUtils.CompSettings.skydomevisualiser_exposure;
        protected override Bitmap Icon => WizardEmbreeUtils.CompSettings.skydomevisualiser_icon;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddPointParameter("Analysis Point", "P", "The single viewpoint to analyze from.", GH_ParamAccess.item);
            pManager.AddMeshParameter("Obstacle Meshes", "O", "The surrounding context that blocks the view.", GH_ParamAccess.list);
            pManager.AddNumberParameter("Dome Radius", "R", "The visual size of the sky dome.", GH_ParamAccess.item, 10.0);
            pManager.AddIntegerParameter("Resolution", "Res", "The resolution of the dome mesh. Higher is more detailed.", GH_ParamAccess.item, 128);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddMeshParameter("Sky Dome Mesh", "M", "The complete sky dome mesh with colored faces.", GH_ParamAccess.item);
            pManager.AddMeshParameter("Visible Sky", "V", "A mesh of only the visible sky patches.", GH_ParamAccess.item);
            pManager.AddMeshParameter("Blocked Sky", "B", "A mesh of only the blocked sky patches.", GH_ParamAccess.item);
            // Indices 1 and 2 are the visible and blocked meshes; their preview is off by default
            // so only the full coloured dome draws.
            pManager.HideParameter(1);
            pManager.HideParameter(2);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            Point3d analysisPoint = Point3d.Unset;
            if (!DA.GetData(0, ref analysisPoint)) return;

            var obstacleMeshes = new List<Mesh>();
            DA.GetDataList(1, obstacleMeshes);

            double domeRadius = 10.0;
            DA.GetData(2, ref domeRadius);

            int resolution = 128;
            DA.GetData(3, ref resolution);
            // With resolution 3 or less, altSegments is 1, no ring is built and the cap faces
            // would point at vertices that do not exist; at 4 there is one ring of 4 vertices and
            // 4 cap triangles.
            if (resolution < 4) resolution = 4;

            if (_device == null) _device = new Embree.Device();

            // A null stored list makes MeshesEqual return false, so the first solve always builds.
            // After that the scene is rebuilt only when the list holds different mesh objects or a
            // different count, so the same objects edited in place count as unchanged.
            if (_scene == null || !MeshesEqual(_lastObstacleMeshes, obstacleMeshes))
            {
                _scene?.Dispose();

                var combinedMesh = new Mesh();
                // All obstacles go into one mesh so the scene holds a single geometry.
                foreach (var m in obstacleMeshes) combinedMesh.Append(m);

                var geometry = new Embree.Geometry(_device, Embree.SceneFlags.Static, Embree.TraversalFlags.Single);
                List<Embree.IEmbreePoint> points = combinedMesh.Vertices.Select<Point3f, Embree.IEmbreePoint>(v => new DummyPoint { X = v.X, Y = v.Y, Z = v.Z }).ToList();
                List<int> indices = new List<int>();
                foreach (var face in combinedMesh.Faces)
                {
                    // The Embree mesh takes triangles, so a quad A,B,C,D is split along its A–C
                    // diagonal into A,B,C and A,C,D.
                    indices.AddRange(new[] { face.A, face.B, face.C });
                    if (face.IsQuad) indices.AddRange(new[] { face.A, face.C, face.D });
                }
                Embree.TriangleMesh embreeMesh = new Embree.TriangleMesh(_device, indices, points);
                combinedMesh.Dispose();
                geometry.Add(embreeMesh);

                _scene = new Embree.Scene<DummyInstance>(_device, Embree.SceneFlags.Static, Embree.TraversalFlags.Single);
                _scene.Add(new DummyInstance { Geometry = geometry });
                // Commit must follow adding the instance and come before any Occludes call.
                _scene.Commit();
                _lastObstacleMeshes = new List<Mesh>(obstacleMeshes);
            }

            var domeMesh = CreateDomeMesh(analysisPoint, domeRadius, resolution);
            // Every vertex starts white; the colouring loop below overwrites each vertex that
            // belongs to a face.
            domeMesh.VertexColors.CreateMonotoneMesh(Color.White);

            // One origin object serves every ray since only the direction changes per face.
            var origin = new DummyPoint { X = (float)analysisPoint.X, Y = (float)analysisPoint.Y, Z = (float)analysisPoint.Z };
            // An entry is true when the ray reaches the sky unobstructed.
            var faceVisible = new bool[domeMesh.Faces.Count];

            for (int i = 0; i < domeMesh.Faces.Count; i++)
            {
                Point3d faceCenter = domeMesh.Faces.GetFaceCenter(i);
                // Only the face centre is sampled, so a face counts as visible or blocked as a
                // whole even when an obstacle edge crosses it.
                Vector3d direction = faceCenter - analysisPoint;
                direction.Unitize();

                var ray = new DummyRay { Origin = origin, Direction = new DummyVector { X = (float)direction.X, Y = (float)direction.Y, Z = (float)direction.Z } };
                // The ray has no upper distance limit, so an obstacle beyond the dome radius still
                // blocks the face.
                bool occluded = _scene.Occludes(ray, 0f, float.PositiveInfinity, 0f);

                if (!occluded)
                {
                    faceVisible[i] = true;
                }
            }

            // The copies keep all dome vertices so face indices taken from domeMesh stay valid;
            // vertices no face uses are culled afterwards.
            var visibleMesh = domeMesh.DuplicateMesh();
            visibleMesh.Faces.Clear();
            var blockedMesh = domeMesh.DuplicateMesh();
            blockedMesh.Faces.Clear();
            var visibleColor = Color.FromArgb(135, 206, 250);

            for (int i = 0; i < domeMesh.Faces.Count; i++)
            {
                MeshFace face = domeMesh.Faces[i];
                if (faceVisible[i])
                {
                    // Adjacent faces share vertices, so a vertex on the border between visible and
                    // blocked faces ends with the colour of whichever face comes later in this
                    // loop.
                    domeMesh.VertexColors.SetColor(face, visibleColor);

                    visibleMesh.Faces.AddFace(face);
                    visibleMesh.VertexColors.SetColor(face, visibleColor);
                }
                else
                {
                    domeMesh.VertexColors.SetColor(face, Color.Gray);

                    blockedMesh.Faces.AddFace(face);
                    blockedMesh.VertexColors.SetColor(face, Color.Gray);
                }
            }

            // CullUnused reindexes the remaining faces, so it must run after all faces are added.
            visibleMesh.Vertices.CullUnused();
            blockedMesh.Vertices.CullUnused();

            DA.SetData(0, domeMesh);
            DA.SetData(1, visibleMesh);
            DA.SetData(2, blockedMesh);
        }

        /// <summary>
        /// This builds a hemisphere of radius `radius` above `center`. Vertex 0 is the zenith, then
        /// come altSegments−1 rings of azSegments vertices each, from near the top down to near the
        /// horizon. For resolution 128 that gives 64 bands, 63 rings of 128 vertices, 128 cap
        /// triangles and 62×128 quads.
        /// </summary>
        private Mesh CreateDomeMesh(Point3d center, double radius, int resolution)
        {
            var mesh = new Mesh();
            // Half as many altitude bands as azimuth steps; integer division drops a band for odd
            // input, so 129 also gives 64.
            int altSegments = resolution / 2;
            int azSegments = resolution;

            mesh.Vertices.Add(center + new Vector3d(0, 0, radius));

            for (int j = 1; j < altSegments; j++)
            {
                // phi is the elevation angle, running from one band below the zenith at j = 1 to
                // one band above the horizon at j = altSegments − 1; for altSegments 64 that is
                // 88.59° down to 1.41°.
                double phi = (Math.PI / 2) * (1.0 - (double)j / altSegments);
                double cosPhi = Math.Cos(phi);
                double sinPhi = Math.Sin(phi);
                double z = sinPhi * radius;
                double R = cosPhi * radius;

                for (int i = 0; i < azSegments; i++)
                {
                    double theta = 2 * Math.PI * i / azSegments;
                    double x = Math.Cos(theta) * R;
                    double y = Math.Sin(theta) * R;
                    mesh.Vertices.Add(center + new Vector3d(x, y, z));
                }
            }
            mesh.Vertices.Add(center);

            for (int i = 0; i < azSegments; i++)
            {
                // The modulo closes the fan: for azSegments 128, i = 127 gives triangle 0, 128, 1.
                mesh.Faces.AddFace(0, i + 1, ((i + 1) % azSegments) + 1);
            }

            // altSegments − 1 rings have altSegments − 2 bands of quads between them.
            for (int j = 0; j < altSegments - 2; j++)
            {
                for (int i = 0; i < azSegments; i++)
                {
                    int i_next = (i + 1) % azSegments;
                    // Ring j (0-based) starts at index 1 + j×azSegments because vertex 0 is the
                    // zenith.
                    int p1 = 1 + (j * azSegments) + i;
                    int p2 = 1 + (j * azSegments) + i_next;
                    // Example for azSegments 128, j 0, i 127: p1 is 128, p2 is 1, p3 is 129, p4 is
                    // 256, so the last quad wraps back to the ring start.
                    int p3 = 1 + ((j + 1) * azSegments) + i_next;
                    int p4 = 1 + ((j + 1) * azSegments) + i;
                    mesh.Faces.AddFace(p1, p2, p3, p4);
                }
            }
            mesh.Normals.ComputeNormals();
            return mesh;
        }

        private bool MeshesEqual(List<Mesh> listA, List<Mesh> listB)
        {
            if (listA == null || listB == null) return false;
            if (listA.Count != listB.Count) return false;
            // Compares by reference at each index, not by geometry; true only when every position
            // holds the same mesh object.
            return !listA.Where((t, i) => t != listB[i]).Any();
        }

        public override void RemovedFromDocument(GH_Document document)
        {
            // The scene is disposed before the device it was built on; nulling both lets a later
            // solve recreate them if the component returns to a document.
            _scene?.Dispose(); _scene = null;
            _device?.Dispose(); _device = null;
            base.RemovedFromDocument(document);
        }

        private class DummyRay : Embree.IEmbreeRay { public Embree.IEmbreePoint Origin { get; set; } public Embree.IEmbreeVector Direction { get; set; } }
        private class DummyPoint : Embree.IEmbreePoint { public float X { get; set; } public float Y { get; set; } public float Z { get; set; } }
        /// <summary>
        /// Always enabled and carrying an identity transform.
        /// </summary>
        private class DummyInstance : Embree.IInstance { public Embree.Geometry Geometry { get; set; } public bool Enabled => true; public Embree.IEmbreeMatrix Transform { get; set; } = new DummyMatrix(); }
        /// <summary>
        /// Unit axes with a zero translation form the identity, so obstacles stay in world
        /// coordinates.
        /// </summary>
        private class DummyMatrix : Embree.IEmbreeMatrix { public Embree.IEmbreeVector U => new DummyVector { X = 1 }; public Embree.IEmbreeVector V => new DummyVector { Y = 1 }; public Embree.IEmbreeVector W => new DummyVector { Z = 1 }; public Embree.IEmbreeVector T => new DummyVector(); }
        private class DummyVector : Embree.IEmbreeVector { public float X { get; set; } public float Y { get; set; } public float Z { get; set; } }
    }
}
