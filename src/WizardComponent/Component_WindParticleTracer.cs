/*
 * Shoots straight-line particle paths from emitter points along a fixed wind direction and ends
 * each path where it first meets obstacle geometry. SolveInstance reads the inputs, builds or
 * reuses an Embree scene from the obstacle meshes, then advances every live particle one step at a
 * time, casting a one-step ray before each move. The device, the scene and copies of the last
 * meshes persist between solves, and MeshesHaveChanged decides whether the scene must be rebuilt.
 * The nested classes supply the minimal point, vector, ray, matrix and instance types the Embree
 * wrapper takes.
 */
using Embree;
using Grasshopper.Kernel;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using WizardEmbreeUtils;

namespace WizardComponent
{
    public class Component_WindParticleTracer : GH_Component
    {
        /// <summary>
        /// Created on the first solve and reused by every later solve until the component is
        /// removed from the document.
        /// </summary>
        private Device _device;
        /// <summary>
        /// Holds one instance of the combined obstacle geometry and is replaced only when the
        /// meshes change.
        /// </summary>
        private Scene<DummyInstance> _scene;
        /// <summary>
        /// Duplicates of the meshes the current scene was built from, compared against each new
        /// input to decide on a rebuild.
        /// </summary>
        private List<Mesh> _lastObstacleMeshes;

        public Component_WindParticleTracer()
          : base("Wind Particle Tracer", "WindParticles",
              "Traces the path of particles through a scene, creating streamlines.",
              "Wizard", "G | Embree Analysis")
        { }

        public override Guid ComponentGuid => CompSettings.windparticletracer_guid;
        public override GH_Exposure Exposure => CompSettings.windparticletracer_exposure;
        protected override Bitmap Icon => CompSettings.windparticletracer_icon;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddMeshParameter("Obstacle Meshes", "M", "The geometry that particles will collide with.", GH_ParamAccess.list);
            pManager.AddPointParameter("Emitter Points", "P", "The starting points for the particles.", GH_ParamAccess.list);
            pManager.AddColourParameter("Emitter Colors", "C", "A list of colors to assign to the particles and their paths.", GH_ParamAccess.list);
            pManager.AddVectorParameter("Wind Vector", "V", "The direction and velocity of the wind.", GH_ParamAccess.item, new Vector3d(1, 0, 0));
            pManager.AddIntegerParameter("Steps", "S", "The number of simulation time steps.", GH_ParamAccess.item, 100);
            pManager.AddNumberParameter("Step Size", "SS", "The distance each particle travels per step (in meters).", GH_ParamAccess.item, 1.0);

