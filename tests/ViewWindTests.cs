/*
 * These tests drive the Embree-based Grasshopper components: view factor, urban view and sky, wind
 * exposure, wind particle tracing, line of sight and LiDAR simulation. Each test sets inputs by
 * index, solves through Scenes.Run and reads the outputs by index. The scenes are kept small so
 * that the expected numbers can be worked out by hand. Scenes.Run returns the runtime messages, so
 * Assert.Empty means the solve raised none. Several tests call RemovedFromDocument(null) and then
 * solve again. They also swap an obstacle mesh for one whose parts moved inside unchanged overall
 * bounds, so a result can only change if the new geometry itself is used.
 */
using System;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using WizardComponent;
using Xunit;

namespace WizardEmbreeUtils.Tests
{
    public class ViewWindTests
    {
        /// <summary>
        /// A 2 x 2 square at z = 1 centred over the origin. It sits one unit above the urban test's
        /// first point, which it shades as an obstacle or shows as a target.
        /// </summary>
        static readonly Mesh Roof = Scenes.Quad(new Point3d(-1, -1, 1), new Point3d(1, -1, 1), new Point3d(1, 1, 1), new Point3d(-1, 1, 1));

        /// <summary>A vertical facade at x = 0 over y, z in [0, 10]: 2 x 2 quads.</summary>
        static Mesh Facade(double y0 = 0)
        {
            // Vertex index is j * 3 + i, with i stepping y by 5 and j stepping z by 5, giving 3 x
            // 3 = 9 vertices row by row from z = 0.
            var mesh = new Mesh();
            for (int j = 0; j <= 2; j++)
                for (int i = 0; i <= 2; i++)
                    mesh.Vertices.Add(new Point3d(0, y0 + i * 5, j * 5));
            // Each quad joins the corners (i, j), (i + 1, j), (i + 1, j + 1), (i, j + 1). For
            // example, i = 1, j = 0 gives vertices 1, 2, 5, 4, the face spanning y 5..10 and z
            // 0..5.
            for (int j = 0; j < 2; j++)
                for (int i = 0; i < 2; i++)
                    mesh.Faces.AddFace(j * 3 + i, j * 3 + i + 1, (j + 1) * 3 + i + 1, (j + 1) * 3 + i);
            return mesh;
        }

        /// <summary>A closed box whose vertex colours are (R, G, B) = (x, y, z) mapped linearly onto 0..255.</summary>
        static Mesh ColouredBox()
        {
            // The box spans 4 units on every axis, so 63.75 per unit maps each axis onto 0..255.
            // For example, the corner (2, -2, 3) gets (255, 0, 255). The int cast truncates the
            // fractional part.
            var box = Scenes.Box(-2, 2, -2, 2, -1, 3);
            foreach (var v in box.Vertices)
                box.VertexColors.Add(Color.FromArgb((int)((v.X + 2) * 63.75), (int)((v.Y + 2) * 63.75), (int)((v.Z + 1) * 63.75)));
            return box;
        }

