/*
 * Runs the projection and ray-casting components end to end: each test builds a component with
 * Make, fills its inputs with small meshes from Scenes, runs it and reads its outputs by index.
 * Many tests keep one component and run it several times, after RemovedFromDocument or after
 * changing inputs, so each run must reflect the current inputs and not an earlier scene. Floor and
 * FloorAnd give targets whose counts and bounding box stay the same while the geometry changes, so
 * only a real rebuild passes. The two image tests share Projector and AssertImageMesh, which holds
 * BitmapProjector and ImageProjector to the same placement and colours for one 4x3 bitmap.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using WizardComponent;
using Xunit;

namespace WizardEmbreeUtils.Tests
{
    public class ProjectionTests
    {
        /// <summary>A new component with the given inputs by index (arrays as lists, null left empty).</summary>
        static T Make<T>(params object[] inputs) where T : GH_Component, new()
        {
            var component = new T();
            // Arrays match IList and so become list inputs, but a string does not implement IList,
            // so a file path is set as a single item.
            for (int i = 0; i < inputs.Length; i++)
                if (inputs[i] is IList list) component.SetInputList(i, list);
                else if (inputs[i] != null) component.SetInput(i, inputs[i]);
            return component;
        }

        /// <summary>
        /// The floor spans y from -5 to 5 and x from -5 to x1 at z = 0; Floor(1) stops at x = 1, so
        /// part of a projection can miss it.
        /// </summary>
        static Mesh Floor(double x1 = 5) => Scenes.Quad(new Point3d(-5, -5, 0), new Point3d(x1, -5, 0), new Point3d(x1, 5, 0), new Point3d(-5, 5, 0));
        /// <summary>The floor and, in the same mesh, a square from (x0, x0) to (x1, x1) at height 1.</summary>
        static Mesh FloorAnd(double x0, double x1)
        {
            var mesh = Floor();
            // Appending keeps a single mesh. FloorAnd(-3, 3) and FloorAnd(-5, -4) have the same
            // vertex count, face count and bounding box (x and y -5 to 5, z 0 to 1), so a
            // component can only tell them apart by the geometry itself.
            mesh.Append(Scenes.Quad(new Point3d(x0, x0, 1), new Point3d(x1, x0, 1), new Point3d(x1, x1, 1), new Point3d(x0, x1, 1)));
            return mesh;
        }

        static Mesh Square(double z) => Scenes.Quad(new Point3d(-1, -1, z), new Point3d(1, -1, z), new Point3d(1, 1, z), new Point3d(-1, 1, z));
        /// <summary>
        /// From Above at z = 10, a point at z = 5 is halfway to the floor, so its ray lands at
        /// twice that point's x and y: (1, -1, 5) lands at (2, -2, 0).
        /// </summary>
        static readonly Point3d Above = new Point3d(0, 0, 10), O = Point3d.Origin;
        /// <summary>
        /// Red and green encode the column and row (x 0 to 3 gives red 0 to 180, y 0 to 2 gives
        /// green 0 to 200) at full alpha, so a colour read back shows which pixel it came from.
        /// </summary>
        static Color Pixel(int x, int y) => Color.FromArgb(255, 60 * x, 100 * y, 7);

        static Bitmap Image4x3()
        {
            // new Bitmap(width, height) uses Format32bppArgb, which is the format the info string
            // later reports.
            var bmp = new Bitmap(4, 3);
            for (int y = 0; y < 3; y++)
                for (int x = 0; x < 4; x++) bmp.SetPixel(x, y, Pixel(x, y));
            return bmp;
        }

        [Fact]
        public void LightBeamRendererLightsADiscUnderTheGlass()
        {
            var far = Scenes.Quad(new Point3d(10, 0, 0), new Point3d(11, 0, 0), new Point3d(11, 1, 0), new Point3d(10, 1, 0));
            // Input 0 holds the glass box (z 2 to 2.5 over the centre), input 1 holds the 8 by 8
            // grid at z = 0 and a unit square far away at x 10 to 11, the source (0, 0, 5) points
            // at the origin, input 4 is left unset and input 5 is 3000.
            var beam = Make<Component_LightBeamRenderer>(Scenes.Box(-2, 2, -2, 2, 2, 2.5), new[] { Scenes.Grid(-4, -4, 0, 8), far }, new Point3d(0, 0, 5), O, null, 3000);
            Assert.Empty(Scenes.Run(beam));

            // Output 1 is a tree with one branch of vertex values for each receiver, in receiver
            // order.
            var tree = beam.OutputTree(1);
            Assert.Equal(2, tree.Paths.Count);
            var floor = tree.Branch(tree.Paths[0]).Select(g => ((GH_Number)g).Value).ToList();
            Assert.True(floor[40] > 100);             // the centre vertex
            Assert.Equal(0, floor[0]);                // a far corner
            Assert.All(tree.Branch(tree.Paths[1]), g => Assert.Equal(0, ((GH_Number)g).Value));
            var meshes = beam.Output<Mesh>(0);
            Assert.Equal(2, meshes.Count);
            // Colours follow the values: the unlit corner is black, and the lit centre has red at
            // its maximum of 255.
            Assert.Equal(Color.FromArgb(0, 0, 0), meshes[0].VertexColors[0]);
            Assert.Equal(255, meshes[0].VertexColors[40].R);
            Assert.Contains("TITLE=Light Beam Illumination", beam.Output<string>(2).Single());

            // Removed, then restored by undo: the component builds a new device and scene.
            beam.RemovedFromDocument(null);
            Assert.Empty(Scenes.Run(beam));
            // Output<double>(1) flattens the tree with the grid's branch first, so index 40 is
            // still the grid's centre.
            Assert.True(beam.Output<double>(1)[40] > 100);

            // An empty receiver is skipped; the others are coloured and valued under their own paths.
            beam.SetInputList(1, new object[] { Scenes.Grid(-4, -4, 0, 8), null, far });
            Assert.Empty(Scenes.Run(beam));
            // Two meshes, not three, show that the null produced no output of its own and did not
            // shift the grid out of first place.
            Assert.Equal(2, beam.Output<Mesh>(0).Count);
            Assert.True(beam.Output<double>(1)[40] > 100);

            // A small receiver moved within the others' extent (same counts and box) is seen: it now shades the centre.
            beam.SetInputList(1, new[] { Scenes.Grid(-4, -4, 0, 8), Scenes.Quad(new Point3d(3, 3, 1), new Point3d(4, 3, 1), new Point3d(4, 4, 1), new Point3d(3, 4, 1)) });
            Assert.Empty(Scenes.Run(beam));
            // The square at (3 to 4, 3 to 4, z = 1) is off the beam's axis, so the centre stays
            // lit.
            Assert.True(beam.Output<double>(1)[40] > 100);
            beam.SetInputList(1, new[] { Scenes.Grid(-4, -4, 0, 8), Scenes.Quad(new Point3d(-0.5, -0.5, 1), new Point3d(0.5, -0.5, 1), new Point3d(0.5, 0.5, 1), new Point3d(-0.5, 0.5, 1)) });
            Assert.Empty(Scenes.Run(beam));
            // The same square recentred on (0, 0) lies between the glass and the centre vertex, so
            // the centre reads 0. A result left over from the previous scene would still read
            // above 100.
            Assert.Equal(0, beam.Output<double>(1)[40]);

            // The glass given as a receiver instead (the same meshes in the same order) is seen: it now shades the floor.
            beam.SetInputList(1, new[] { Scenes.Grid(-4, -4, 0, 8), far });
            // This run restores the plain receivers, so the next run changes only which input
            // holds the box.
            Assert.Empty(Scenes.Run(beam));
            // With no glass in input 0 and the box appended as the last receiver, the centre goes
            // dark, so the box now blocks the light instead of passing it.
            beam.SetInputList(0, new Mesh[0]);
            beam.SetInputList(1, new[] { Scenes.Grid(-4, -4, 0, 8), far, Scenes.Box(-2, 2, -2, 2, 2, 2.5) });
            Assert.Empty(Scenes.Run(beam));
            Assert.Equal(0, beam.Output<double>(1)[40]);
        }

        [Fact]
        public void LightBeamRendererEndsQuietlyWhenSourceIsTarget()
        {
            // Source and target are the same point, so the beam has no direction. The run must
            // finish with no messages and both outputs empty.
            var beam = Make<Component_LightBeamRenderer>(null, Scenes.Grid(-1, -1, 0, 2), O, O);
            Assert.Empty(Scenes.Run(beam));
            Assert.Empty(beam.Output<Mesh>(0));
            Assert.Empty(beam.Output<double>(1));
        }

        [Fact]
        public void LightBeamRendererWithoutGlassAndColourIsGrey()
        {
            var beam = Make<Component_LightBeamRenderer>(null, Scenes.Grid(-2, -2, 0, 4), new Point3d(0, 0, 5), O, null, 500);
            // Input 10 is set to false and there is no glass; together these leave every vertex
            // with equal red, green and blue.
            beam.SetInput(10, false);
            Assert.Empty(Scenes.Run(beam));
            var mesh = beam.Output<Mesh>(0).Single();
            // Grid(-2, -2, 0, 4) has 5 by 5 = 25 vertices, so index 12 is the centre, straight
            // under the light.
            Assert.True(mesh.VertexColors[12].R > 0);
            Assert.All(Enumerable.Range(0, 25).Select(i => mesh.VertexColors[i]), c => Assert.True(c.R == c.G && c.G == c.B));
        }

        /// <summary>
        /// The glass is a 2 by 2 by 1 box from z 2 to 3 over a 10 by 10 floor at z = 0. Photons
        /// start at (0, 0, 5) along direction, and input 4 takes the ray count.
        /// </summary>
        static PhysicallyBasedCaustics Caustics(Vector3d direction, int rays) =>
            Make<PhysicallyBasedCaustics>(Scenes.Box(-1, 1, -1, 1, 2, 3), Floor(), new Point3d(0, 0, 5), direction, rays);

        [Fact]
        public void CausticsRefractThroughTheGlassBox()
        {
            var caustics = Caustics(new Vector3d(0.3, 0, -1), 500);
            Assert.Empty(Scenes.Run(caustics));
            var hits = caustics.Output<PointCloud>(0).Single().GetPoints();
            Assert.InRange(hits.Length, 400, 500);
            // Most photons go straight through both faces (1.50 to 1.54 in by their hue, 1.0 out) and leave parallel to how
            // they came: x = 1.395 at 1.50, and 1.3899 at 1.54.
            Assert.True(hits.Count(p => p.DistanceTo(new Point3d(1.395, 0, 0)) < 0.005) > 400);
            // 1.3925 lies midway between the two ends of the hue range, and the spread of 0.004 to
            // 0.006 brackets 1.395 - 1.3899 = 0.0051, so the hues really land apart.
            var straight = hits.Where(p => p.DistanceTo(new Point3d(1.3925, 0, 0)) < 0.004).ToList();
            Assert.InRange(straight.Max(p => p.X) - straight.Min(p => p.X), 0.004, 0.006);
            var paths = caustics.Output<PolylineCurve>(1);
            // There is one path for every one of the 500 rays, whatever the number of floor hits.
            Assert.Equal(500, paths.Count);
            // The 4 points are the start, the entry at z = 3, the exit at z = 2 (index 2) and the
            // landing on the floor.
            Assert.Contains(paths, p => p.PointCount == 4 && Math.Abs(p.Point(2).Z - 2) < 1e-5);
            Assert.Contains("500 rays traced", caustics.Output<string>(2).Single());

            caustics = Caustics(new Vector3d(0, 0, -1), 200);
            Assert.Empty(Scenes.Run(caustics));
            hits = caustics.Output<PointCloud>(0).Single().GetPoints();
            Assert.InRange(hits.Length, 160, 200);
            // Straight down, every photon meets both faces head on and is not bent, so it lands
            // within 1e-4 of the origin whatever its hue.
            Assert.All(hits, p => Assert.True(p.DistanceTo(O) < 1e-4));
            // Absorption 0.1 over the glass's 1 unit leaves e^-0.1 of the light: 255 * 0.905 = 230.
            Assert.True(caustics.Output<PointCloud>(0).Single().GetColors().Count(c => Math.Max(c.R, Math.Max(c.G, c.B)) == 230) > 150);

            // Removed, then restored by undo: the component builds a new device and scenes.
            caustics.RemovedFromDocument(null);
            Assert.Empty(Scenes.Run(caustics));
            Assert.InRange(caustics.Output<PointCloud>(0).Single().Count, 160, 200);
        }

        [Fact]
        public void CausticsReflectTotallyInsideTheGlassAndLeaveThroughTheBottom()
        {
            // Entering the top at x = 0.6 at 60 degrees, photons meet the side x = 1 beyond the critical angle,
            // reflect inside the glass, leave through the bottom parallel to how they came and land at x = -2.771
            // (at 1.50, without dispersion).
            var caustics = Caustics(new Vector3d(Math.Sqrt(3), 0, -1), 200);
            // The start is moved back so that the photon reaches the top face z = 3 at x = 0.6: a
            // 2-unit drop along (√3, 0, -1) moves it 2√3 in x. Inputs 5 and 7 then set the single
            // index 1.5 and no dispersion.
            caustics.SetInput(2, new Point3d(0.6 - 2 * Math.Sqrt(3), 0, 5));
            caustics.SetInput(5, 1.5);
            caustics.SetInput(7, 0.0);
            Assert.Empty(Scenes.Run(caustics));
            var hits = caustics.Output<PointCloud>(0).Single().GetPoints();
            // Trace: inside the glass the slope is 0.707, so the side x = 1 is met at z = 2.434 at
            // 54.7 degrees, beyond the 41.8-degree critical angle. The reflected photon leaves the
            // bottom at x = 0.693 and falls 2 units at -√3 per unit to -2.771.
            Assert.True(hits.Count(p => p.DistanceTo(new Point3d(-2.7712, 0, 0)) < 0.005) > 150);
        }

        [Fact]
        public void CausticsWithoutGlassOrPathsHitTheFloorStraight()
        {
            var caustics = Caustics(new Vector3d(0.3, 0, -1), 10);
            caustics.SetInputList(0, new Mesh[0]);
            // With no glass and input 9 set to false, output 1 is expected to be empty.
            caustics.SetInput(9, false);
            Assert.Empty(Scenes.Run(caustics));
            var hits = caustics.Output<PointCloud>(0).Single();
            Assert.Equal(10, hits.Count);
            // With no glass the photons are not bent, and a 5-unit drop along (0.3, 0, -1) moves x
            // by 1.5.
            Assert.All(hits.GetPoints(), p => Assert.True(p.DistanceTo(new Point3d(1.5, 0, 0)) < 1e-5));
            Assert.Empty(caustics.Output<Curve>(1));

            // A square moved within its obstacle's extent (same counts and box) is seen: the photons reach the floor again.
            caustics.SetInputList(1, new[] { FloorAnd(-3, 3) });
            Assert.Empty(Scenes.Run(caustics));
            // The square at height 1 spans -3 to 3 and stops the photons after a 4-unit drop: x =
            // 0.3 * 4 = 1.2.
            Assert.All(caustics.Output<PointCloud>(0).Single().GetPoints(), p => Assert.True(p.DistanceTo(new Point3d(1.2, 0, 1)) < 1e-5));
            caustics.SetInputList(1, new[] { FloorAnd(-5, -4) });
            Assert.Empty(Scenes.Run(caustics));
            // The corner square at -5 to -4 is out of the way, so the hits return to (1.5, 0, 0),
            // which proves the previous scene was rebuilt.
            Assert.All(caustics.Output<PointCloud>(0).Single().GetPoints(), p => Assert.True(p.DistanceTo(new Point3d(1.5, 0, 0)) < 1e-5));
        }

        [Fact]
        public void MeshProjectorDoublesTheGridOnTheFloor()
        {
            var grid = Scenes.Grid(-1, -1, 5, 2);
            // Grid(-1, -1, 5, 2) has 3 by 3 = 9 vertices at z = 5. Red 20 * i tags source vertex
            // i, so output vertices can be matched to their sources in whatever order the output
            // uses.
            for (int i = 0; i < 9; i++) grid.VertexColors.Add(Color.FromArgb(20 * i, 0, 0));
            var projector = Make<Component_MeshProjector>(grid, Floor(), Above);
            Assert.Empty(Scenes.Run(projector));

            var mesh = projector.Output<Mesh>(0).Single();
            Assert.Equal(9, mesh.Vertices.Count);
            Assert.Equal(4, mesh.Faces.Count);
            for (int i = 0; i < 9; i++)
            {
                Point3d source = grid.Vertices[mesh.VertexColors[i].R / 20];    // found by its colour
                // The hits land at twice each source's x and y on the floor at z = 0.
                Assert.Equal(new Point3d(2 * source.X, 2 * source.Y, 0), (Point3d)mesh.Vertices[i]);
            }

            // Removed, then restored by undo: the component builds a new device and scene.
            projector.RemovedFromDocument(null);
            Assert.Empty(Scenes.Run(projector));
            Assert.Equal(mesh.Vertices.ToPoint3dArray(), projector.Output<Mesh>(0).Single().Vertices.ToPoint3dArray());

            // An empty target is skipped, as the scene's build loop means.
            projector.SetInputList(1, new object[] { null, Floor() });
            Assert.Empty(Scenes.Run(projector));
            Assert.Equal(mesh.Vertices.ToPoint3dArray(), projector.Output<Mesh>(0).Single().Vertices.ToPoint3dArray());

            // A square moved within its target's extent (same counts and box) is seen: the grid lands on the floor again.
            projector.SetInputList(1, new[] { FloorAnd(-3, 3) });
            Assert.Empty(Scenes.Run(projector));
            // The grid lands within -1.8 to 1.8 on a plane at z = 1, inside the square at -3 to 3,
            // so every vertex sits at z = 1.
            Assert.All(projector.Output<Mesh>(0).Single().Vertices, v => Assert.Equal(1, v.Z, 5));
            projector.SetInputList(1, new[] { FloorAnd(-5, -4) });
            Assert.Empty(Scenes.Run(projector));
            // The corner square leaves the grid's rays clear, so the result matches the first run
            // on the bare floor.
            Assert.Equal(mesh.Vertices.ToPoint3dArray(), projector.Output<Mesh>(0).Single().Vertices.ToPoint3dArray());
        }

        [Fact]
        public void MeshProjectorDropsFacesWithAMissedCorner()
        {
            // Floor(1) ends at x = 1, so the grid column that would land at x = 2 misses. Its
            // three vertices are dropped, and so are the two faces that touch that column, which
            // leaves 6 vertices and 2 faces.
            var projector = Make<Component_MeshProjector>(Scenes.Grid(-1, -1, 5, 2), Floor(1), Above);
            Assert.Empty(Scenes.Run(projector));
            var mesh = projector.Output<Mesh>(0).Single();
            Assert.Equal(2, mesh.Faces.Count);
            Assert.Equal(6, mesh.Vertices.Count);
        }

        [Fact]
        public void PerspectiveProjectMapsMeshBrepAndSubD()
        {
            var brep = Brep.CreateFromCornerPoints(new Point3d(-1, -1, 5), new Point3d(1, -1, 5), new Point3d(1, 1, 5), new Point3d(-1, 1, 5), 0.001);
            // Input 0 gets a list of four items: a mesh, a Brep, a SubD and the number 3.0. Only
            // three meshes come out, so the number produces none.
            var project = Make<Component_MeshPerspectiveProjectEmbree>(new object[] { Square(5), brep, SubD.CreateFromMesh(Square(5)), 3.0 }, Floor());
            Assert.Empty(Scenes.Run(project));

            var meshes = project.Output<Mesh>(0);
            Assert.Equal(3, meshes.Count);
            // Each source is the 2 by 2 square at z = 5, so its projection from Above spans -2 to
            // 2 on the floor.
            foreach (var box in meshes.Select(m => m.GetBoundingBox(true)))
            {
                Assert.True(box.Min.DistanceTo(new Point3d(-2, -2, 0)) < 1e-5);
                Assert.True(box.Max.DistanceTo(new Point3d(2, 2, 0)) < 1e-5);
            }
            Assert.Contains("3 meshes projected", project.Output<string>(1).Single());

            // A square moved within the target's extent (same counts and box) is seen: the meshes land on it.
            project.SetInput(1, FloorAnd(-5, -4));
            // This run on the corner square comes first, so the next run differs only in where the
            // square lies.
            Assert.Empty(Scenes.Run(project));
            project.SetInput(1, FloorAnd(-3, 3));
            Assert.Empty(Scenes.Run(project));
            Assert.All(project.Output<Mesh>(0), m => Assert.All(m.Vertices, v => Assert.Equal(1, v.Z, 5)));

            // With input 3 at 5.0 the run still reports no messages but outputs no mesh.
            project.SetInput(3, 5.0);
            Assert.Empty(Scenes.Run(project));
            Assert.Empty(project.Output<Mesh>(0));
        }

        [Fact]
        public void PerspectiveProjectRefusesAMissingTargetAndDropsDownwardFaces()
        {
            var project = Make<Component_MeshPerspectiveProjectEmbree>(Square(5));
            // With no target, the run stops with only this message and outputs no mesh.
            Assert.Equal(new[] { "Invalid target mesh" }, Scenes.Run(project));
            Assert.Empty(project.Output<Mesh>(0));

            // These corners run clockwise seen from above, so the face normal points down, and the
            // projection outputs nothing for it.
            project.SetInput(0, Scenes.Quad(new Point3d(-1, -1, 5), new Point3d(-1, 1, 5), new Point3d(1, 1, 5), new Point3d(1, -1, 5)));
            project.SetInput(1, Floor());
            Assert.Empty(Scenes.Run(project));
            Assert.Empty(project.Output<Mesh>(0));
        }

        [Fact]
        public void ProjectedRayColliderHitsOncePerPoint()
        {
            // The 9 grid points at z = 5, plus one point at z = 20 above the eye at z = 10, whose
            // ray goes up and misses. All 10 rays are cast, but only 9 hit, so hit i still matches
            // points[i].
            var points = Scenes.Grid(-1, -1, 5, 2).Vertices.ToPoint3dArray().Concat(new[] { new Point3d(0, 0, 20) }).ToArray();
            // Input 3 (colours) is left unset and input 4 is true. The colour test below leaves
            // input 4 unset and gets no lines.
            var collider = Make<Component_ProjectedRayCollider>(Floor(), Above, points, null, true);
            Assert.Empty(Scenes.Run(collider));

            var cloud = collider.Output<PointCloud>(0).Single();
            Assert.Equal(9, cloud.Count);
            for (int i = 0; i < 9; i++)
                Assert.True(cloud.GetPoints()[i].DistanceTo(new Point3d(2 * points[i].X, 2 * points[i].Y, 0)) < 1e-5);
            Assert.Equal(9, collider.Output<Line>(1).Count);
            Assert.Contains("10 rays cast", collider.Output<string>(2).Single());

            // Removed, then restored by undo: the component builds a new device and scene.
            collider.RemovedFromDocument(null);
            Assert.Empty(Scenes.Run(collider));
            // The rebuilt scene gives exactly the same hit points as the first run.
            Assert.Equal(cloud.GetPoints(), collider.Output<PointCloud>(0).Single().GetPoints());

            // A square moved within its target's extent (same counts and box) is seen: the rays reach the floor again.
            collider.SetInputList(0, new[] { FloorAnd(-3, 3) });
            Assert.Empty(Scenes.Run(collider));
            // The square at height 1 spans -3 to 3 and catches every ray at z = 1.
            Assert.All(collider.Output<PointCloud>(0).Single().GetPoints(), p => Assert.Equal(1, p.Z, 5));
            collider.SetInputList(0, new[] { FloorAnd(-5, -4) });
            Assert.Empty(Scenes.Run(collider));
            Assert.Equal(cloud.GetPoints(), collider.Output<PointCloud>(0).Single().GetPoints());
        }

        [Fact]
        public void ProjectedRayColliderCyclesColoursAndHidesLines()
        {
            var points = new[] { new Point3d(0, 0, 5), new Point3d(1, 0, 5), new Point3d(2, 0, 5) };
            var collider = Make<Component_ProjectedRayCollider>(Floor(), Above, points, new[] { Color.Red, Color.Blue });
            Assert.Empty(Scenes.Run(collider));
            // Two colours for three points are reused in turn: Red, Blue, Red.
            Assert.Equal(new[] { Color.Red, Color.Blue, Color.Red }, collider.Output<PointCloud>(0).Single().GetColors());
            Assert.Empty(collider.Output<Line>(1));
        }

        /// <summary>From (0,0,0) towards (10,0,0) at t = 0.1, Scale 1000 (a pixel is one unit), Samples 0 (one vertex a pixel).</summary>
        static T Projector<T>(object image) where T : GH_Component, new() => Make<T>(image, O, new Point3d(10, 0, 0), 1000.0, null, 0);

        /// <summary>Solves along the long, nearly level line to (10, 0, 1): the image stands across it, upright.</summary>
        static void AssertImageMesh(GH_Component projector)
        {
            // With the target at (10, 0, 1), the point at t = 0.1 is (1, 0, 0.1). The image is
            // centred there, on the plane normal to the line.
            projector.SetInput(2, new Point3d(10, 0, 1));
            Assert.Empty(Scenes.Run(projector));
            var mesh = projector.Output<Mesh>(0).Single();
            // With samples at 0 there is one vertex per pixel: 4 x 3 = 12 vertices and (4 - 1) x
            // (3 - 1) = 6 quads.
            Assert.Equal(12, mesh.Vertices.Count);
            Assert.Equal(6, mesh.Faces.Count);
            // Each vertex v gives (v - (1, 0, 0.1)) · (10, 0, 1) = 0, so it lies on the plane
            // through the centre normal to the line.
            Assert.All(mesh.Vertices, v => Assert.Equal(0, ((Point3d)v - new Point3d(1, 0, 0.1)) * new Vector3d(10, 0, 1), 5));
            // Plane X runs up the line's vertical (-1, 0, 10), plane Y along -Y; pixel row 0 is the top (plane Y = +1.5).
            var up = new Vector3d(-1, 0, 10);
            up.Unitize();
            // At maps plane coordinates to world space: x runs along the unit up vector, and y
            // runs along -Y from the centre.
            Point3d At(double x, double y) => new Point3d(1, -y, 0.1) + x * up;
            Assert.True(projector.Output<Point3d>(1)[0].DistanceTo(At(-2, 1.5)) < 1e-9);
            for (int i = 0; i < 12; i++)
                Assert.Equal(Pixel(i % 4, i / 4).ToArgb(), mesh.VertexColors[i].ToArgb());
            // Output 2 lists the same colours as the mesh's vertices.
            Assert.Equal(mesh.VertexColors[11], projector.Output<Color>(2)[11]);
            var lines = projector.Output<Line>(3);
            Assert.Equal(5, lines.Count);
            // Only two line ends are pinned: the first line ends at the plane corner (-2, -1.5),
            // and the fifth ends at the target itself.
            Assert.True(lines[0].PointAt(1).DistanceTo(At(-2, -1.5)) < 1e-9);
            Assert.Equal(new Point3d(10, 0, 1), lines[4].PointAt(1));
        }

        [Fact]
        public void BitmapProjectorMakesAColouredMeshOfThePixels()
        {
            var projector = Projector<BitmapProjector>(Image4x3());
            AssertImageMesh(projector);
            Assert.Equal("Size: 4x3, Format: Format32bppArgb, Samples: 4x3", projector.Output<string>(4).Single());
        }

        [Fact]
        public void BitmapProjectorRefusesANumberAndListsTheAcceptedTypes()
        {
            var projector = Projector<BitmapProjector>(3.0);
            // A number in the image slot is refused with this single error, and no mesh is output.
            Assert.Equal(new[] { "Invalid bitmap input. Expected System.Drawing.Bitmap or compatible type." }, Scenes.Run(projector));
            Assert.Empty(projector.Output<Mesh>(0));

            using (var menu = new ToolStripDropDown())
            {
                projector.AppendAdditionalMenuItems(menu);
                var item = menu.Items.Cast<ToolStripItem>().Single();
                Assert.Equal("Accepted bitmap types: System.Drawing.Bitmap, System.Drawing.Image", item.Text);
                // The menu gets one entry, and it is disabled, so it only informs and cannot be
                // clicked.
                Assert.False(item.Enabled);
            }
        }

        [Fact]
        public void BitmapProjectorResamplesMirrorsAndRotates()
        {
            var projector = Projector<BitmapProjector>(Image4x3());
            // Input 5 at 2 reduces the 4x3 pixels to 2x2 samples, so the mesh has 4 vertices.
            // Input 6 is also set to true.
            projector.SetInput(5, 2);
            projector.SetInput(6, true);
            Assert.Empty(Scenes.Run(projector));
            Assert.Equal(4, projector.Output<Mesh>(0).Single().Vertices.Count);
            Assert.Contains("Samples: 2x2", projector.Output<string>(4).Single());
            // The target is back on the x axis, so the plane is x = 1 and the image is centred at
            // (1, 0, 0).
            Assert.Equal(new Point3d(1, -1.5, 2), projector.Output<Point3d>(1)[0]);

            projector.SetInput(5, 0);
            projector.SetInput(6, false);
            // Input 7 at 90.0 turns the plane coordinates a quarter turn: the first point's plane
            // (-2, 1.5), which is world (1, -1.5, -2) when plane x runs along +Z, becomes (-1.5,
            // -2), which is world (1, 2, -1.5).
            projector.SetInput(7, 90.0);
            Assert.Empty(Scenes.Run(projector));
            Assert.True(projector.Output<Point3d>(1)[0].DistanceTo(new Point3d(1, 2, -1.5)) < 1e-9);
        }

        [Fact]
        public void ImageProjectorReadsThePixelsFromAFile()
        {
            // A GUID name keeps this file apart from other files in the temp folder. The finally
            // block deletes it even when an assertion fails.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
            try
            {
                // The using block saves and disposes the bitmap before the projector opens the
                // file.
                using (var bmp = Image4x3()) bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
                var projector = Projector<ImageProjector>(path);
                AssertImageMesh(projector);

                projector.SetInput(0, path + ".missing");
                // A path that does not exist gives only this error, and no mesh is output.
                Assert.Equal(new[] { "Image file does not exist" }, Scenes.Run(projector));
                Assert.Empty(projector.Output<Mesh>(0));
            }
            finally
            {
                File.Delete(path);
            }
        }
    }
}
