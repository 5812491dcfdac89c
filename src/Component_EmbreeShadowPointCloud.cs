/*
 * Finds which points on a receiving mesh lie in shadow and outputs them as a coloured point cloud.
 * The casting meshes are merged into one Embree triangle scene, which is cached with its device
 * and rebuilt only when the casting input changes. A grid laid over the receiving mesh's bounding
 * box is projected straight down onto that mesh. From each projected point a ray is cast toward
 * the light, in batches of four for a directional light or one at a time for a point light. Hit
 * points become the cloud, shaded by distance for a point light, and the run's timing goes to the
 * Info output.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using System.Collections.Concurrent;
using Embree;
using WizardEmbreeUtils;

public class Component_EmbreeShadowPointCloud : GH_Component
{
    /// <summary>
    /// Created on the first solve and kept for the component's lifetime; the cached scene is built
    /// on it.
    /// </summary>
    private Device _device;
    /// <summary>
    /// Cached scene of the merged casting meshes, reused while the casting input stays equal under
    /// MeshesEqual.
    /// </summary>
    private Scene<DummyInstance> _scene;
    /// <summary>
    /// Casting list the current scene was built from, compared against each new input to decide
    /// whether to rebuild.
    /// </summary>
    private List<Mesh> _lastCastingMeshes;

    public Component_EmbreeShadowPointCloud()
        : base("Shadow PointCloud", "ShadowPointCloud",
               "Generates a PointCloud of shadows cast on a mesh, with distance-based color fading.", "Wizard", "G | Embree Analysis")
    { }

    public override Guid ComponentGuid => CompSettings.embreeshadowpointcloud_guid;
    public override GH_Exposure Exposure => CompSettings.embreeshadowpointcloud_exposure;
    protected override Bitmap Icon => CompSettings.embreeshadowpointcloud_icon;

    protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
    {
        pManager.AddMeshParameter("Casting Meshes", "M", "The geometry that casts shadows.", GH_ParamAccess.list);
        pManager.AddMeshParameter("Receiving Mesh", "RM", "The single mesh onto which shadows are cast.", GH_ParamAccess.item);
        pManager.AddGenericParameter("Light Source", "L", "Light source. Can be a Point or a Vector.", GH_ParamAccess.item);
        pManager.AddIntegerParameter("Density", "D", "The number of points to test in each direction of the grid.", GH_ParamAccess.item, 100);
    }

    protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
    {
        pManager.AddGenericParameter("Shadow PointCloud", "PC", "A PointCloud of points that are in shadow, colored by distance.", GH_ParamAccess.item);
        pManager.AddTextParameter("Info", "I", "Performance and debugging information.", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        DateTime startTime = DateTime.Now;

        var castingGeometry = new List<Mesh>();
        // An empty casting list ends the solve without setting any output or message.
        if (!DA.GetDataList(0, castingGeometry) || castingGeometry.Count == 0) return;

        Mesh receivingMesh = null;
        if (!DA.GetData(1, ref receivingMesh) || receivingMesh == null || !receivingMesh.IsValid)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Input a valid Receiving Mesh.");
            return;
        }

        IGH_Goo lightSourceGoo = null;
        if (!DA.GetData(2, ref lightSourceGoo)) return;
        Point3d lightPoint = Point3d.Unset;
        Vector3d lightDirection = Vector3d.Unset;
        bool isDirectional = false;
        // Point conversion is tried first, so any input that casts to a point becomes a point
        // light.
        if (lightSourceGoo.CastTo(out lightPoint)) { isDirectional = false; }
        else if (lightSourceGoo.CastTo(out lightDirection)) { isDirectional = true; lightDirection.Unitize(); }
        else { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Light Source must be a valid Point or Vector."); return; }

        int density = 100;
        DA.GetData(3, ref density);
        // Rejecting values below 1 keeps the grid step i / density from dividing by zero.
        if (density < 1) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Density must be at least 1."); return; }

        try
        {
            if (_device == null) _device = new Device(false);
            // The scene is rebuilt only when the casting list differs from the cached one by count,
            // combined bounding box, vertex positions or faces.
            if (_scene == null || !MeshesEqual(_lastCastingMeshes, castingGeometry))
            {
                _scene?.Dispose();
                var combined = new Mesh();
                // Meshes are merged so the scene holds a single triangle mesh in one instance.
                foreach (var m in castingGeometry) combined.Append(m);
                var geometry = new Geometry(_device, SceneFlags.Static, TraversalFlags.Single | TraversalFlags.Packet4);
                var vertices = combined.Vertices.Select<Point3f, IEmbreePoint>(v => new DummyPoint { X = v.X, Y = v.Y, Z = v.Z }).ToList();
                var indices = new List<int>();
                // Each quad is split into two triangles, A-B-C and A-C-D, because the Embree
                // triangle mesh takes only triangles.
                foreach (var face in combined.Faces) { indices.Add(face.A); indices.Add(face.B); indices.Add(face.C); if (face.IsQuad) { indices.Add(face.A); indices.Add(face.C); indices.Add(face.D); } }
                var triangleMesh = new TriangleMesh(_device, indices, vertices);
                geometry.Add(triangleMesh, MeshFlags.Static);
                _scene = new Scene<DummyInstance>(_device, SceneFlags.Static, TraversalFlags.Single | TraversalFlags.Packet4);
                _scene.Add(new DummyInstance { Geometry = geometry });
                // The scene must be committed after its instance is added and before any occlusion
                // query runs.
                _scene.Commit();
                _lastCastingMeshes = castingGeometry;
            }

            var gridBounds = receivingMesh.GetBoundingBox(false);
            if (!gridBounds.IsValid) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Receiving Mesh is invalid."); return; }
            var gridPoints = new List<Point3d>();
            // Puts the grid one unit above the top of the receiving mesh, so projecting straight
            // down along -Z starts above every face.
            var gridPlane = new Plane(new Point3d(gridBounds.Min.X, gridBounds.Min.Y, gridBounds.Max.Z + 1), Vector3d.ZAxis);
            double width = gridBounds.Max.X - gridBounds.Min.X;
            double height = gridBounds.Max.Y - gridBounds.Min.Y;
            // Spans both bounding box edges inclusively: density 100 gives 101 × 101 = 10,201 grid
            // points.
            for (int i = 0; i <= density; i++) { for (int j = 0; j <= density; j++) { gridPoints.Add(gridPlane.PointAt(i / (double)density * width, j / (double)density * height)); } }

            // Uses the active Rhino document's absolute tolerance for the projection.
            var projectedPoints = Intersection.ProjectPointsToMeshes(new List<Mesh> { receivingMesh }, gridPoints, new Vector3d(0, 0, -1), Rhino.RhinoDoc.ActiveDoc.ModelAbsoluteTolerance);
            if (projectedPoints == null || projectedPoints.Length == 0) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Analysis grid did not hit the receiving mesh."); return; }

            var occludedPoints = new List<Point3d>();

            if (isDirectional)
            {
                // SIMD Directional Solver
                var simdRays = new DummyRay[4];
                // The light vector gives the direction light travels, so rays run the opposite
                // way, toward the light.
                var simdDirVec = -lightDirection;
                var simdDir = new DummyVector { X = (float)simdDirVec.X, Y = (float)simdDirVec.Y, Z = (float)simdDirVec.Z };
                for (int i = 0; i < projectedPoints.Length; i += 4)
                {
                    // The final batch may be partial: 10,201 points yield 2,550 full batches and
                    // one batch of size 1.
                    int batchSize = Math.Min(4, projectedPoints.Length - i);
                    for (int j = 0; j < batchSize; j++)
                    {
                        // Moves the origin 0.001 toward the light so the ray starts off the
                        // surface rather than on it.
                        var pt = projectedPoints[i + j] + simdDirVec * 0.001;
                        simdRays[j] = new DummyRay { Origin = new DummyPoint { X = (float)pt.X, Y = (float)pt.Y, Z = (float)pt.Z }, Direction = simdDir };
                    }
                    // Unused slots of a partial batch are nulled so rays from the previous batch
                    // are not cast again; their results are never read.
                    if (batchSize < 4) { for (int k = batchSize; k < 4; k++) simdRays[k] = null; }
                    // The ray range runs from 0 to infinity, so any casting geometry toward the
                    // light counts as a blocker.
                    var occludedBatch = _scene.Occludes4<DummyRay>(simdRays, 0f, float.PositiveInfinity, 0f);
                    for (int j = 0; j < batchSize; j++)
                    {
                        if (occludedBatch[j]) { occludedPoints.Add(projectedPoints[i + j]); }
                    }
                }
            }
            else
            {
                // Point Light Solver
                foreach (var pt in projectedPoints)
                {
                    var dirToLight = lightPoint - pt;
                    float dist = (float)dirToLight.Length;
                    // A point that coincides with the light cannot give a direction and is skipped
                    // as lit.
                    if (dist < 0.001f) continue;
                    dirToLight.Unitize();
                    var orig = pt + dirToLight * 0.001;
                    var ray = new DummyRay { Origin = new DummyPoint { X = (float)orig.X, Y = (float)orig.Y, Z = (float)orig.Z }, Direction = new DummyVector { X = (float)dirToLight.X, Y = (float)dirToLight.Y, Z = (float)dirToLight.Z } };
                    // The far limit is the distance to the light, so geometry beyond the light
                    // does not shade the point.
                    if (_scene.Occludes(ray, 0f, dist, 0f)) { occludedPoints.Add(pt); }
                }
            }

            var shadowCloud = new PointCloud();
            if (occludedPoints.Count > 0)
            {
                // Conditional coloring logic based on light type
                if (isDirectional)
                {
                    // Directional shadows use a single fixed alpha of 150.
                    Color shadowColor = Color.FromArgb(150, 0, 0, 0);
                    foreach (var pt in occludedPoints)
                    {
                        shadowCloud.Add(pt, shadowColor);
                    }
                }
                else // Point Light
                {
                    var distances = occludedPoints.Select(pt => lightPoint.DistanceTo(pt)).ToList();
                    double minDist = distances.Min();
                    double range = distances.Max() - minDist;
                    for (int i = 0; i < occludedPoints.Count; i++)
                    {
                        // Maps distance to t in 0..1: for distances 10 to 20, a point at 15 gets t
                        // = 0.5. A spread below 0.001 gives every point 0.5.
                        double t = range < 0.001 ? 0.5 : (distances[i] - minDist) / range;
                        // t = 0.5 gives 255 − 87.5 = 167.5, truncated to alpha 167, so nearer
                        // shadows are more opaque.
                        Color color = Color.FromArgb((int)(255 - t * 175), 0, 0, 0); // 255->80 alpha
                        shadowCloud.Add(occludedPoints[i], color);
                    }
                }
            }

            DA.SetData(0, shadowCloud);
            var duration = DateTime.Now - startTime;
            // Reports 0 instead of dividing by zero when the measured duration is zero.
            double raysPerSec = projectedPoints.Length > 0 && duration.TotalSeconds > 0 ? projectedPoints.Length / duration.TotalSeconds : 0;
            string infoMessage = $"Shadow Cloud ({(isDirectional ? "Directional" : "Point")} Light): {projectedPoints.Length} rays cast in {duration.TotalMilliseconds:F1}ms ({raysPerSec:N0} rays/sec).";
            DA.SetData(1, infoMessage);
        }
        catch (Exception ex) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Embree Wrapper error: " + ex.Message + "\n" + ex.StackTrace); }
    }

    // --- Custom Embree Types & Helpers ---
    private class DummyPoint : IEmbreePoint { public float X { get; set; } public float Y { get; set; } public float Z { get; set; } }
    /// <summary>
    /// The ray direction is stored as float X, Y and Z, like the points.
    /// </summary>
    private class DummyVector : IEmbreeVector { public float X { get; set; } public float Y { get; set; } public float Z { get; set; } }
    private class DummyRay : IEmbreeRay { public IEmbreePoint Origin { get; set; } public IEmbreeVector Direction { get; set; } }
    /// <summary>
    /// Always enabled, with an identity transform, so the instance places the merged geometry
    /// unchanged in the scene.
    /// </summary>
    private class DummyInstance : IInstance { public Geometry Geometry { get; set; } public bool Enabled => true; public IEmbreeMatrix Transform { get; set; } = new DummyMatrix(); }
    /// <summary>
    /// U, V and W are the unit X, Y and Z axes and T is a zero translation, making the matrix the
    /// identity.
    /// </summary>
    private class DummyMatrix : IEmbreeMatrix { public IEmbreeVector U => new DummyVector { X = 1 }; public IEmbreeVector V => new DummyVector { Y = 1 }; public IEmbreeVector W => new DummyVector { Z = 1 }; public IEmbreeVector T => new DummyVector { }; }
    /// <summary>
    /// Compares counts, the combined bounding boxes and each mesh's vertices and faces. Two empty
    /// lists count as equal, and a null list never does.
    /// </summary>
    private bool MeshesEqual(List<Mesh> listA, List<Mesh> listB) { if (listA == null || listB == null) return false; if (listA.Count != listB.Count) return false; if (listA.Count == 0) return true; BoundingBox bboxA = BoundingBox.Empty; foreach (var mesh in listA) bboxA.Union(mesh.GetBoundingBox(false)); BoundingBox bboxB = BoundingBox.Empty; foreach (var mesh in listB) bboxB.Union(mesh.GetBoundingBox(false)); return bboxA.Min == bboxB.Min && bboxA.Max == bboxB.Max && listA.Zip(listB, (a, b) => a.Vertices.SequenceEqual(b.Vertices) && a.Faces.SequenceEqual(b.Faces)).All(same => same); }
    /// <summary>
    /// Releases the scene before the device it was created on and clears the cache, so a later
    /// solve builds both again.
    /// </summary>
    public override void RemovedFromDocument(GH_Document document) { _scene?.Dispose(); _scene = null; _device?.Dispose(); _device = null; _lastCastingMeshes = null; base.RemovedFromDocument(document); }
}
