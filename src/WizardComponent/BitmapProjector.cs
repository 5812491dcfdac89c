using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Grasshopper.GUI;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;

namespace WizardComponent
{
    /// <summary>
    /// Grasshopper component that lays an image on a vertex-coloured grid mesh centred on a point
    /// along the source-target line, facing along that line.
    /// </summary>
    public class BitmapProjector : GH_Component
    {
        public BitmapProjector() : base("Image Projector (Bitmap)", "ImgProjBmp", "Projects a bitmap image to a mesh.", "Wizard", "G | Embree Analysis") { }

        public override Guid ComponentGuid => WizardEmbreeUtils.CompSettings.bitmapprojector_guid;
        public override GH_Exposure Exposure => WizardEmbreeUtils.CompSettings.bitmapprojector_exposure;
        protected override System.Drawing.Bitmap Icon => WizardEmbreeUtils.CompSettings.bitmapprojector_icon;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddGenericParameter("Bitmap", "B", "Input bitmap image", GH_ParamAccess.item);
            pManager.AddPointParameter("Source", "S", "Projector source point", GH_ParamAccess.item);
            pManager.AddPointParameter("Target", "T", "Projector target point", GH_ParamAccess.item);
            pManager.AddNumberParameter("Scale", "%", "Scaling percentage for the image", GH_ParamAccess.item, 0.1);
            pManager.AddNumberParameter("Parameter", "t", "Parameter along the source-target line (0.0 to 1.0)", GH_ParamAccess.item, 0.1);
            pManager.AddIntegerParameter("Samples", "S", "Number of samples for both width and height", GH_ParamAccess.item, 100);
            pManager.AddBooleanParameter("Mirror", "M", "Mirror the image", GH_ParamAccess.item, false);
            pManager.AddNumberParameter("Rotation", "R", "Rotation angle in degrees", GH_ParamAccess.item, 0.0);

            // Make Samples, Mirror and Rotation optional
            pManager[5].Optional = true;
            pManager[6].Optional = true;
            pManager[7].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddMeshParameter("Image Mesh", "M", "A mesh representation of the image", GH_ParamAccess.item);
            pManager.AddPointParameter("Points", "V", "Vertices of the mesh", GH_ParamAccess.list);
            pManager.AddColourParameter("Colors", "C", "Colors of the mesh vertices", GH_ParamAccess.list);
            pManager.AddLineParameter("Projector Lines", "L", "Lines from source to mesh corners", GH_ParamAccess.list);
            pManager.AddTextParameter("Info", "I", "Bitmap information", GH_ParamAccess.item);

            // Hide Points output (1) by default
            pManager.HideParameter(1);
        }

        /// <summary>
        /// Source and target are required; every other input falls back to its registered default
        /// when nothing is connected.
        /// </summary>
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            // Inputs
            object inputObject = null;
            Point3d source = Point3d.Unset;
            Point3d target = Point3d.Unset;
            double scalePercent = 0.1;
            double paramT = 0.1;
            int samples = 100;
            bool mirror = false;
            double rotation = 0.0;

            if (!DA.GetData(0, ref inputObject)) return;
            if (!DA.GetData(1, ref source)) return;
            if (!DA.GetData(2, ref target)) return;

            // Optional inputs
            DA.GetData(3, ref scalePercent);
            DA.GetData(4, ref paramT);
            DA.GetData(5, ref samples);
            DA.GetData(6, ref mirror);
            DA.GetData(7, ref rotation);

