using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Embree;
using WizardEmbreeUtils;

namespace WizardComponent
{
    /// <summary>
    /// A simplified ray-tracing component for physically-based caustics.
    /// Uses Embree for rapid intersection testing.
    /// </summary>
    public class PhysicallyBasedCaustics : GH_Component
    {
        private Device _device;
        private Scene<DummyInstance> _glassScene;
        private Scene<DummyInstance> _obstacleScene;
        private List<Mesh> _lastGlassMeshes;
        private List<Mesh> _lastObstacleMeshes;
        private Random _rand = new Random();

        public PhysicallyBasedCaustics()
          : base("Photon Caustics", "PhotonCaustics", "Simulates physically-based light transport with refraction, reflection, dispersion, and absorption.", "Wizard", "G | Embree Analysis")
        { }

        public override Guid ComponentGuid => CompSettings.physicallybasedcaustics_guid;
        public override GH_Exposure Exposure => CompSettings.physicallybasedcaustics_exposure;
        protected override System.Drawing.Bitmap Icon => CompSettings.physicallybasedcaustics_icon;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddMeshParameter("Glass Meshes", "G", "Glass geometry that refracts light.", GH_ParamAccess.list);
            pManager.AddMeshParameter("Obstacle Meshes", "O", "Diffuse geometry that receives caustics.", GH_ParamAccess.list);
            pManager.AddPointParameter("Light Sources", "LS", "Light source points.", GH_ParamAccess.list);
            pManager.AddVectorParameter("Light Direction", "LD", "Initial direction vector for light rays.", GH_ParamAccess.item, new Vector3d(0, 0, -1));
            pManager.AddIntegerParameter("Rays Per Source", "RPS", "Number of photons to emit per light source.", GH_ParamAccess.item, 1000);
            pManager.AddNumberParameter("Refractive Index (n)", "n", "The base refractive index for green light (e.g., 1.52 for glass).", GH_ParamAccess.item, 1.52);
            pManager.AddIntegerParameter("Max Bounces", "MB", "Maximum number of times a ray can bounce.", GH_ParamAccess.item, 10);
            pManager.AddNumberParameter("Dispersion", "D", "Strength of the rainbow effect. (0=none, ~0.04=realistic)", GH_ParamAccess.item, 0.04);
            pManager.AddNumberParameter("Absorption", "A", "How much light is absorbed per unit distance inside the glass. (0=none)", GH_ParamAccess.item, 0.1);
            pManager.AddBooleanParameter("Show Paths", "SP", "If true, outputs the full light paths as polyline curves.", GH_ParamAccess.item, true);
        }


        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddGenericParameter("Caustic Hits", "CH", "PointCloud of photons hitting diffuse surfaces.", GH_ParamAccess.item);
            pManager.AddCurveParameter("Light Paths", "LP", "The paths of the light rays as curves (if enabled).", GH_ParamAccess.list);
            pManager.AddTextParameter("Info", "I", "Performance and debugging information.", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            var startTime = DateTime.Now;

            List<Mesh> glassMeshes = new List<Mesh>();
            DA.GetDataList(0, glassMeshes);

            List<Mesh> obstacleMeshes = new List<Mesh>();
            DA.GetDataList(1, obstacleMeshes);

            List<Point3d> lightSources = new List<Point3d>();
            if (!DA.GetDataList(2, lightSources)) return;

            Vector3d lightDirection = Vector3d.Unset;
            if (!DA.GetData(3, ref lightDirection)) return;
            lightDirection.Unitize();

            int raysPerSource = 1000;
            DA.GetData(4, ref raysPerSource);

            double baseIor = 1.52;
            DA.GetData(5, ref baseIor);

            int maxBounces = 10;
            DA.GetData(6, ref maxBounces);

            double dispersion = 0.04;
            DA.GetData(7, ref dispersion);

            double absorptionCoefficient = 0.1;
            DA.GetData(8, ref absorptionCoefficient);

            bool showPathsAsCurves = true;
            DA.GetData(9, ref showPathsAsCurves);

            try
            {
                if (_device == null) _device = new Device(false);
                // The scene is rebuilt when the mesh list changes by count, by any mesh's vertices
                // or faces, or by combined bounding box; only an unchanged list keeps the old
                // scene.
                if (_glassScene == null || !MeshesEqual(_lastGlassMeshes, glassMeshes))
                {
                    _glassScene?.Dispose();
                    _glassScene = glassMeshes.Count > 0 ? BuildSceneFromMeshes(glassMeshes) : null;
                    // Only the list is copied, not the meshes, so the next comparison reads the
                    // vertices, faces and bounding boxes of the same mesh objects the caller
                    // passed in.
                    _lastGlassMeshes = new List<Mesh>(glassMeshes);
                }

                if (_obstacleScene == null || !MeshesEqual(_lastObstacleMeshes, obstacleMeshes))
                {
                    _obstacleScene?.Dispose();
                    _obstacleScene = obstacleMeshes.Count > 0 ? BuildSceneFromMeshes(obstacleMeshes) : null;
                    _lastObstacleMeshes = new List<Mesh>(obstacleMeshes);
                }

                var causticHits = new PointCloud();
                var lightPaths = new List<Curve>();

                foreach (var source in lightSources)
                {
                    for (int i = 0; i < raysPerSource; i++)
                    {
                        // With dispersion each photon takes a random hue, its colour in the
                        // spectrum, which sets its index in the glass; without, it is white.
                        var color = dispersion != 0 ? new Rhino.Display.ColorHSL(_rand.NextDouble(), 1.0, 0.5).ToArgbColor() : System.Drawing.Color.White;
                        var photon = new LightRay { Origin = source, Direction = lightDirection, Intensity = 1.0, Color = color, Path = new List<Point3d> { source } };
                        TracePhoton(photon, causticHits, lightPaths, showPathsAsCurves, maxBounces, baseIor, dispersion, absorptionCoefficient);
                    }
                }

                DA.SetData(0, causticHits);
                DA.SetDataList(1, lightPaths);

                var elapsed = DateTime.Now - startTime;
                string info = $"Photon Sim: {lightSources.Count * raysPerSource} rays traced in {elapsed.TotalMilliseconds:F1}ms. {causticHits.Count} caustic hits.";
                DA.SetData(2, info);
            }
            catch (Exception ex)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Photon Sim error: " + ex.Message);
            }
        }

        private void TracePhoton(LightRay ray, PointCloud causticHits, List<Curve> lightPaths, bool showPathsAsCurves, int maxBounces, double baseN, double dispersion, double absorption)
        {
            var currentRay = ray;
            double currentIor = 1.0;

            for (int bounce = 0; bounce < maxBounces; bounce++)
            {
                // Dim photons are dropped early. The loop also ends after maxBounces steps, so a
                // maxBounces of 0 or less traces nothing.
                if (currentRay.Intensity < 0.01) break;

                var dummyRay = new DummyRay
                {
                    Origin = new DummyPoint { X = (float)currentRay.Origin.X, Y = (float)currentRay.Origin.Y, Z = (float)currentRay.Origin.Z },
                    Direction = new DummyVector { X = (float)currentRay.Direction.X, Y = (float)currentRay.Direction.Y, Z = (float)currentRay.Direction.Z }
                };

                // A missing scene is stood in for by a packet whose geomID is uint.MaxValue, which
                // the checks below read as "no hit", so an empty glass or obstacle list traces
                // like open air.
                var glassHit = _glassScene != null ? _glassScene.Intersects(dummyRay, 0.0f, float.PositiveInfinity, 0.0f) : new Embree.RTC.RayPacket1 { geomID = uint.MaxValue };
                var obstacleHit = _obstacleScene != null ? _obstacleScene.Intersects(dummyRay, 0.0f, float.PositiveInfinity, 0.0f) : new Embree.RTC.RayPacket1 { geomID = uint.MaxValue };

                bool glassHasHit = glassHit.geomID != uint.MaxValue;
                bool obstacleHasHit = obstacleHit.geomID != uint.MaxValue;

                if (!glassHasHit && !obstacleHasHit)
                {
                    break; // Ray escaped the scene
                }

                // If we hit an obstacle, and it's closer than any glass hit, this is a caustic hit.
                if (obstacleHasHit && (!glassHasHit || obstacleHit.tfar < glassHit.tfar))
                {
                    var hitPoint = currentRay.Origin + currentRay.Direction * obstacleHit.tfar;
                    currentRay.Path.Add(hitPoint);
                    // The color of the light at the hit point is the light's color scaled by its
                    // intensity, which absorption in the glass has lowered.
                    causticHits.Add(hitPoint, Color.FromArgb((int)(currentRay.Color.R * currentRay.Intensity), (int)(currentRay.Color.G * currentRay.Intensity), (int)(currentRay.Color.B * currentRay.Intensity)));
                    break; // End this path, it has found a caustic hit.
                }
                else if (glassHasHit)
                {
                    var hitPoint = currentRay.Origin + currentRay.Direction * glassHit.tfar;
                    currentRay.Path.Add(hitPoint);
                    var normal = new Vector3d(glassHit.NgX, glassHit.NgY, glassHit.NgZ);
                    normal.Unitize();

                    // 1. Apply absorption (Beer-Lambert Law) for the segment traveled inside the glass.
                    // currentIor > 1.0 indicates the ray is inside a medium (glass).
                    if (currentIor > 1.0)
                    {
                        // Beer-Lambert: with absorption 0.1 and 2 units of glass, intensity is
                        // multiplied by e^-0.2 ≈ 0.82. Tracing stops once it drops below 0.01.
                        currentRay.Intensity *= Math.Exp(-absorption * glassHit.tfar);
                    }

                    const double outsideIor = 1.0; // Assume ray travels in air
                    var incomingDir = currentRay.Direction;

                    // Determine if ray is entering or leaving the glass
                    bool isEntering = (incomingDir * normal) < 0;
                    double n1 = currentIor;

                    // 2. Calculate dispersed refractive index for this bounce
                    double baseIorForDispersion = isEntering ? baseN : outsideIor;
                    // Hues run from 0 to 1, so the base index holds at hue 0.5. With dispersion
                    // 0.04, red (hue 0) gives (0 - 0.5) * 0.04 = -0.02, and n2 = 1.52 - 0.02 = 1.50
                    // on entry, and hue 1 gives 1.54. Only the glass disperses: air stays 1.0.
                    double hue = currentRay.Color.GetHue() / 360.0;
                    if (isEntering) baseIorForDispersion += (hue - 0.5) * dispersion;

                    double n2 = baseIorForDispersion;

                    // 3. Calculate reflection/refraction
                    double reflectionProb = SchlickFresnel(incomingDir, normal, n1, n2);

                    // 4. Randomly choose reflection or refraction based on probability
                    if (_rand.NextDouble() < reflectionProb)
                    {
                        currentRay.Direction = incomingDir - 2 * (incomingDir * normal) * normal; // Reflection
                    }
                    else
                    {
                        var refractedDir = CalculateRefraction(incomingDir, normal, n1, n2);
                        // When refraction is impossible the path ends here instead of turning into
                        // a reflected ray.
                        if (refractedDir.IsZero) break; // Total internal reflection
                        currentRay.Direction = refractedDir;
                        // The medium changes only when the photon crosses the surface; a reflected
                        // photon stays where it was. The next hit counts as inside glass, and so
                        // applies absorption, only while this value is above 1.0.
                        currentIor = isEntering ? baseIorForDispersion : outsideIor;
                    }
                    // The origin is pushed 0.001 units along the new direction so the next query
                    // does not hit the same surface again at t = 0.
                    currentRay.Origin = hitPoint + currentRay.Direction * (1.0 / 1000.0);
                    // For simplicity, intensity doesn't attenuate on each bounce in this example, but could be added here.
                }
            }

            // A path is kept only if it has at least one hit point after the source.
            if (showPathsAsCurves && currentRay.Path.Count > 1)
            {
                lightPaths.Add(new PolylineCurve(currentRay.Path));
            }
        }

        private Vector3d CalculateRefraction(Vector3d incident, Vector3d normal, double n1, double n2)
        {
            incident.Unitize();
            // This dot product is positive when the ray and the normal point the same way.
            double cosI = incident * normal; // Positive if the normal faces away from the incident ray
            // The normal is flipped to face the incoming ray, so the formula below works both
            // entering and leaving.
            if (cosI > 0) normal.Reverse();
            cosI = incident * normal; // Negative now that the normal faces the ray

            double eta = n1 / n2;
            // When k is below zero, sin²θt is above 1, so no transmitted ray exists. For example,
            // going from 1.5 to 1.0 this happens past about 41.8°.
            double k = 1 - eta * eta * (1 - cosI * cosI);

            if (k < 0)
                return Vector3d.Zero; // Total internal reflection

            return eta * incident - (eta * cosI + Math.Sqrt(k)) * normal;
        }

        private double SchlickFresnel(Vector3d incident, Vector3d normal, double n1, double n2)
        {
            double r0 = (n1 - n2) / (n1 + n2);
            r0 = r0 * r0;
            // This assumes the normal faces against the incident ray. For a ray leaving the glass,
            // cosX comes out negative.
            double cosX = -Vector3d.Multiply(normal, incident); // cosine of the angle between normals

            // Factor in angle for tir
            if (n1 > n2)
            {
                double eta = n1 / n2;
                // When going into a lower index, the Schlick term uses the transmitted angle, and
                // past the critical angle it returns full reflection.
                double sinT2 = eta * eta * (1.0 - cosX * cosX);
                if (sinT2 > 1.0) // Check tirs
                    return 1.0; // Total internal reflection
                cosX = Math.Sqrt(1.0 - sinT2);
            }

            // Schlick approximation
            double x = 1.0 - cosX;
            // r0 for 1.0 and 1.5 is (0.5/2.5)² = 0.04, which is the reflectance at normal
            // incidence.
            return r0 + (1.0 - r0) * x * x * x * x * x;
        }

        private Scene<DummyInstance> BuildSceneFromMeshes(List<Mesh> meshes)
        {
            var combinedMesh = new Mesh();
            // All meshes are merged into one Embree mesh, so a hit's geomID does not say which
            // input mesh was struck.
            foreach (var m in meshes) combinedMesh.Append(m);

            var geometry = new Geometry(_device, SceneFlags.Static, TraversalFlags.Single);
            var vertices = combinedMesh.Vertices.Select(v => new DummyPoint { X = v.X, Y = v.Y, Z = v.Z }).ToList<global::Embree.IEmbreePoint>();
            var indices = new List<int>();
            foreach (var face in combinedMesh.Faces)
            {
                indices.Add(face.A); indices.Add(face.B); indices.Add(face.C);
                // Quads are split along the A–C diagonal into two triangles.
                if (face.IsQuad) { indices.Add(face.A); indices.Add(face.C); indices.Add(face.D); }
            }

            var embreeMesh = new TriangleMesh(_device, indices, vertices);
            geometry.Add(embreeMesh, MeshFlags.Static);

            var scene = new Scene<DummyInstance>(_device, SceneFlags.Static, TraversalFlags.Single);
            scene.Add(new DummyInstance { Geometry = geometry });
            scene.Commit();
            return scene;
        }

        private bool MeshesEqual(List<Mesh> listA, List<Mesh> listB)
        {
            if (listA == null || listB == null || listA.Count != listB.Count) return false;
            // Two empty lists are equal, which keeps a null scene from being rebuilt on every
            // solve.
            if (listA.Count == 0) return true;
            // Each mesh's vertices and faces are compared in order, then the union box of each
            // list, so reordering meshes, or moving one inside the overall extent, counts as a
            // change.
            for (int i = 0; i < listA.Count; i++)
                if (!listA[i].Vertices.SequenceEqual(listB[i].Vertices) || !listA[i].Faces.SequenceEqual(listB[i].Faces)) return false;
            var bboxA = BoundingBox.Empty; foreach (var m in listA) bboxA.Union(m.GetBoundingBox(false));
            var bboxB = BoundingBox.Empty; foreach (var m in listB) bboxB.Union(m.GetBoundingBox(false));
            return bboxA.Min == bboxB.Min && bboxA.Max == bboxB.Max;
        }

        public override void RemovedFromDocument(GH_Document document)
        {
            _glassScene?.Dispose(); _glassScene = null;
            // Both scenes are disposed before the device that created them, so no scene outlives
            // its device.
            _obstacleScene?.Dispose(); _obstacleScene = null;
            _device?.Dispose(); _device = null;
            base.RemovedFromDocument(document);
        }

        #region Dummy Embree Classes
        private class DummyRay : Embree.IEmbreeRay
        {
            public Embree.IEmbreePoint Origin { get; set; }
            public Embree.IEmbreeVector Direction { get; set; }
        }
        private class DummyPoint : Embree.IEmbreePoint { public float X { get; set; } public float Y { get; set; } public float Z { get; set; } }
        private class DummyInstance : Embree.IInstance { public Geometry Geometry { get; set; } public bool Enabled => true; public IEmbreeMatrix Transform { get; set; } = new DummyMatrix(); }
        private class DummyMatrix : Embree.IEmbreeMatrix { public Embree.IEmbreeVector U => new DummyVector { X = 1 }; public Embree.IEmbreeVector V => new DummyVector { Y = 1 }; public Embree.IEmbreeVector W => new DummyVector { Z = 1 }; public Embree.IEmbreeVector T => new DummyVector(); }
        private class DummyVector : Embree.IEmbreeVector { public float X { get; set; } public float Y { get; set; } public float Z { get; set; } }
        #endregion

        #region Helper Structs
        public struct LightRay
        {
            public Point3d Origin;
            public Vector3d Direction;
            public double Intensity;
            public System.Drawing.Color Color;
            public List<Point3d> Path;
        }
        #endregion
    }
}