            // Only the colours are optional; a missing mesh list, emitter list or wind vector ends
            // the solve with no output.
            pManager[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddCurveParameter("Streamlines", "SL", "The polyline paths of the particles.", GH_ParamAccess.list);
            pManager.AddGenericParameter("Collision Points", "C", "The points where particles collided with obstacles, colored by their source.", GH_ParamAccess.item);
            pManager.AddTextParameter("Info", "I", "Performance and debugging information.", GH_ParamAccess.item);
            pManager.HideParameter(0);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var startTime = DateTime.Now;

            // --- 1. Get Inputs ---
            var obstacleMeshes = new List<Mesh>();
            var emitterPoints = new List<Point3d>();
            var emitterColors = new List<Color>();
            var windVector = Vector3d.Unset;
            int steps = 100;
            double stepSize = 1.0;

            // An empty mesh or emitter list also ends the solve before any scene work is done.
            if (!DA.GetDataList(0, obstacleMeshes) || obstacleMeshes.Count == 0) { return; }
            if (!DA.GetDataList(1, emitterPoints) || emitterPoints.Count == 0) { return; }
            DA.GetDataList(2, emitterColors); // Optional
            if (!DA.GetData(3, ref windVector)) { return; }
            DA.GetData(4, ref steps);
            DA.GetData(5, ref stepSize);

            // --- 2. Embree Scene Setup (with caching) ---
            if (_device == null)
                _device = new Device(false);

            // The scene is rebuilt only when the inputs differ from the cached copies.
            // MeshesHaveChanged compares bounding boxes, vertex positions and faces, so an edit
            // that keeps each box the same still rebuilds the scene.
            if (_scene == null || MeshesHaveChanged(_lastObstacleMeshes, obstacleMeshes))
            {
                // The old scene is released before its replacement is built, while the device is
                // kept.
                _scene?.Dispose();

                // Rhino's Append offsets each added mesh's face indices, so every face indexes
                // into this one combined vertex list.
                var allObstacles = new Mesh();
                foreach (var mesh in obstacleMeshes)
                    allObstacles.Append(mesh);

                var embreeGeo = new Geometry(_device, SceneFlags.None, TraversalFlags.Intersect1);
                // Vertices are converted in their original order so the face indices below still
                // point at the right points.
                var vertices = allObstacles.Vertices.Select(v => (IEmbreePoint)new DummyPoint { X = v.X, Y = v.Y, Z = v.Z }).ToList();
                var indices = new List<int>();
                foreach (var face in allObstacles.Faces)
                {
                    // Quads are split along their A–C diagonal into triangles ABC and ACD, while a
                    // triangle face adds only its first three indices.
                    indices.AddRange(new[] { face.A, face.B, face.C });
                    if (face.IsQuad)
                        indices.AddRange(new[] { face.A, face.C, face.D });
                }
                var triangleMesh = new TriangleMesh(_device, indices, vertices);
                embreeGeo.Add(triangleMesh, MeshFlags.None);

                // The geometry is wrapped in an instance whose transform is the identity, so hits
                // are reported in the meshes' own coordinates.
                _scene = new Scene<DummyInstance>(_device, SceneFlags.None, TraversalFlags.Intersect1);
                _scene.Add(new DummyInstance { Geometry = embreeGeo });
                _scene.Commit();

                // Earlier copies are disposed before new duplicates are stored; because these are
                // copies, later edits to the input meshes cannot alter the cached state.
                _lastObstacleMeshes?.ForEach(m => m?.Dispose());
                _lastObstacleMeshes = obstacleMeshes.Select(m => m.DuplicateMesh()).ToList();
            }

            // --- 3. Simulation Loop (with internal tracking) ---
            var outputCurves = new List<Curve>();
            var collisionPointsOutput = new PointCloud();
            var streamlines = new List<List<Point3d>>();

            // Every path starts at its emitter point, so a particle that moves or collides at
            // least once yields a path of two or more points.
            foreach (var p in emitterPoints)
                streamlines.Add(new List<Point3d> { p });

            var currentPositions = new List<Point3d>(emitterPoints);
            // A particle stays alive until its first hit and is skipped in all later steps.
            var isAlive = Enumerable.Repeat(true, emitterPoints.Count).ToList();

            // Only the wind direction is used: Unitize discards its length and stepSize replaces
            // it. Example: wind (3,4,0) with stepSize 2 gives a step of (1.2,1.6,0).
            var stepVector = windVector;
            stepVector.Unitize();
            stepVector *= stepSize;

            // Each outer pass is one time step in which every live particle either moves one step
            // or collides.
            for (int s = 0; s < steps; s++)
            {
                for (int i = 0; i < currentPositions.Count; i++)
                {
                    if (!isAlive[i]) continue;

                    var p = currentPositions[i];
                    var ray = new DummyRay
                    {
                        Origin = new DummyPoint { X = (float)p.X, Y = (float)p.Y, Z = (float)p.Z },
                        Direction = new DummyVector { X = (float)stepVector.X, Y = (float)stepVector.Y, Z = (float)stepVector.Z }
                    };

                    // The near limit of 0.001 keeps a particle from re-hitting the surface it
                    // starts on. Only hits within one step's reach count, so a hit moves the
                    // particle no further than one step would. tfar counts in lengths of the ray
                    // direction, which is one step long, so one step's reach is a far limit of 1.
                    var rayhit = _scene.Intersects(ray, 0.001f, 1.0f, 0.0f);

                    // A geometry ID of uint.MaxValue is Embree's invalid ID and marks a miss.
                    if (rayhit.geomID != uint.MaxValue)
                    {
                        // tfar is measured along stepVector, which has length stepSize, so the
                        // hit point is p + stepVector * tfar. Example: stepSize 2 and a wall 1
                        // unit ahead give tfar 0.5, so this point lands on the wall.
                        Point3d collisionPoint = p + stepVector * rayhit.tfar;
                        streamlines[i].Add(collisionPoint);

                        // Colours repeat by index when there are fewer colours than emitters.
                        // Example: three colours and five emitters give particles 3 and 4 colours
                        // 0 and 1.
                        Color particleColor = emitterColors.Count > 0 ? emitterColors[i % emitterColors.Count] : Color.White;
                        collisionPointsOutput.Add(collisionPoint, particleColor);

                        // The collision point ends the path, and the stored position is not
                        // advanced.
                        isAlive[i] = false;
                    }
                    else
                    {
                        // Without a hit the particle moves the full step, which the ray has shown
                        // is free of obstacles.
                        Point3d nextPos = p + stepVector;
                        streamlines[i].Add(nextPos);
                        currentPositions[i] = nextPos;
                    }
                }

                // Stops early once every particle has hit something, so the remaining steps are
                // not run.
                if (isAlive.All(a => !a)) break;
            }

            for (int i = 0; i < streamlines.Count; i++)
            {
                var path = streamlines[i];
                // A single-point path occurs only when steps is zero or less. Example: steps 3
                // with a hit during the second step gives three points: emitter, first step and
                // collision point.
                if (path.Count > 1)
                {
                    outputCurves.Add(new PolylineCurve(path));
                }
            }

            DA.SetDataList(0, outputCurves);
            DA.SetData(1, collisionPointsOutput);

            var elapsed = DateTime.Now - startTime;
            // The elapsed time covers reading inputs, any scene rebuild and the tracing.
            string debugString = $"Acoustic Sim: {emitterPoints.Count} particles traced in {elapsed.TotalMilliseconds:F1}ms.";
            DA.SetData(2, debugString);
        }