        [Fact]
        public void ViewFactorRisesTowardTheTargetAndDropsToZeroBehindAnObstacle()
        {
            var vf = new Component_ViewFactorAnalysis();
            vf.SetInput(0, Scenes.Grid(-1, -1, 0, 4, 0.5));
            vf.SetInput(1, Scenes.Quad(new Point3d(-50, 0, 1), new Point3d(50, 0, 1), new Point3d(50, 50, 1), new Point3d(-50, 50, 1)));
            Assert.Empty(Scenes.Run(vf));

            // Output 1 holds one view factor per grid point. Output 0 is the coloured copy of the
            // input grid, with one colour per vertex.
            var f = vf.Output<double>(1);
            Assert.Equal(25, f.Count);
            Assert.Equal(25, vf.Output<Mesh>(0).Single().VertexColors.Count);
            // The 25 values are read as 5 rows of 5 and each row is averaged. The asserts need the
            // row averages to rise strictly with row index and to span roughly 0.2 to 0.8.
            var rows = Enumerable.Range(0, 5).Select(r => f.Skip(5 * r).Take(5).Average()).ToList();
            Assert.InRange(rows[0], 0.1, 0.3);
            Assert.InRange(rows[4], 0.7, 0.9);
            for (int r = 1; r < 5; r++) Assert.True(rows[r] > rows[r - 1]);
            Assert.InRange(f.Average(), 0.4, 0.6);

            // A large plane at z = 0.5 lies between the grid at z = 0 and the target at z = 1, so
            // every ray toward the target is blocked and every factor is exactly 0.
            vf.SetInput(2, Scenes.Grid(-100, -100, 0.5, 1, 200));
            Assert.Empty(Scenes.Run(vf));
            Assert.All(vf.Output<double>(1), v => Assert.Equal(0.0, v));
            Assert.Contains("Maximum: 0.000", vf.Output<string>(2).Single());

            // Removed, then restored (undo): the next solve builds a new device and scene.
            vf.RemovedFromDocument(null);
            Assert.Empty(Scenes.Run(vf));
            Assert.Equal(25, vf.Output<double>(1).Count);
            Assert.Contains("Maximum: 0.000", vf.Output<string>(2).Single());

            // Null items in the target and obstacle lists are passed over.
            vf.SetInputList(1, new[] { Scenes.Quad(new Point3d(-50, 0, 1), new Point3d(50, 0, 1), new Point3d(50, 50, 1), new Point3d(-50, 50, 1)), null });
            vf.SetInputList(2, new Mesh[] { null });
            Assert.Empty(Scenes.Run(vf));
            // The result matches the unblocked run, so a null target and a null-only obstacle list
            // change nothing.
            Assert.InRange(vf.Output<double>(1).Average(), 0.4, 0.6);

            // The blocking plane shrunk to a far corner, within the bounds of an obstacle mesh that reaches below: the view returns.
            Func<double, Mesh> blocker = size => { var m = Scenes.Grid(-100, -100, 0.5, 1, size); m.Append(Scenes.Grid(-100, -100, -1, 1, 200)); return m; };
            vf.SetInput(2, blocker(200));
            Assert.Empty(Scenes.Run(vf));
            Assert.All(vf.Output<double>(1), v => Assert.Equal(0.0, v));
            vf.SetInput(2, blocker(10));
            Assert.Empty(Scenes.Run(vf));
            Assert.InRange(vf.Output<double>(1).Average(), 0.4, 0.6);
        }

        [Fact]
        public void UrbanViewCountsObstacleAsBlockedAndTargetAsView()
        {
            var urban = new Component_UrbanViewSkyAnalysis();
            urban.SetInputList(0, new[] { Point3d.Origin, new Point3d(100, 0, 0) });
            urban.SetInputList(1, new[] { Roof, Scenes.Grid(-20, -20, 0, 1, 40) });
            // The test comment ties input 3 = 4 to 16 rays per point. The expected percentages are
            // multiples of 100 / 16 = 6.25.
            urban.SetInput(3, 4);
            Assert.Empty(Scenes.Run(urban));
            // 16 golden-spiral rays: 6 of them pass through the 2 x 2 roof 1 above the point; the ground the
            // first point lies on hides no sky from it.
            Assert.Equal(new[] { 0.0, 0.0 }, urban.Output<double>(0));
            // Output 1 is the sky share: 10 of 16 rays miss the roof, giving 62.5. The second
            // point at x = 100 lies beyond the 40-wide ground and the roof and sees all sky. With
            // the roof as an obstacle, output 2 is the blocked share, 6 / 16 = 37.5.
            Assert.Equal(new[] { 62.5, 100.0 }, urban.Output<double>(1));
            Assert.Equal(new[] { 37.5, 0.0 }, urban.Output<double>(2));
            var cloud = urban.Output<PointCloud>(3).Single();
            Assert.Equal(2, cloud.Count);
            // The second point has the highest sky value, 100, and is coloured red.
            Assert.Equal(Color.FromArgb(255, 0, 0), cloud.GetColors()[1]);
            Assert.Contains("LEGEND_DATA=62.5,", urban.Output<string>(4).Single());

            urban.SetInputList(1, new object[0]);
            // The same roof moved from the obstacle list to the target input. Its 37.5 now counts
            // as view in output 0, and output 2 drops to zero.
            urban.SetInput(2, Roof);
            Assert.Empty(Scenes.Run(urban));
            Assert.Equal(new[] { 37.5, 0.0 }, urban.Output<double>(0));
            Assert.Equal(new[] { 62.5, 100.0 }, urban.Output<double>(1));
            Assert.Equal(new[] { 0.0, 0.0 }, urban.Output<double>(2));

            // Removed, then restored (undo): the next solve builds a new device and scene.
            urban.RemovedFromDocument(null);
            Assert.Empty(Scenes.Run(urban));
            Assert.Equal(new[] { 37.5, 0.0 }, urban.Output<double>(0));

            // The roof moved over the second point, within the bounds of a target mesh that reaches below both points.
            Func<double, Mesh> roofAt = x => { var m = Scenes.Quad(new Point3d(x - 1, -1, 1), new Point3d(x + 1, -1, 1), new Point3d(x + 1, 1, 1), new Point3d(x - 1, 1, 1)); m.Append(Scenes.Grid(-5, -5, -1, 1, 110)); return m; };
            urban.SetInput(2, roofAt(0));
            Assert.Empty(Scenes.Run(urban));
            Assert.Equal(new[] { 37.5, 0.0 }, urban.Output<double>(0));
            urban.SetInput(2, roofAt(100));
            Assert.Empty(Scenes.Run(urban));
            Assert.Equal(new[] { 0.0, 37.5 }, urban.Output<double>(0));
        }

