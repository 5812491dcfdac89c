using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Embree;
using WizardEmbreeUtils;

namespace WizardComponent
{
    /// <summary>
    /// Measures distances from a point to the nearest surface in the 6 axial directions (+X, -X, +Y, -Y, +Z, -Z).
    /// It draws 3 lines indicating the 3 axial measurements.
    /// </summary>
    public class QuickMeasureComponent : GH_Component
    {
        // --- Class-level fields to hold the Embree scene and cached display objects ---
        private Device _device;
        /// <summary>
        /// The scene is kept between solutions and rebuilt only when the input meshes differ from
        /// the copies held in _lastGeometryMeshes.
        /// </summary>
        private Scene<DummyInstance> _scene;
        private readonly List<ColoredLinearDimension> _coloredDimensionsToDraw = new List<ColoredLinearDimension>();
        /// <summary>
        /// Private duplicates of the last meshes used to build the scene, so later edits to the
        /// input meshes cannot change what the comparison sees.
        /// </summary>
        private List<Mesh> _lastGeometryMeshes;

        /// <summary>
        /// Represents a LinearDimension with its associated color and axis information for individual drawing.
        /// </summary>
        private class ColoredLinearDimension
        {
            /// <summary>
            /// The annotation drawn in the viewport, kept with its axis colour because
            /// DrawAnnotation takes the colour separately.
            /// </summary>
            public LinearDimension Dimension { get; set; }
            public Color Color { get; set; }
            public string AxisName { get; set; }
        }

        /// <summary>
        /// Initializes a new instance of the QuickMeasureComponent class.
        /// </summary>
        public QuickMeasureComponent() : base("3D Measure", "3DMeasure", "Measures distances from a point to the nearest surfaces in 3 directions.", "Wizard", "G | Embree Analysis") { }
        public override Guid ComponentGuid => CompSettings.quickmeasure_guid;
        public override GH_Exposure Exposure => CompSettings.quickmeasure_exposure;
        protected override System.Drawing.Bitmap Icon => CompSettings.quickmeasure_icon;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddMeshParameter("Analysis Meshes", "M", "The meshes to measure within.", GH_ParamAccess.list);
            pManager.AddPointParameter("Probe Points", "P", "The points to measure from.", GH_ParamAccess.list);
            // 0, 1 and 2 keep a single axis and 3 keeps all three; any other value keeps none, so
            // every distance becomes -1.
            pManager.AddIntegerParameter("Dimension Filter", "DF", "Select which dimensions to display",
                GH_ParamAccess.item, 3);

            // Add value list for dimension filter
            var filterParam = Params.Input[2] as Grasshopper.Kernel.Parameters.Param_Integer;
            if (filterParam != null)
            {
                filterParam.AddNamedValue("X Only", 0);
                filterParam.AddNamedValue("Y Only", 1);
                filterParam.AddNamedValue("Z Only", 2);
                filterParam.AddNamedValue("All", 3);
            }
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddNumberParameter("Distances", "D", "The measured distances for each point in the 6 directions (+X, -X, +Y, -Y, +Z, -Z).", GH_ParamAccess.list);
            pManager.AddLineParameter("Dimension Lines", "L", "The lines representing the measured dimensions.", GH_ParamAccess.list);

            // Make the Lines parameter hidden by default
            pManager.HideParameter(1);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // --- Step 1: Retrieve inputs from Grasshopper ---
            var meshes = new List<Mesh>();
            // Nothing is output when either list is missing or empty; the previous preview objects
            // stay in place.
            if (!DA.GetDataList(0, meshes) || meshes.Count == 0) return;
            var probePoints = new List<Point3d>();
            if (!DA.GetDataList(1, probePoints) || probePoints.Count == 0) return;
            int dimensionFilter = 3;
            DA.GetData(2, ref dimensionFilter);