        /// <summary>
        /// Returns true when the scene must be rebuilt: either list is null, the counts differ, or
        /// any pair at the same index differs. Meshes are paired by position, so reordering counts
        /// as a change, and two nulls at the same index count as equal.
        /// </summary>
        private bool MeshesHaveChanged(List<Mesh> listA, List<Mesh> listB)
        {
            if (listA == null || listB == null) return true;
            if (listA.Count != listB.Count) return true;
            if (listA.Count == 0 && listB.Count == 0) return false;
            for (int i = 0; i < listA.Count; i++)
            {
                var meshA = listA[i];
                var meshB = listB[i];
                if (meshA == null && meshB == null) continue;
                if (meshA == null || meshB == null) return true;
                var bboxA = meshA.GetBoundingBox(false);
                var bboxB = meshB.GetBoundingBox(false);
                // The bounding box test is a quick early exit before the full vertex and face
                // comparison.
                if (bboxA.Min != bboxB.Min || bboxA.Max != bboxB.Max) return true;
                if (!meshA.Vertices.SequenceEqual(meshB.Vertices) || !meshA.Faces.SequenceEqual(meshB.Faces)) return true;
            }
            return false;
        }

        public override void RemovedFromDocument(GH_Document document)
        {
            // The scene is disposed before the device that created it; both are cleared, so a
            // later solve builds new ones.
            _scene?.Dispose(); _scene = null;
            _device?.Dispose(); _device = null;
            base.RemovedFromDocument(document);
        }

        // --- Dummy Embree Implementation Classes ---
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
        /// Wraps the single obstacle geometry and is always enabled.
        /// </summary>
        private class DummyInstance : IInstance
        {
            public Geometry Geometry { get; set; }
            public bool Enabled => true;
            public IEmbreeMatrix Transform { get; set; } = new DummyMatrix();
        }
        /// <summary>
        /// Basis vectors along X, Y and Z with a zero translation, which is the identity transform.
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
        // --- End Dummy Classes ---
    }
}