        [Fact]
        public void WindExposureGivesTheFetchToTheWallOrTheMaximumPerVertex()
        {
            var wind = new Component_WindExposureAnalysis();
            wind.SetInput(0, Facade());
            wind.SetInput(1, Scenes.Quad(new Point3d(-20, 0, 0), new Point3d(-20, 5, 0), new Point3d(-20, 5, 10), new Point3d(-20, 0, 10)));
            // The wind blows along +x, so the wall at x = -20 is upwind of the facade at x = 0.
            // The wall covers only y 0..5 of the facade's 0..10.
            wind.SetInput(2, new Vector3d(1, 0, 0));
            Assert.Empty(Scenes.Run(wind));

            // Columns y = 0, 5, 10: the faces at y 0..5 see the wall ~20 upwind, the others nothing.
            var values = wind.Output<double>(1);
            Assert.Equal(9, values.Count);
            for (int j = 0; j < 3; j++)
            {
                // Vertices at y = 0 border only faces that see the wall 20 away. Vertices at y =
                // 10 border only unshielded faces and get the 1000 value. A y = 5 vertex borders
                // one face of each kind, and 510 is the mean of 20 and 1000.
                Assert.Equal(20, values[3 * j], 2);
                Assert.Equal(510, values[3 * j + 1], 2);
                Assert.Equal(1000, values[3 * j + 2], 6);
            }
            Assert.Single(wind.OutputTree(1).Paths);
            // Index 7 is j = 2, i = 1, the vertex (0, 5, 10). Index 2 is y = 10 at the base, whose
            // value of 1000 is the maximum and is shown red.
            Assert.Equal(new Point3d(0, 5, 10), wind.Output<Point3d>(2)[7]);
            Assert.Equal(Color.FromArgb(255, 0, 0), wind.Output<Color>(3)[2]);
            Assert.Equal(9, wind.Output<Mesh>(0).Single().VertexColors.Count);
            var report = wind.Output<string>(4).Single();
            Assert.Contains("Minimum (Most Sheltered): 20.00 m", report);
            // The facade is 10 by 10, so its area is 100. The minimum fetch is the 20 of the
            // shielded column.
            Assert.Contains("Total Surface Area: 100.00", report);

            // Removed, then restored (undo): the next solve builds a new device and scene.
            wind.RemovedFromDocument(null);
            Assert.Empty(Scenes.Run(wind));
            Assert.Equal(20, wind.Output<double>(1)[0], 2);

            // The wall moved 10 further upwind, within the bounds of an obstacle mesh with a wall off to the side.
            Func<double, Mesh> wallAt = x => { var m = Scenes.Quad(new Point3d(x, 0, 0), new Point3d(x, 5, 0), new Point3d(x, 5, 10), new Point3d(x, 0, 10)); m.Append(Scenes.Quad(new Point3d(-40, 20, 0), new Point3d(-10, 20, 0), new Point3d(-10, 20, 10), new Point3d(-40, 20, 10))); return m; };
            wind.SetInput(1, wallAt(-20));
            Assert.Empty(Scenes.Run(wind));
            Assert.Equal(20, wind.Output<double>(1)[0], 2);
            wind.SetInput(1, wallAt(-30));
            Assert.Empty(Scenes.Run(wind));
            Assert.Equal(30, wind.Output<double>(1)[0], 2);
        }

