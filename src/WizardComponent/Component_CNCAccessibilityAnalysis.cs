/*
 * Colors each mesh vertex by whether a tool coming in along a given axis can reach it
 * unobstructed. The input mesh is turned into an Embree triangle scene, cached in the component's
 * fields and rebuilt only when the incoming mesh differs from the stored copy of the last one. One
 * occlusion ray per vertex then starts clearance units out along the axis and runs back toward the
 * vertex. The per-vertex results drive the vertex colors, the boolean output and an area-weighted
 * report. The device and scene stay alive between solves until the component leaves the document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Rhino.Geometry;
using Embree;

namespace WizardComponent
{
    /// <summary>
    /// A Grasshopper component to determine if areas of a mesh are accessible
    /// to a tool approaching from a specific direction.
    /// </summary>
    public class Component_CNCAccessibilityAnalysis : GH_Component
    {
        // Minimal Embree interface implementations
        private class DummyRay : IEmbreeRay
        {
            /// <summary>
            /// Implements the ray interface with a plain origin and direction, which is all the
            /// occlusion query below reads.
            /// </summary>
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
        /// Wraps one Geometry for the scene with a fixed identity transform; Enabled is always
        /// true, so the instance can never be switched off.
        /// </summary>
        private class DummyInstance : IInstance
        {
            public Geometry Geometry { get; set; }
            public IEmbreeMatrix Transform { get; set; } = new DummyMatrix();
            public bool Enabled => true;
        }
        private class DummyMatrix : IEmbreeMatrix
        {
            /// <summary>
            /// U, V and W are the unit world axes and T is zero, giving an identity placement; each
            /// read builds a new vector.
            /// </summary>
            public IEmbreeVector U => new DummyVector { X = 1, Y = 0, Z = 0 };
            public IEmbreeVector V => new DummyVector { X = 0, Y = 1, Z = 0 };
            public IEmbreeVector W => new DummyVector { X = 0, Y = 0, Z = 1 };
            public IEmbreeVector T => new DummyVector { X = 0, Y = 0, Z = 0 };
        }
        private class DummyVector : IEmbreeVector
        {
            public float X { get; set; }
            public float Y { get; set; }
            public float Z { get; set; }
        }
        /// <summary>
        /// The Embree device, the committed scene and a copy of the last scanned mesh are kept
        /// across solves so that unchanged input skips the rebuild.
        /// </summary>
        private Device _device;
        private Scene<DummyInstance> _scene;
        private Mesh _lastAnalysisMesh;

        /// <summary>
        /// Initializes a new instance of the Component_CNCAccessibilityAnalysis class.
        /// </summary>
        public Component_CNCAccessibilityAnalysis()
          : base("CNC Accessibility Analysis", "CNCAccessibility",
              "Determines which areas of a mesh are accessible by a tool approaching from a given direction.",
              "Wizard", "G | Embree Analysis")
        { }

        public override Guid ComponentGuid => WizardEmbreeUtils.CompSettings.cncaccessibilityanalysis_guid;
        public override GH_Exposure Exposure => WizardEmbreeUtils.CompSettings.cncaccessibilityanalysis_exposure;

        /// <summary>
        /// Registers all the input parameters for this component.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddMeshParameter("Analysis Mesh", "M", "The mesh to analyze for accessibility.", GH_ParamAccess.item);
            pManager.AddVectorParameter("Tool Axis", "A", "The direction of the tool's approach (e.g., world Z-axis for a 3-axis mill).", GH_ParamAccess.item, Vector3d.ZAxis);
            pManager.AddNumberParameter("Tool Clearance", "C", "A safe distance to start the ray cast from, ensuring it begins outside the model.", GH_ParamAccess.item, 1000.0);
        }

        /// <summary>
        /// Registers all the output parameters for this component.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddMeshParameter("Colored Mesh", "M", "Mesh colored Green for accessible areas and Red for inaccessible (undercut) areas.", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Accessibility", "V", "A boolean value for each vertex indicating if it is accessible.", GH_ParamAccess.list);
            pManager.AddTextParameter("Report", "R", "A detailed report of the analysis results.", GH_ParamAccess.item);
        }

        /// <summary>
        /// This is the main solution method of the component.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // --- 1. Gather Inputs ---
            Mesh mesh = null;
            if (!DA.GetData(0, ref mesh) || mesh == null || !mesh.IsValid)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Input a valid analysis mesh.");
                return;
            }

            Vector3d toolAxis = Vector3d.ZAxis;
            DA.GetData(1, ref toolAxis);
            // The clearance is treated as an absolute world-space distance.
            double clearance = 1000.0;
            DA.GetData(2, ref clearance);
            // Unitizing the axis makes the ray origin offset equal exactly clearance world units,
            // whatever length the vector was given with.
            toolAxis.Unitize();

            // --- 2. Setup and Cache Embree Scene ---
            if (_device == null) _device = new Device(false);
            // MeshEquals checks counts, bounding box, vertices and faces, so any edit rebuilds
            // the scene.
            if (_scene == null || !MeshEquals(_lastAnalysisMesh, mesh))
            {
                _scene?.Dispose();
                var geometry = new Geometry(_device, SceneFlags.Static, TraversalFlags.Single);
                // Vertex order is kept, so Embree vertex indices match Rhino mesh vertex indices
                // and the face indices below can be copied straight across.
                var embreeVertices = mesh.Vertices.Select(v => (IEmbreePoint)new DummyPoint { X = v.X, Y = v.Y, Z = v.Z }).ToList();
                var embreeFaces = new List<int>();
                foreach (var face in mesh.Faces)
                {
                    embreeFaces.AddRange(new[] { face.A, face.B, face.C });
                    // Each quad A,B,C,D is split along its A–C diagonal into A,B,C and A,C,D,
                    // because the Embree mesh takes triangles only.
                    if (face.IsQuad) embreeFaces.AddRange(new[] { face.A, face.C, face.D });
                }
                var triangleMesh = new TriangleMesh(_device, embreeFaces, embreeVertices);
                geometry.Add(triangleMesh, MeshFlags.Static);

                _scene = new Scene<DummyInstance>(_device, SceneFlags.Static, TraversalFlags.Single);
                _scene.Add(new DummyInstance { Geometry = geometry });
                _scene.Commit();
                // A duplicate is stored rather than the input reference, so the next MeshEquals
                // compares against the geometry the scene was actually built from.
                _lastAnalysisMesh = mesh.DuplicateMesh();
            }

            // --- 3. Perform Accessibility Analysis ---
            var coloredMesh = mesh.DuplicateMesh();
            // Colors are cleared so that the loop below adds exactly one color per vertex, in
            // vertex order.
            coloredMesh.VertexColors.Clear();
            var accessibility = new bool[coloredMesh.Vertices.Count];
            var rayDirection = -toolAxis;

            // Each iteration writes only its own accessibility slot and reads the shared scene, so
            // the vertices can be tested in parallel.
            Parallel.For(0, coloredMesh.Vertices.Count, i =>
            {
                // Ray origin is offset by the world-space clearance.
                Point3d rayOrigin = (Point3d)coloredMesh.Vertices[i] + (toolAxis * clearance);
                // Ray's travel distance must be less than the clearance.
                float rayLength = (float)clearance - 0.001f;

                // Worked case: vertex (0,0,5), axis Z, clearance 1000 gives origin (0,0,1005) and
                // direction (0,0,-1); at length 999.999 the ray stops 0.001 above the vertex, so
                // the faces touching the vertex itself are not hit.
                var ray = new DummyRay
                {
                    Origin = new DummyPoint { X = (float)rayOrigin.X, Y = (float)rayOrigin.Y, Z = (float)rayOrigin.Z },
                    Direction = new DummyVector { X = (float)rayDirection.X, Y = (float)rayDirection.Y, Z = (float)rayDirection.Z },
                };

                // Occludes only reports whether anything lies on the ray between 0 and rayLength;
                // any hit in that span marks the vertex as an undercut.
                bool isOccluded = _scene.Occludes<DummyRay>(ray, 0f, rayLength, 0f);
                accessibility[i] = !isOccluded;
            });

            // Colors are added after the parallel pass, in index order, so color i belongs to
            // vertex i.
            for (int i = 0; i < accessibility.Length; i++)
            {
                coloredMesh.VertexColors.Add(accessibility[i] ? Color.LimeGreen : Color.Red);
            }

            // --- 4. Set Outputs ---
            DA.SetData(0, coloredMesh);
            DA.SetDataList(1, accessibility);
            DA.SetData(2, GenerateReport(mesh, accessibility));
        }

        /// <summary>
        /// Builds a text block with a metadata header followed by surface area totals, where
        /// accessibility is weighted by the surface area around each vertex.
        /// </summary>
        private string GenerateReport(Mesh mesh, bool[] accessibility)
        {
            double totalArea = AreaMassProperties.Compute(mesh).Area;
            double accessibleArea = 0;
            var vertexAreas = new double[mesh.Vertices.Count];
            // ExtractFaces removes the face it returns, so faces are taken from a copy, last first:
            // the mesh handed in keeps its faces and each index still names the same face.
            var faceSource = mesh.DuplicateMesh();

            // Each face's area is split evenly among its corners, a third for a triangle and a
            // quarter for a quad; a quad of area 4 with three accessible corners adds 3 to the
            // accessible total.
            for (int i = mesh.Faces.Count - 1; i >= 0; i--)
            {
                var faceObj = mesh.Faces[i];
                // Compute the area of a single face.
                double faceArea = AreaMassProperties.Compute(faceSource.Faces.ExtractFaces(new List<int>() { i }), true, false, false, false).Area;
                int vertexCount = faceObj.IsQuad ? 4 : 3;
                vertexAreas[faceObj.A] += faceArea / vertexCount;
                vertexAreas[faceObj.B] += faceArea / vertexCount;
                vertexAreas[faceObj.C] += faceArea / vertexCount;
                if (faceObj.IsQuad) vertexAreas[faceObj.D] += faceArea / vertexCount;
            }

            for (int i = 0; i < accessibility.Length; i++)
            {
                if (accessibility[i])
                {
                    accessibleArea += vertexAreas[i];
                }
            }
            // A mesh of zero total area reports 0% instead of dividing by zero.
            double percentage = (totalArea > 0) ? (accessibleArea / totalArea) * 100.0 : 0;

            var reportBuilder = new System.Text.StringBuilder();

            var legendBuilder = new System.Text.StringBuilder();
            // Legend entries are joined by '|', each a state value, a comma, then R;G;B; 255;0;0
            // and 50;205;50 match the Red and LimeGreen used for the vertex colors.
            legendBuilder.Append("0,255;0;0"); // 0 = Red
            legendBuilder.Append("|");
            legendBuilder.Append("1,50;205;50");

            reportBuilder.AppendLine($"### ANALYSIS_METADATA ###");
            reportBuilder.AppendLine($"TITLE=CNC Accessibility");
            reportBuilder.AppendLine($"UNIT=State (0=No, 1=Yes)");
            reportBuilder.AppendLine($"LEGEND_DATA={legendBuilder.ToString()}");
            reportBuilder.AppendLine($"### END_METADATA ###");
            reportBuilder.AppendLine();
            reportBuilder.AppendLine($"--- CNC Accessibility Report ---");
            reportBuilder.AppendLine($"Total Surface Area: {totalArea:F2}");
            reportBuilder.AppendLine($"Accessible Surface Area: {accessibleArea:F2}");
            reportBuilder.AppendLine($"Accessibility Percentage: {percentage:F1}%");
            return reportBuilder.ToString();
        }
        
        /// <summary>
        /// Decides whether the cached scene can be reused; a null on either side counts as
        /// different, so the first solve always builds the scene.
        /// </summary>
        private bool MeshEquals(Mesh mesh1, Mesh mesh2)
        {
            if (mesh1 == null || mesh2 == null) return false;
            // Vertex and face counts are compared first, so meshes of different sizes are rejected
            // before the costlier element-by-element checks.
            if (mesh1.Vertices.Count != mesh2.Vertices.Count || mesh1.Faces.Count != mesh2.Faces.Count) return false;
            var box1 = mesh1.GetBoundingBox(false);
            var box2 = mesh2.GetBoundingBox(false);
            // Exact equality of the box corners, vertices and faces, with no tolerance.
            return box1.Min == box2.Min && box1.Max == box2.Max && mesh1.Vertices.SequenceEqual(mesh2.Vertices) && mesh1.Faces.SequenceEqual(mesh2.Faces);
        }
        /// <summary>
        /// Frees the cached scene before the device that created it, and nulls both so a later
        /// solve would build them afresh.
        /// </summary>
        public override void RemovedFromDocument(GH_Document document)
        {
            _scene?.Dispose(); _scene = null;
            _device?.Dispose(); _device = null;
            base.RemovedFromDocument(document);
        }
    }
}