            // Extract Bitmap from various input types
            Bitmap inputBitmap = ExtractBitmap(inputObject);
            if (inputBitmap == null)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Invalid bitmap input. Expected System.Drawing.Bitmap or compatible type.");
                return;
            }

            Bitmap bitmapClone = null;
            GH_MemoryBitmap memoryBitmap = null;
            try
            {
                // Work with a clone to avoid modifying the input
                bitmapClone = new Bitmap(inputBitmap);

                // Determine samples: use the samples value for both width and height
                // If samples is 0 or less, use the actual bitmap size
                int sampleWidth, sampleHeight;

                // Samples of 1 would give a zero denominator in the normalised grid coordinates
                // below, so at least 2 per side are taken for a usable mesh.
                if (samples > 0)
                {
                    // Use the specified samples for both width and height
                    sampleWidth = Math.Max(2, samples);
                    sampleHeight = Math.Max(2, samples);
                }
                else
                {
                    // Use actual bitmap dimensions
                    sampleWidth = bitmapClone.Width;
                    sampleHeight = bitmapClone.Height;
                }

                // Calculate direction vector and plane for the image
                Line projectionLine = new Line(source, target);
                // paramT is not clamped, so values outside 0 to 1 place the image beyond the
                // source or the target.
                Point3d projectionPoint = projectionLine.PointAt(paramT);
                Vector3d direction = projectionLine.Direction;
                Vector3d referenceAxis = Vector3d.ZAxis;

                // If the direction is near-parallel to Z, use Y for cross product
                if (Math.Abs(direction * Vector3d.ZAxis) > 0.99 * direction.Length)
                {
                    referenceAxis = Vector3d.YAxis;
                }

                // Create a plane at the projection point
                Vector3d xAxis = Vector3d.CrossProduct(referenceAxis, direction);
                xAxis.Unitize();
                Vector3d yAxis = Vector3d.CrossProduct(direction, xAxis);
                yAxis.Unitize();
                // Plane X is yAxis and plane Y is -xAxis, a quarter turn of the basis; the plane
                // normal is yAxis × -xAxis, which is parallel to the direction.
                Plane imagePlane = new Plane(projectionPoint, yAxis, -xAxis);

                // Apply rotation if needed
                if (rotation != 0)
                {
                    double radians = Rhino.RhinoMath.ToRadians(rotation);
                    // The rotation is about the plane's own normal through the projection point,
                    // so the image spins in place.
                    imagePlane.Rotate(radians, imagePlane.ZAxis, imagePlane.Origin);
                }

                // Calculate image size in world units
                double scaleFactor = scalePercent / 1000.0; // Convert percentage to actual scale factor
                // World size follows the original pixel dimensions, not the sample count, so
                // resampling changes resolution but not extent.
                double imageLeft = -0.5 * bitmapClone.Width * scaleFactor;
                double imageRight = 0.5 * bitmapClone.Width * scaleFactor;
                double imageBottom = -0.5 * bitmapClone.Height * scaleFactor;
                double imageTop = 0.5 * bitmapClone.Height * scaleFactor;

                // Handle mirroring
                if (mirror)
                {
                    // Negating both ends reverses the X interval, so X parameters map right to
                    // left and the image flips horizontally.
                    imageLeft = -imageLeft;
                    imageRight = -imageRight;
                }

                // Create a rectangle representing the image on the plane
                Rectangle3d imageRect = new Rectangle3d(
                    imagePlane,
                    new Interval(imageLeft, imageRight),
                    new Interval(imageBottom, imageTop)
                );

                // Check if bitmap pixel format is supported
                bool unsupportedFormat = false;
                // Any format outside these three forces a conversion to 24bpp even when no resize
                // is needed.
                switch (bitmapClone.PixelFormat)
                {
                    case PixelFormat.Format32bppArgb:
                    case PixelFormat.Format32bppRgb:
                    case PixelFormat.Format24bppRgb:
                        // These formats are supported
                        break;
                    default:
                        unsupportedFormat = true;
                        break;
                }

                // Convert to supported format if needed or resize if necessary
                if (unsupportedFormat ||
                    (bitmapClone.Width != sampleWidth || bitmapClone.Height != sampleHeight))
                {
                    // Resizing to samples × samples ignores the aspect ratio, so the pixel grid
                    // matches the vertex grid one to one.
                    Bitmap resized = GH_IconTable.ResizeImage(
                        bitmapClone,
                        new Size(sampleWidth, sampleHeight),
                        System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic,
                        PixelFormat.Format24bppRgb
                    );
                    // The replaced clone is disposed here, so that only the bitmap in use is
                    // disposed in the finally block.
                    bitmapClone.Dispose();
                    bitmapClone = resized;
                }

                // Create memory bitmap for accessing pixel colors
                memoryBitmap = new GH_MemoryBitmap(bitmapClone, System.Drawing.Drawing2D.WrapMode.Clamp);

                // Create mesh and generate vertex colors
                Mesh imageMesh = new Mesh();
                List<Point3d> pointsList = new List<Point3d>(sampleWidth * sampleHeight);
                List<Color> colorsList = new List<Color>(sampleWidth * sampleHeight);

                // Generate mesh vertices and colors
                for (int y = 0; y < sampleHeight; y++)
                {
                    // The Y parameter is inverted because bitmap rows run top-down while the
                    // rectangle's Y runs bottom-up; with 3 rows, y = 0, 1, 2 gives 1.0, 0.5, 0.0.
                    double normalizedY = 1.0 - (double)y / (sampleHeight - 1);
                    for (int x = 0; x < sampleWidth; x++)
                    {
                        double normalizedX = (double)x / (sampleWidth - 1);

                        // Get point on the plane
                        Point3d planePoint = imageRect.PointAt(normalizedX, normalizedY);

                        // Add to mesh
                        imageMesh.Vertices.Add(planePoint);
                        pointsList.Add(planePoint);

                        // Get color at the sampled position
                        Color pixelColor = memoryBitmap.Colour(x, y);
                        imageMesh.VertexColors.Add(pixelColor);
                        colorsList.Add(pixelColor);
                    }
                }

                // Create mesh faces
                for (int y = 0; y < sampleHeight - 1; y++)
                {
                    for (int x = 0; x < sampleWidth - 1; x++)
                    {
                        // With a width of 4, the quad at (1, 2) uses vertices 9, 10, 14 and 13.
                        int topLeft = x + (y * sampleWidth);
                        int topRight = topLeft + 1;
                        int bottomLeft = topLeft + sampleWidth;
                        int bottomRight = bottomLeft + 1;

                        imageMesh.Faces.AddFace(topLeft, topRight, bottomRight, bottomLeft);
                    }
                }

                // Create lines from source to mesh corners
                List<Line> projectorLines = new List<Line>
                {
                    new Line(source, imageRect.Corner(0)),
                    new Line(source, imageRect.Corner(1)),
                    new Line(source, imageRect.Corner(2)),
                    new Line(source, imageRect.Corner(3)),
                    projectionLine // Include the original source-target line
                };

                // Info reports the input bitmap, not the resampled clone, so it shows the original
                // size and format.
                string info = $"Size: {inputBitmap.Width}x{inputBitmap.Height}, Format: {inputBitmap.PixelFormat}, Samples: {sampleWidth}x{sampleHeight}";

                // Set outputs
                DA.SetData(0, imageMesh);
                DA.SetDataList(1, pointsList);
                DA.SetDataList(2, colorsList);
                DA.SetDataList(3, projectorLines);
                DA.SetData(4, info);
            }
            catch (Exception ex)
            {
                // Any failure reports an error and sets no outputs; the finally block still frees
                // both bitmaps.
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Error while processing bitmap: {ex.Message}");
            }
            finally
            {
                // The memory bitmap is released before the clone it wraps is disposed; false skips
                // writing pixels back.
                memoryBitmap?.Release(false);
                bitmapClone?.Dispose();
            }
        }

        /// <summary>
        /// Extracts a Bitmap from various input types (Image, Bitmap, IGH_Goo, etc.)
        /// </summary>
        private Bitmap ExtractBitmap(object input)
        {
            if (input == null) return null;
            
            // Case 1: Direct Bitmap
            if (input is Bitmap bitmap)
                return bitmap;
                
            // Case 2: Image (parent class of Bitmap)
            if (input is Image image && !(image is Bitmap))
                return new Bitmap(image);
                
            // Case 3: GH_Goo wrapper
            if (input is IGH_Goo goo)
            {
                // Try to cast directly to bitmap
                if (goo.CastTo<Bitmap>(out Bitmap result))
                    return result;
                    
                // Try to extract from script variable if available
                object scriptObj = goo.ScriptVariable();
                if (scriptObj is Bitmap bmp)
                    return bmp;
                if (scriptObj is Image img && !(img is Bitmap))
                    return new Bitmap(img);
            }
            
            return null;
        }

        /// <summary>
        /// Additional context menu elements for improved user experience
        /// </summary>
        public override void AppendAdditionalMenuItems(System.Windows.Forms.ToolStripDropDown menu)
        {
            // The disabled item is informational only and cannot be clicked.
            base.AppendAdditionalMenuItems(menu);
            
            // Add informational menu item about supported types
            var item = menu.Items.Add("Accepted bitmap types: System.Drawing.Bitmap, System.Drawing.Image");
            item.Enabled = false;
        }
    }
}