        [Fact]
        public void WindExposureAveragesWindsWithoutObstaclesOneBranchPerMesh()
        {
            var wind = new Component_WindExposureAnalysis();
            wind.SetInputList(0, new[] { Facade(), Facade(20) });
            wind.SetInputList(2, new[] { new Vector3d(1, 0, 0), new Vector3d(-1, 0, 0) });
            // Input 3 is set to 50. With no obstacle input, every vertex of both facades, for both
            // opposing winds, gets exactly 50.
            wind.SetInput(3, 50.0);
            Assert.Empty(Scenes.Run(wind));
            var tree = wind.OutputTree(1);
            // There is one branch per facade mesh, and the two facades give 9 vertices each, 18
            // points in all.
            Assert.Equal(2, tree.Paths.Count);
            Assert.All(wind.Output<double>(1), v => Assert.Equal(50, v, 6));
            Assert.Equal(18, wind.Output<Point3d>(2).Count);
        }

        [Fact]
        public void ParticlesInLineWithTheBoxStopOnItsFaceTheOtherRunsAllSteps()
        {
            var tracer = new Component_WindParticleTracer();
            tracer.SetInput(0, Scenes.Box(10, 11, -1, 1, 0, 2));
            // The first two starts lie within the box's y -1..1 and z 0..2 extent, straight upwind
            // along +x. The third, at y = 5, passes beside it.
            tracer.SetInputList(1, new[] { new Point3d(0.5, 0.3, 0.5), new Point3d(0.5, -0.4, 1.5), new Point3d(0.5, 5, 1) });
            tracer.SetInput(3, new Vector3d(1, 0, 0));
            tracer.SetInput(4, 40);
            tracer.SetInput(5, 0.5);
            Assert.Empty(Scenes.Run(tracer));

            // Half steps: 19 of them bring the first two particles to the face x = 10.
            var lines = tracer.Output<PolylineCurve>(0);
            // With step 0.5 (input 5), 19 steps take x from 0.5 to 0.5 + 19 * 0.5 = 10, the box
            // face. That gives the start plus 19 points, 20 in all. The free particle runs all 40
            // steps (input 4): 41 points, ending at 0.5 + 40 * 0.5 = 20.5.
            Assert.Equal(new[] { 20, 20, 41 }, lines.Select(l => l.PointCount));
            Assert.Equal(new Point3d(10, 0.3, 0.5), lines[0].Point(19));
            Assert.Equal(new Point3d(20.5, 5, 1), lines[2].Point(40));
            var hits = tracer.Output<PointCloud>(1).Single();
            Assert.Equal(new[] { new Point3d(10, 0.3, 0.5), new Point3d(10, -0.4, 1.5) }, hits.GetPoints());
            // With no emitter colours given on input 2, every collision point is white.
            Assert.All(hits.GetColors(), c => Assert.Equal(Color.White.ToArgb(), c.ToArgb()));

            // Removed, then restored (undo): the next solve builds a new device and scene.
            tracer.RemovedFromDocument(null);
            Assert.Empty(Scenes.Run(tracer));
            Assert.Equal(new[] { new Point3d(10, 0.3, 0.5), new Point3d(10, -0.4, 1.5) }, tracer.Output<PointCloud>(1).Single().GetPoints());

            // The box moved from x = 10 to x = 15 within the bounds of a wider obstacle mesh: the particles stop at 15.
            Func<double, Mesh> boxAt = x => { var m = Scenes.Box(x, x + 1, -1, 1, 0, 2); m.Append(Scenes.Box(5, 50, 20, 21, 0, 5)); return m; };
            tracer.SetInput(0, boxAt(10));
            Assert.Empty(Scenes.Run(tracer));
            tracer.SetInput(0, boxAt(15));
            Assert.Empty(Scenes.Run(tracer));
            Assert.Equal(new[] { new Point3d(15, 0.3, 0.5), new Point3d(15, -0.4, 1.5) }, tracer.Output<PointCloud>(1).Single().GetPoints());
        }

