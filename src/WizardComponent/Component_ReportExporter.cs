using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using WizardEmbreeUtils;

namespace WizardComponent
{
    /// <summary>
    /// This component exports the results of an Embree analysis to a CSV file.
    /// It parses the metadata from the component's report to build a detailed,
    /// vertex-level export containing position, numeric value, and color.
    /// </summary>
    public class Component_ReportExporter : GH_Component
    {
        /// <summary>
        /// Initializes a new instance of the Component_ReportExporter class.
        /// </summary>
        public Component_ReportExporter()
          : base("Report Exporter", "ReportExport",
              "Exports detailed analysis data to a CSV file.",
              "Wizard", "G | Embree Analysis")
        {
        }

        /// <summary>
        /// Gets the unique ID for this component.
        /// </summary>
        public override Guid ComponentGuid
        {
            get { return CompSettings.reportexporter_guid; }
        }

        public override GH_Exposure Exposure => CompSettings.reportexporter_exposure;
        protected override System.Drawing.Bitmap Icon => CompSettings.reportexporter_icon;

        /// <summary>
        /// Register Input parameters.
        /// </summary>
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("Analysis Report", "R", "The complete report from an analysis component containing metadata.", GH_ParamAccess.item);
            pManager.AddMeshParameter("Analysis Meshes", "M", "The original analysis meshes corresponding to the values.", GH_ParamAccess.list);
            pManager.AddGenericParameter("Analysis Values", "V", "The data tree of analysis values from the component.", GH_ParamAccess.tree);
            pManager.AddGenericParameter("Analysis Colors", "C", "The data tree of analysis colors from the component. If omitted, mesh vertex colors will be used.", GH_ParamAccess.tree);
            pManager.AddParameter(new Param_FilePath(), "File Path", "FP", "File path to save the CSV report. Right-click to set a path.", GH_ParamAccess.item);
            pManager.AddBooleanParameter("Export", "E", "Set to True or use a Button to trigger the export.", GH_ParamAccess.item, false);

            pManager[3].Optional = true;
        }