            // --- Step 2: Build or update the Embree scene ---
            if (_device == null) _device = new Device(false);
            // Rebuild scene if needed
            if (_scene == null || MeshesHaveChanged(_lastGeometryMeshes, meshes))
            {
                _scene?.Dispose();
                var embreeGeom = new Geometry(_device, SceneFlags.Static, TraversalFlags.Single);
                foreach (var m in meshes)
                {
                    // Vertices go to Embree as single-precision floats, so large coordinates lose
                    // precision before any ray is cast.
                    var verts = m.Vertices.Select(v => (IEmbreePoint)new DummyPoint { X = v.X, Y = v.Y, Z = v.Z }).ToList();
                    var indices = new List<int>();
                    // Face corner indices index into this mesh's own vertex list; each mesh
                    // becomes a separate triangle mesh inside one geometry.
                    foreach (var face in m.Faces)
                    {
                        // Triangle 1: A, B, C
                        indices.AddRange(new[] { face.A, face.B, face.C });
                        // Triangle 2: A, C, D (if quad)
                        if (face.IsQuad)
                        {
                            // A quad is split along its A–C diagonal, so the two triangles
                            // together cover the same area as the quad.
                            indices.AddRange(new[] { face.A, face.C, face.D });
                        }
                    }
                    var embreeMesh = new TriangleMesh(_device, indices, verts);
                    embreeGeom.Add(embreeMesh, MeshFlags.Static);
                }

                // A single instance with an identity transform holds all meshes, so any hit
                // returns the same geometry ID.
                _scene = new Scene<DummyInstance>(_device, SceneFlags.Static, TraversalFlags.Single);
                _scene.Add(new DummyInstance { Geometry = embreeGeom });
                _scene.Commit();

                // The old copies are disposed before being replaced; the new copies are the
                // baseline for the next change check.
                _lastGeometryMeshes?.ForEach(m => m?.Dispose());
                _lastGeometryMeshes = meshes.Select(m => m.DuplicateMesh()).ToList();
            }

            // --- Create and store the preview objects ---
            _coloredDimensionsToDraw.Clear();
            // Three distances per probe point, in axis order X, Y, Z, so the list holds 3 × point
            // count entries; -1 marks a skipped or missed axis.
            var allDistances = new List<double>();
            // Lines are added only for axes that hit something, so this list does not line up
            // index-for-index with the distances.
            var allLines = new List<Line>();

            // Define the axis vectors and their colors for dimensions
            var axisVectors = new[]
            {
                (Vector3d.XAxis, Color.Red, "X", 0),
                (Vector3d.YAxis, Color.Green, "Y", 1),
                (Vector3d.ZAxis, Color.Blue, "Z", 2)
            };

            // --- Step 3: Loop through each probe point ---
            foreach (var point in probePoints)
            {
                // Cast rays in each axis direction
                foreach (var (direction, color, axisName, filterValue) in axisVectors)
                {
                    // Skip this dimension if filter is not All and this is not the selected dimension
                    if (dimensionFilter != 3 && dimensionFilter != filterValue)
                    {
                        // The placeholder keeps the per-point stride of three entries in the
                        // distance list even when the axis is filtered out.
                        allDistances.Add(-1.0); // Add invalid distance for skipped dimensions
                        continue;
                    }

                    // Create forward ray (positive direction)
                    DummyRay forwardRay = new DummyRay
                    {
                        Origin = new DummyPoint { X = (float)point.X, Y = (float)point.Y, Z = (float)point.Z },
                        Direction = new DummyVector { X = (float)direction.X, Y = (float)direction.Y, Z = (float)direction.Z }
                    };

                    // Create backward ray (negative direction)
                    DummyRay backwardRay = new DummyRay
                    {
                        Origin = new DummyPoint { X = (float)point.X, Y = (float)point.Y, Z = (float)point.Z },
                        Direction = new DummyVector { X = (float)(-direction.X), Y = (float)(-direction.Y), Z = (float)(-direction.Z) }
                    };

                    // Cast rays in both directions
                    var forwardHit = _scene.Intersects(forwardRay, 0.001f, float.PositiveInfinity, 0f);
                    // A near limit of 0.001 ignores hits right at the ray origin, so a probe lying
                    // on a surface measures to the next surface beyond it.
                    var backwardHit = _scene.Intersects(backwardRay, 0.001f, float.PositiveInfinity, 0f);

                    // Check if both directions found valid intersections
                    double totalDistance;
                    Point3d startPoint, endPoint;

                    // A geomID of uint.MaxValue means no hit. With both hits, the result spans
                    // wall to wall, e.g. backward 2 and forward 3 give a 5-unit line.
                    if (forwardHit.geomID != uint.MaxValue && backwardHit.geomID != uint.MaxValue)
                    {
                        // Both directions found intersections
                        startPoint = point - (direction * backwardHit.tfar);
                        endPoint = point + (direction * forwardHit.tfar);
                        totalDistance = startPoint.DistanceTo(endPoint);
                    }
                    else if (forwardHit.geomID != uint.MaxValue)
                    {
                        // Only forward direction found intersection
                        startPoint = point;
                        endPoint = point + (direction * forwardHit.tfar);
                        // With only one side hit, the distance runs from the probe itself, so it
                        // is a one-sided distance rather than a span.
                        totalDistance = forwardHit.tfar;
                    }
                    else if (backwardHit.geomID != uint.MaxValue)
                    {
                        // Only backward direction found intersection
                        startPoint = point - (direction * backwardHit.tfar);
                        endPoint = point;
                        totalDistance = backwardHit.tfar;
                    }
                    else
                    {
                        // No intersections found
                        allDistances.Add(-1.0);
                        continue;
                    }

                    allDistances.Add(totalDistance);
                    allLines.Add(new Line(startPoint, endPoint));

                    // Create LinearDimension for this measurement
                    // Use a plane perpendicular to the measurement direction for better positioning
                    Plane dimensionPlane = CreateDimensionPlane(startPoint, endPoint, direction);
                    // The distance is passed in but not used by CreateLinearDimension; the
                    // dimension measures from its own points.
                    LinearDimension dimension = CreateLinearDimension(dimensionPlane, startPoint, endPoint, totalDistance, axisName);

                    // Create colored dimension and add to list for individual drawing
                    ColoredLinearDimension coloredDimension = new ColoredLinearDimension
                    {
                        Dimension = dimension,
                        Color = color,
                        AxisName = axisName
                    };
                    // The preview list is rebuilt on every solution, so it holds only the current
                    // set of dimensions.
                    _coloredDimensionsToDraw.Add(coloredDimension);
                }
            }