        [Fact]
        public void ParticleCollisionsCycleTheEmitterColours()
        {
            var tracer = new Component_WindParticleTracer();
            tracer.SetInput(0, Scenes.Box(10, 11, -1, 1, 0, 2));
            tracer.SetInputList(1, new[] { new Point3d(0.5, 0.3, 0.5), new Point3d(0.5, -0.4, 1.5), new Point3d(0.5, 0, 1) });
            // All three particles hit the box but only two colours are given, so the third
            // collision reuses the first colour.
            tracer.SetInputList(2, new[] { Color.Red, Color.Blue });
            tracer.SetInput(4, 20);
            Assert.Empty(Scenes.Run(tracer));
            Assert.Equal(new[] { Color.Red, Color.Blue, Color.Red }, tracer.Output<PointCloud>(1).Single().GetColors());
        }

        [Fact]
        public void LineOfSightIsBlockedOnlyThroughTheBox()
        {
            var los = new Component_EmbreeLineOfSight();
            los.SetInput(0, Scenes.Box(4, 6, -5, 5, 0, 5));
            los.SetInputList(1, new[] { new Point3d(0, 0, 1), new Point3d(0, 8, 1), new Point3d(0, 0, 7) });
            los.SetInputList(2, new[] { new Point3d(10, 0, 1), new Point3d(10, 8, 1), new Point3d(10, 0, 7) });
            Assert.Empty(Scenes.Run(los));
            // The output is true where the pair can see each other. The first pair's segment at y
            // = 0, z = 1 crosses the box. The second pair passes beside it at y = 8, and the third
            // passes over its top at z = 7.
            Assert.Equal(new[] { false, true, true }, los.Output<bool>(0));

            // Removed, then restored (undo): the next solve builds a new device and scene.
            los.RemovedFromDocument(null);
            Assert.Empty(Scenes.Run(los));
            Assert.Equal(new[] { false, true, true }, los.Output<bool>(0));
        }

        [Fact]
        public void LineOfSightRefusesListsOfDifferentLengths()
        {
            var los = new Component_EmbreeLineOfSight();
            los.SetInput(0, Scenes.Box(4, 6, -5, 5, 0, 5));
            los.SetInputList(1, new[] { new Point3d(0, 0, 1), new Point3d(0, 8, 1) });
            los.SetInput(2, new Point3d(10, 0, 1));
            // One point in list B against two in list A is refused with this exact message, and no
            // result is output.
            Assert.Equal(new[] { "The number of points in list A must equal the number of points in list B." }, Scenes.Run(los));
            Assert.Empty(los.Output<bool>(0));
        }

        [Fact]
        public void LineOfSightPassesCoincidentPairsAndNeedsObstacles()
        {
            var los = new Component_EmbreeLineOfSight();
            los.SetInput(0, Scenes.Box(4, 6, -5, 5, 0, 5));
            // Both points lie inside the box, 0.0001 apart, and the pair still counts as visible.
            los.SetInput(1, new Point3d(5, 0, 1));
            los.SetInput(2, new Point3d(5, 0, 1.0001));
            Assert.Empty(Scenes.Run(los));
            Assert.Equal(new[] { true }, los.Output<bool>(0));

            // With an empty obstacle list the solve raises no message and outputs nothing.
            los.SetInputList(0, new object[0]);
            Assert.Empty(Scenes.Run(los));
            Assert.Empty(los.Output<bool>(0));
        }

        [Fact]
        public void ViewFactorWithoutTargetsAndLiDARBelowTheResolutionFloorGiveNothing()
        {
            var vf = new Component_ViewFactorAnalysis();
            vf.SetInput(0, Scenes.Grid(0, 0, 0, 1));
            Assert.Empty(Scenes.Run(vf));
            Assert.Empty(vf.Output<double>(1));

            var lidar = new Component_LiDARSimulator();
            lidar.SetInput(0, ColouredBox());
            lidar.SetInput(1, new Point3d(0.3, 0.2, 0.1));
            // Input 2 = 3 is below the resolution floor named in the test, so no point cloud is
            // produced at all.
            lidar.SetInput(2, 3);
            Assert.Empty(Scenes.Run(lidar));
            Assert.Empty(lidar.Output<PointCloud>(0));
        }