        /// <summary>
        /// Register Output parameters.
        /// </summary>
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("CSV Content", "CSV", "The full analysis data formatted as a CSV string.", GH_ParamAccess.item);
            pManager.AddTextParameter("Status", "S", "Provides feedback on the export operation.", GH_ParamAccess.item);
        }

        /// <summary>
        /// This is the main solver method for the component.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // 1. ACCESS INPUT DATA
            string report = "";
            // Without a report, meshes or values the component outputs nothing, so no CSV or
            // status is set.
            if (!DA.GetData(0, ref report)) return;

            var meshes = new List<Mesh>();
            if (!DA.GetDataList(1, meshes)) return;

            GH_Structure<IGH_Goo> values;
            if (!DA.GetDataTree(2, out values)) return;

            GH_Structure<IGH_Goo> colors = null;
            // If this input is missing, colors may stay null; GenerateCsvReport then falls back to
            // mesh vertex colours or black.
            DA.GetDataTree(3, out colors); // This input is optional

            string filePath = "";
            // The path is read even when the export is off, but it is checked only when Export is
            // true.
            DA.GetData(4, ref filePath);

            bool export = false;
            DA.GetData(5, ref export);

            // 2. PARSE METADATA
            string unit = ParseUnitFromMetadata(report);

            // 3. PREPARE CSV
            string csv = GenerateCsvReport(meshes, values, colors, unit);


            // 4. EXPORT LOGIC
            if (export)
            {
                // While Export is true, the file is rewritten on every solution, overwriting any
                // existing file without asking.
                if (string.IsNullOrEmpty(filePath))
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Please provide a valid file path to save the report.");
                    DA.SetData(1, "Error: File path is not valid.");
                    return;
                }

                try
                {
                    // The CSV is written with WriteAllText's default UTF-8 encoding, and the
                    // numbers use the invariant culture, so a comma decimal separator cannot
                    // break the columns.
                    File.WriteAllText(filePath, csv);
                    DA.SetData(1, $"Successfully exported to:\n{filePath}");
                }
                catch (Exception ex)
                {
                    AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Could not write to file: {ex.Message}");
                    DA.SetData(1, "Error: Could not write to file.");
                }
            }
            else { DA.SetData(1, "Ready to export."); }

            // 5. SET OUTPUTS
            DA.SetData(0, csv);
        }

        #region Helper Methods

        /// <summary>
        /// Generates a CSV string from the analysis data.
        /// </summary>
        private string GenerateCsvReport(List<Mesh> meshes, GH_Structure<IGH_Goo> values, GH_Structure<IGH_Goo> colors, string unit)
        {
            StringBuilder sb = new StringBuilder();
            // Add the unit to the header for total clarity.
            sb.AppendLine($"Mesh Index,Vertex Index,X,Y,Z,Value ({unit}),Color (R),Color (G),Color (B)");

            for (int i = 0; i < meshes.Count; i++)
            {
                var mesh = meshes[i];
                if (mesh == null) continue;

                var path = new GH_Path(i);
                // Branch {i} is matched to mesh i by index; a mesh whose branch is missing is left
                // out of the CSV.
                if (values == null || !values.PathExists(path)) continue;

                // Explicitly use System.Collections.IList to access items by index
                System.Collections.IList valueBranch = values.Branch(path);

                // A branch whose length differs from the vertex count is skipped whole, so the
                // values never shift onto the wrong vertices.
                if (mesh.Vertices.Count != valueBranch.Count) continue;

                System.Collections.IList colorBranch = (colors != null && colors.PathExists(path)) ? colors.Branch(path) : null;

                // The colour input counts only when its branch has exactly one item per vertex;
                // otherwise vertex colours, then black, are used.
                bool useColorInput = colorBranch != null && colorBranch.Count == mesh.Vertices.Count;
                bool colorsInMesh = mesh.VertexColors.Count == mesh.Vertices.Count;

                for (int j = 0; j < mesh.Vertices.Count; j++)
                {
                    Point3f pos = mesh.Vertices[j];

                    // Get Value (no conversion needed)
                    double val = 0.0; // Default for placeholders
                    // Items that are not GH_Number, including nulls, are written as 0, so they
                    // cannot be told apart from a real zero.
                    if (valueBranch[j] is GH_Number numGoo)
                    {
                        val = numGoo.Value;
                    }

                    // --- COLOR LOGIC ---
                    // Default to black for missed points.
                    Color col = Color.Black;

                    if (useColorInput)
                    {
                        // If the separate color input was used, use its data.
                        if (colorBranch[j] is GH_Colour colGoo)
                        {
                            // A non-colour item in a valid colour branch leaves that vertex black.
                            col = colGoo.Value;
                        }
                    }
                    else if (colorsInMesh)
                    {
                        // If the mesh contains vertex colors, read them directly.
                        col = mesh.VertexColors[j];
                    }

                    sb.AppendLine(FormattableString.Invariant($"{i},{j},{pos.X},{pos.Y},{pos.Z},{val},{col.R},{col.G},{col.B}"));
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Parses the raw text report to find the metadata block and extract the unit.
        /// </summary>
        private string ParseUnitFromMetadata(string report)
        {
            // Blank lines are dropped, so a block split across CRLF line endings still parses line
            // by line.
            string[] lines = report.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            bool inMetadataBlock = false;

            foreach (string line in lines)
            {
                string trimmedLine = line.Trim();
                if (trimmedLine == "### ANALYSIS_METADATA ###")
                {
                    inMetadataBlock = true;
                    continue;
                }
                if (trimmedLine == "### END_METADATA ###")
                {
                    break; // Stop searching after the metadata block
                }

                if (inMetadataBlock && trimmedLine.Contains("="))
                {
                    // Splitting into at most two parts keeps any later '=' inside the value, e.g.
                    // "UNIT = m=2" gives "m=2".
                    string[] parts = trimmedLine.Split(new[] { '=' }, 2);
                    if (parts.Length == 2)
                    {
                        string key = parts[0].Trim().ToUpperInvariant();
                        // The key match ignores case and surrounding spaces; the first UNIT in the
                        // block wins.
                        if (key == "UNIT")
                        {
                            return parts[1].Trim();
                        }
                    }
                }
            }
            // Also returned when no metadata block exists or it has no UNIT line, so the header
            // reads "Value (units)".
            return "units"; // Default if not found
        }

        #endregion
    }
}