            // --- Step 4: Set the output data ---
            DA.SetDataList(0, allDistances);
            DA.SetDataList(1, allLines);
        }

        /// <summary>
        /// Creates a plane perpendicular to the measurement direction for positioning the dimension.
        /// </summary>
        private Plane CreateDimensionPlane(Point3d startPoint, Point3d endPoint, Vector3d axisDirection)
        {
            // Use the midpoint as the plane origin
            Point3d midPoint = (startPoint + endPoint) * 0.5;

            // Create a plane perpendicular to the measurement direction
            Vector3d measurementVec = endPoint - startPoint;
            // For a zero-length span, such as two hits at the same point, Unitize fails and leaves
            // the vector at zero, so the plane built from it is invalid.
            measurementVec.Unitize();

            // Find a perpendicular vector to the measurement direction
            Vector3d perpendicularVec;
            // Each branch crosses the span with a world axis other than its own, so the result is
            // non-zero; the fallback applies only if the span is nearly parallel to that axis.
            if (Math.Abs(axisDirection.Z) > 0.9) // For Z-axis measurements
            {
                // Use X-axis as the perpendicular direction
                perpendicularVec = Vector3d.CrossProduct(measurementVec, Vector3d.XAxis);
                if (perpendicularVec.Length < 0.1) // If measurement is parallel to X-axis
                {
                    perpendicularVec = Vector3d.CrossProduct(measurementVec, Vector3d.YAxis);
                }
            }
            else if (Math.Abs(axisDirection.Y) > 0.9) // For Y-axis measurements
            {
                // Use Z-axis as the perpendicular direction
                perpendicularVec = Vector3d.CrossProduct(measurementVec, Vector3d.ZAxis);
                if (perpendicularVec.Length < 0.1) // If measurement is parallel to Z-axis
                {
                    perpendicularVec = Vector3d.CrossProduct(measurementVec, Vector3d.XAxis);
                }
            }
            else // For X-axis measurements
            {
                // Use Y-axis as the perpendicular direction
                perpendicularVec = Vector3d.CrossProduct(measurementVec, Vector3d.YAxis);
                if (perpendicularVec.Length < 0.1) // If measurement is parallel to Y-axis
                {
                    perpendicularVec = Vector3d.CrossProduct(measurementVec, Vector3d.ZAxis);
                }
            }

            // The cross product of two unit vectors at right angles already has length 1; Unitize
            // covers the non-right-angle cases.
            perpendicularVec.Unitize();

            // Create the plane with measurement direction as X-axis and perpendicular vector as Y-axis
            return new Plane(midPoint, measurementVec, perpendicularVec);
        }

        /// <summary>
        /// Creates a linear dimension between two points using the specified plane.
        /// </summary>
        private LinearDimension CreateLinearDimension(Plane plane, Point3d startPoint, Point3d endPoint, double distance, string axisName)
        {
            // Convert 3D points to 2D plane coordinates
            double u1, v1, u2, v2;
            // Both points lie on the plane's X axis through its origin, so u is about ±half the
            // length and v is about 0; e.g. a 4-unit span gives u of -2 and 2.
            plane.ClosestParameter(startPoint, out u1, out v1);
            plane.ClosestParameter(endPoint, out u2, out v2);

            Point2d startPoint2d = new Point2d(u1, v1);
            Point2d endPoint2d = new Point2d(u2, v2);

            // Position dimension line offset from measurement direction for better visibility
            Point2d midPoint2d = (startPoint2d + endPoint2d) * 0.5;
            // Add a small offset to the pull point for better dimension line placement
            midPoint2d.Y += 0.1; // Small offset for dimension line visibility

            // Create the dimension
            // Let the dimension calculate its own measurement - this ensures consistency with the actual distance
            return new LinearDimension(plane, startPoint2d, endPoint2d, midPoint2d);
        }

