/*
 * Reads a text analysis report, takes a title, unit and colour stops from its metadata block, and
 * turns them into a vertical gradient legend plus a copy of the report with the metadata removed.
 * SolveInstance parses the metadata into shared fields, builds one coloured quad mesh for each gap
 * between consecutive stops and one label for each stop, and stores the scale, location and
 * segment sizes. DrawViewportWires and ClippingBox read those same fields to draw the title, ticks
 * and labels. The legend grows along +Y from the location point on a plane parallel to world XY.
 */
using Grasshopper.Kernel;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;

namespace WizardComponent
{
    public class Component_AnalysisVisualizer : GH_Component
    {
        /// <summary>
        /// Cleared at the start of every solve and set only once at least two stops parsed, so
        /// drawing and the clipping box ignore fields left over from a failed solve.
        /// </summary>
        private bool _dataReadyForDrawing = false;
        private double _segmentWidth;
        private double _segmentHeight;
        /// <summary>
        /// Number of gradient bands, one fewer than the number of stops; for example, 5 stops give
        /// 4 bands.
        /// </summary>
        private int _segments;
        private string _legendTitle = "";
        private string _reportTitle = "";
        private string _legendUnit = "";
        /// <summary>
        /// Colour stops in report order; ParseMetadata clears and refills this list on each solve.
        /// </summary>
        private List<LegendPoint> _legendData = new List<LegendPoint>();
        private double _scale = 1.0;
        private Point3d _location = Point3d.Unset;

        public Component_AnalysisVisualizer()
          : base("Analysis Visualizer", "AnalysisViz",
              "Creates a report and a color legend from the results of an analysis component.",
              "Wizard", "G | Embree Analysis")
        {
        }

        public override Guid ComponentGuid => WizardEmbreeUtils.CompSettings.analysisvisualizer_guid;
        public override GH_Exposure Exposure => WizardEmbreeUtils.CompSettings.analysisvisualizer_exposure;
        protected override Bitmap Icon => WizardEmbreeUtils.CompSettings.analysisvisualizer_icon;

        public override BoundingBox ClippingBox
        {
            get
            {
                // Until a solve succeeds, the legend adds nothing to the preview bounds.
                if (!_dataReadyForDrawing || _location == Point3d.Unset || _segments == 0)
                    return base.ClippingBox;

                BoundingBox bbox = new BoundingBox();
                Point3d minPt = _location;

                // Extends past the bars to cover labels and title; with scale 1 and 4 segments the
                // far corner is location + (6, 5, 0), then inflated by 0.5 on every axis.
                Point3d maxPt = _location
                    + new Vector3d(
                        _segmentWidth + 4 * _scale,
                        _segments * _segmentHeight + 1 * _scale,
                        0
                    );

                bbox.Union(minPt);
                bbox.Union(maxPt);
                bbox.Inflate(0.5 * _scale);

                return bbox.IsValid ? bbox : base.ClippingBox;
            }
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("Analysis Report", "R", "The complete report from an analysis component containing metadata and values.", GH_ParamAccess.item);
            pManager.AddTextParameter("Title Override", "T", "Optional: A title to override the one from the report.", GH_ParamAccess.item);
            pManager.AddNumberParameter("Legend Scale", "LS", "A scaling factor for the size of the legend geometry.", GH_ParamAccess.item, 1.0);
            pManager.AddPointParameter("Location", "P", "The anchor point for the legend's location in space.", GH_ParamAccess.item, Point3d.Origin);

            // Report and location stay required, though location still falls back to the origin as
            // its default.
            pManager[1].Optional = true;
            pManager[2].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("Clean Report", "R", "A clean text report without metadata.", GH_ParamAccess.item);
            pManager.AddMeshParameter("Legend Geometry", "G", "The colored mesh rectangles for the legend.", GH_ParamAccess.list);
            pManager.AddTextParameter("Legend Text", "T", "The numerical labels for the legend.", GH_ParamAccess.list);
            pManager.AddPointParameter("Legend Text Location", "L", "The anchor points for the legend text labels.", GH_ParamAccess.list);
            // Hides the label anchor points output from the preview.
            pManager.HideParameter(3);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Reset first so that every early return below leaves nothing drawn.
            _dataReadyForDrawing = false;

            string report = "";
            // A missing or empty report ends the solve silently, with no outputs and no message.
            if (!DA.GetData(0, ref report) || string.IsNullOrEmpty(report)) return;

            string titleOverride = "";
            DA.GetData(1, ref titleOverride);

            double scale = 1.0;
            DA.GetData(2, ref scale);

            Point3d location = Point3d.Origin;
            DA.GetData(3, ref location);

            // Overwrites the stops, unit and report title before any validity check.
            ParseMetadata(report);

            // A gradient band needs two stops, so fewer than two cannot form a legend.
            if (_legendData == null || _legendData.Count < 2)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Could not parse valid legend data from report.");
                return;
            }