        [Fact]
        public void LiDARInsideAColouredBoxHitsWithEveryRayAndBlendsTheTriangleColours()
        {
            var lidar = new Component_LiDARSimulator();
            lidar.SetInput(0, ColouredBox());
            lidar.SetInput(1, new Point3d(0.3, 0.2, 0.1));
            lidar.SetInput(2, 8);
            lidar.SetInput(3, 5);
            Assert.Empty(Scenes.Run(lidar));

            var cloud = lidar.Output<PointCloud>(0).Single();
            // 8 from input 2 times 5 from input 3 gives 40 rays. The origin lies inside the closed
            // box, so every ray hits.
            Assert.Equal(40, cloud.Count);
            var points = cloud.GetPoints();
            var colors = cloud.GetColors();
            for (int i = 0; i < points.Length; i++)
            {
                // The colours are linear in position, so a blend of the hit triangle's corners gives the hit point's colour.
                Assert.InRange(colors[i].R, (points[i].X + 2) * 63.75 - 2, (points[i].X + 2) * 63.75 + 1);
                Assert.InRange(colors[i].G, (points[i].Y + 2) * 63.75 - 2, (points[i].Y + 2) * 63.75 + 1);
                Assert.InRange(colors[i].B, (points[i].Z + 1) * 63.75 - 2, (points[i].Z + 1) * 63.75 + 1);
            }

            // Removed, then restored (undo): the next solve builds a new device and scene.
            lidar.RemovedFromDocument(null);
            Assert.Empty(Scenes.Run(lidar));
            Assert.Equal(40, lidar.Output<PointCloud>(0).Single().Count);

            // The same box recoloured: the points take the new colour.
            var recoloured = Scenes.Box(-2, 2, -2, 2, -1, 3);
            // A single colour of (10, 20, 30) on every vertex. The blend of equal corners must
            // stay within one unit of it.
            recoloured.VertexColors.CreateMonotoneMesh(Color.FromArgb(10, 20, 30));
            lidar.SetInput(0, recoloured);
            Assert.Empty(Scenes.Run(lidar));
            Assert.All(lidar.Output<PointCloud>(0).Single().GetColors(), c => { Assert.InRange(c.R, 9, 10); Assert.InRange(c.G, 19, 20); Assert.InRange(c.B, 29, 30); });

            // A null item in the mesh list is passed over.
            lidar.SetInputList(0, new[] { ColouredBox(), null });
            Assert.Empty(Scenes.Run(lidar));
            Assert.Equal(40, lidar.Output<PointCloud>(0).Single().Count);
        }

        [Fact]
        public void LiDARGivesGreyPointsWithoutColoursAndNoneOutOfRange()
        {
            var lidar = new Component_LiDARSimulator();
            lidar.SetInput(0, Scenes.Box(-2, 2, -2, 2, -1, 3));
            lidar.SetInput(1, new Point3d(0.3, 0.2, 0.1));
            lidar.SetInput(2, 8);
            lidar.SetInput(3, 5);
            Scenes.Run(lidar);
            var colors = lidar.Output<PointCloud>(0).Single().GetColors();
            Assert.Equal(40, colors.Length);
            // Without vertex colours every point gets the same mid grey of 127 or 128 on all three
            // channels.
            Assert.All(colors, c => { Assert.InRange(c.R, 127, 128); Assert.Equal(c.R, c.G); Assert.Equal(c.R, c.B); });

            lidar.SetInput(1, new Point3d(100, 0, 0));
            // From x = 100 the box is at least 98 away, beyond the range of 10 set on input 4. The
            // cloud is still output but is empty, and the report still counts all 40 rays.
            lidar.SetInput(4, 10.0);
            Assert.Empty(Scenes.Run(lidar));
            Assert.Equal(0, lidar.Output<PointCloud>(0).Single().Count);
            Assert.Contains("40 rays cast", lidar.Output<string>(1).Single());
        }
    }
}