        /// <summary>
        /// This method allows your component to participate in Grasshopper's standard bounding box calculations,
        /// which is crucial for making custom preview work correctly with the "Zoom to Fit" command.
        /// </summary>
        public override BoundingBox ClippingBox
        {
            get
            {
                // Calculate the union of all individual dimension bounding boxes
                var unionBox = BoundingBox.Empty;
                foreach (var coloredDimension in _coloredDimensionsToDraw)
                {
                    // With no dimensions the union stays empty, so this component adds nothing to
                    // Zoom to Fit.
                    unionBox.Union(coloredDimension.Dimension.GetBoundingBox(false));
                }
                return unionBox;
            }
        }

        /// <summary>
        /// Draws the measured dimensions, each in the color of its axis.
        /// </summary>
        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            // Draw individual dimensions with their axis colors
            foreach (var coloredDimension in _coloredDimensionsToDraw)
            {
                args.Display.DrawAnnotation(coloredDimension.Dimension, coloredDimension.Color);
            }

            // Also draw the default component preview
            base.DrawViewportWires(args);
        }

        /// <summary>
        /// Detect if the meshes have changed
        /// </summary>

        private bool MeshesHaveChanged(List<Mesh> listA, List<Mesh> listB)
        {
            if (listA == null || listB == null) return true;
            if (listA.Count != listB.Count) return true;
            // When both lists are empty they are equal; an empty input never reaches here because
            // SolveInstance returns first.
            if (listA.Count == 0 && listB.Count == 0) return false;

            for (int i = 0; i < listA.Count; i++)
            {
                var meshA = listA[i];
                var meshB = listB[i];

                if (meshA == null && meshB == null) continue;
                if (meshA == null || meshB == null) return true;

                // Compare bounding boxes as a quick check
                var boxA = meshA.GetBoundingBox(false);
                var boxB = meshB.GetBoundingBox(false);

                // The vertices and faces are compared too, so edits that keep each box the same,
                // such as moving interior vertices, also trigger a rebuild.
                if (boxA.Min != boxB.Min || boxA.Max != boxB.Max || !meshA.Vertices.SequenceEqual(meshB.Vertices) || !meshA.Faces.SequenceEqual(meshB.Faces))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Automatically called by Grasshopper when the component is deleted from the canvas.
        /// </summary>
        public override void RemovedFromDocument(GH_Document document)
        {
            // The scene is disposed before the device it was created on, and the cached mesh
            // copies are released too.
            _scene?.Dispose(); _scene = null;
            _device?.Dispose(); _device = null;
            _lastGeometryMeshes?.ForEach(m => m?.Dispose()); _lastGeometryMeshes = null;
            base.RemovedFromDocument(document);
        }

        // --- Custom Dummy Implementations ---

        // 1. Define a lightweight class to represent the ray data required by Embree.
        // This class implements the required IEmbreeRay interface that Scene.Intersects() expects as input.
        private class DummyRay : IEmbreeRay
        {
            // Represents the starting point of the ray.
            public IEmbreePoint Origin { get; set; }
            // Represents the traveling direction of the ray.
            public IEmbreeVector Direction { get; set; }
        }

        // 2. Define a lightweight class to hold 3D coordinates.
        // This is used for the mesh vertex positions and the ray origins.
        private class DummyPoint : IEmbreePoint
        {
            public float X { get; set; }
            public float Y { get; set; }
            public float Z { get; set; }
        }

        // 3. Define the dummy geometry instance.
        // Acts as a wrapper for an Embree Geometry object within the Scene.
        private class DummyInstance : IInstance
        {
            // Holds the Embree Geometry object, containing vertex and triangle data for ray intersection.
            public Geometry Geometry { get; set; }

            // Explicitly enable this instance in the Scene for ray-tracing calculations.
            public bool Enabled { get { return true; } }

            // Represents the transformation matrix (position, rotation, scale) applied to the geometry.
            // Set to the identity matrix (no transformation) by default.
            public IEmbreeMatrix Transform { get; set; } = new DummyMatrix();
        }

        private class DummyMatrix : IEmbreeMatrix
        {
            /// <summary>
            /// Unit axes and a zero translation, so the instance transform is the identity matrix.
            /// </summary>
            public IEmbreeVector U { get { return new DummyVector { X = 1 }; } }
            public IEmbreeVector V { get { return new DummyVector { Y = 1 }; } }
            public IEmbreeVector W { get { return new DummyVector { Z = 1 }; } }
            public IEmbreeVector T { get { return new DummyVector(); } }
        }

        // 4. Define a lightweight class to represent 3D direction vectors.
        // This is used for the Ray's Direction and the matrix axes.
        private class DummyVector : IEmbreeVector
        {
            public float X { get; set; }
            public float Y { get; set; }
            public float Z { get; set; }
        }
    }
}