            // A blank or whitespace-only override falls back to the report's own title.
            _legendTitle = !string.IsNullOrWhiteSpace(titleOverride) ? titleOverride : _reportTitle;
            _scale = scale;
            _location = location;

            // With scale 2 and 3 stops this gives 2 bands, each 4 wide and 2 high, for a total
            // height of 4.
            _segments = _legendData.Count - 1;
            _segmentHeight = 1.0 * _scale;
            _segmentWidth = 2.0 * _scale;
            _dataReadyForDrawing = true;

            string cleanReport = ExtractCleanReport(report);

            // Generate legend geometry
            var meshes = new List<Mesh>();
            // Band i runs from y = i*height to (i+1)*height. Its bottom vertices take stop i's
            // colour and its top vertices take stop i+1's, so the mesh blends between them.
            // Vertices are listed counter-clockwise seen from +Z.
            for (int i = 0; i < _segments; i++)
            {
                var c1 = _legendData[i].Color;
                var c2 = _legendData[i + 1].Color;
                var p1 = location + new Point3d(0, i * _segmentHeight, 0);
                var p2 = location + new Point3d(_segmentWidth, i * _segmentHeight, 0);
                var p3 = location + new Point3d(_segmentWidth, (i + 1) * _segmentHeight, 0);
                var p4 = location + new Point3d(0, (i + 1) * _segmentHeight, 0);

                var m = new Mesh();
                m.Vertices.Add(p1); m.Vertices.Add(p2); m.Vertices.Add(p3); m.Vertices.Add(p4);
                m.Faces.AddFace(0, 1, 2, 3);
                m.VertexColors.Add(c1); m.VertexColors.Add(c1); m.VertexColors.Add(c2); m.VertexColors.Add(c2);
                meshes.Add(m);
            }

            var texts = new List<string>();
            var textLocations = new List<Point3d>();
            // One label per stop, level with its band edge and 0.3*scale right of the bars,
            // written with two decimals in the current culture's format.
            for (int i = 0; i < _legendData.Count; i++)
            {
                texts.Add($"{_legendData[i].Value:F2}");
                textLocations.Add(location + new Point3d(_segmentWidth + 0.3 * _scale, i * _segmentHeight, 0));
            }

            DA.SetData(0, cleanReport);
            DA.SetDataList(1, meshes);
            DA.SetDataList(2, texts);
            DA.SetDataList(3, textLocations);
        }

        public override void DrawViewportWires(IGH_PreviewArgs args)
        {
            // Draws only the title, ticks and labels as viewport text; the coloured bands are not
            // drawn here.
            if (Locked || !_dataReadyForDrawing)
                return;

            // The unit, when present, is appended in parentheses, as in Title (unit).
            string title = string.IsNullOrWhiteSpace(_legendUnit)
                ? _legendTitle
                : $"{_legendTitle} ({_legendUnit})";

            double titleHeight = 0.45 * _scale;
            // Title bottom sits 0.5*scale above the top of the bars; with 4 segments at scale 1
            // that is y = 4.5.
            Point3d titleLocation = _location + new Vector3d(0, _segments * _segmentHeight + 0.5 * _scale, 0);
            var title3d = new Text3d(title, new Plane(titleLocation, Vector3d.ZAxis), titleHeight)
            {
                HorizontalAlignment = TextHorizontalAlignment.Left,
                VerticalAlignment = TextVerticalAlignment.Bottom
            };
            args.Display.Draw3dText(title3d, Color.Black);

            double textHeight = 0.35 * _scale;
            for (int i = 0; i < _legendData.Count; i++)
            {
                var p_tick = _location + new Vector3d(0, i * _segmentHeight, 0);
                // Ticks run from the left edge of the bars to 0.2*scale past their right edge,
                // leaving a 0.1*scale gap before the label anchor.
                var p_tick_end = _location + new Vector3d(_segmentWidth + 0.2 * _scale, i * _segmentHeight, 0);
                args.Display.DrawLine(p_tick, p_tick_end, Color.Black, 1);

                string text = $"{_legendData[i].Value:F2}";
                Point3d textLocation = _location + new Point3d(_segmentWidth + 0.3 * _scale, i * _segmentHeight, 0);
                var text3d = new Text3d(text, new Plane(textLocation, Vector3d.ZAxis), textHeight)
                {
                    HorizontalAlignment = TextHorizontalAlignment.Left,
                    VerticalAlignment = TextVerticalAlignment.Middle
                };
                args.Display.Draw3dText(text3d, Color.Black);
            }
        }

        /// <summary>
        /// Reads only the key=value lines after the start marker and stops at the end marker; if
        /// the end marker never appears, everything after the start is read. Keys are
        /// case-insensitive and values split at the first '=', so values may contain '='. A
        /// repeated TITLE or UNIT keeps the last value, while repeated LEGEND_DATA lines append
        /// more stops.
        /// </summary>
        private void ParseMetadata(string report)
        {
            _legendData.Clear();
            _legendUnit = "";
            _reportTitle = "";

            // Splitting on both CR and LF with empty entries removed handles CRLF line endings and
            // blank lines alike.
            var lines = report.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            bool inMetadata = false;
            foreach (var line in lines)
            {
                string trimmedLine = line.Trim();
                if (trimmedLine == "### ANALYSIS_METADATA ###") { inMetadata = true; continue; }
                if (trimmedLine == "### END_METADATA ###") break;
                if (inMetadata && trimmedLine.Contains("="))
                {
                    var parts = trimmedLine.Split(new[] { '=' }, 2);
                    if (parts.Length == 2)
                    {
                        string key = parts[0].Trim().ToUpperInvariant();
                        string value = parts[1].Trim();
                        switch (key)
                        {
                            case "TITLE": _reportTitle = value; break;
                            case "UNIT": _legendUnit = value; break;
                            case "LEGEND_DATA":
                                // Expects entries shaped like value,r;g;b separated by '|'. The
                                // value is parsed with the invariant culture, so '.' is the
                                // decimal separator. Malformed entries, and colour components
                                // outside 0 to 255, are skipped silently, and stops keep the order
                                // they appear in.
                                var legendPairs = value.Split('|');
                                foreach (var pair in legendPairs)
                                {
                                    // For example, 0.5,255;0;0 becomes value 0.5 in red. Because
                                    // ',' separates value from colour, a value with a comma
                                    // decimal separator fails the length check.
                                    var valueAndColor = pair.Split(',');
                                    if (valueAndColor.Length == 2 && double.TryParse(valueAndColor[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double legendValue))
                                    {
                                        var rgb = valueAndColor[1].Split(';');
                                        if (rgb.Length == 3 && int.TryParse(rgb[0], out int r) && int.TryParse(rgb[1], out int g) && int.TryParse(rgb[2], out int b)
                                            && r >= 0 && r <= 255 && g >= 0 && g <= 255 && b >= 0 && b <= 255)
                                        {
                                            _legendData.Add(new LegendPoint { Value = legendValue, Color = Color.FromArgb(r, g, b) });
                                        }
                                    }
                                }
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Keeps only the lines after an end-marker line and drops everything before it, so a
        /// report without that marker yields an empty string. Later marker lines are skipped too.
        /// Lines split on LF only, so CR characters inside the text remain; only the joined
        /// result's outer whitespace is trimmed.
        /// </summary>
        private string ExtractCleanReport(string fullReport)
        {
            var lines = fullReport.Split('\n');
            var cleanLines = new List<string>();
            bool afterMetadata = false;
            foreach (var line in lines)
            {
                if (line.Trim() == "### END_METADATA ###") { afterMetadata = true; continue; }
                if (afterMetadata) { cleanLines.Add(line); }
            }
            return string.Join("\n", cleanLines).Trim();
        }

        /// <summary>
        /// A single colour stop: the numeric value shown on the label and the colour at that edge
        /// of the gradient.
        /// </summary>
        private class LegendPoint { public double Value { get; set; } public Color Color { get; set; } }
    }
}
