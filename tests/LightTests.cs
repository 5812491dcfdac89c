using System.Drawing;
using System.Linq;
using Rhino.Geometry;
using WizardComponent;
using Xunit;

namespace WizardEmbreeUtils.Tests
{
    public class LightTests
    {
        static Mesh Plane() => Scenes.Grid(0, 0, 0, 10);

        static Mesh Roof(double z, double a, double b) =>
            Scenes.Quad(new Point3d(a, a, z), new Point3d(b, a, z), new Point3d(b, b, z), new Point3d(a, b, z));

        // A 2 x 2 roof from (a, a) at z = 2 and a 1 x 1 roof from (b, b) at z = 3, in one mesh: for (4, 0) and
        // (0, 5) the mesh has the same counts and bounding box.
        static Mesh TwoRoofs(double a, double b)
        {
            var mesh = Roof(2, a, a + 2);
            mesh.Append(Roof(3, b, b + 1));
            return mesh;
        }

        // Vertex (x, y) of the 10 x 10 plane.
        static int V(int x, int y) => y * 11 + x;

        // A 1 x 1 rectangle at z = 4 over (5, 5), wound clockwise seen from above (facing down).
        static Brep Lamp() => Brep.CreateFromCornerPoints(new Point3d(4.5, 4.5, 4), new Point3d(4.5, 5.5, 4),
            new Point3d(5.5, 5.5, 4), new Point3d(5.5, 4.5, 4), 0.001);

        [Fact]
        public void ExteriorLightShadesUnderTheQuadFromADirectionalAndAPointLight()
        {
            var exterior = new Component_ExteriorLightAnalysis();
            exterior.SetInputList(0, new[] { Plane(), Roof(2, 4, 6) });
            exterior.SetInput(1, new Vector3d(0, 0, -1));
            exterior.SetInput(2, 1000.0);
            Assert.Empty(Scenes.Run(exterior));

            var values = exterior.Output<double>(1);
            Assert.Equal(125, values.Count);
            Assert.Equal(1000, values[V(0, 0)], 6);
            Assert.Equal(0, values[V(5, 5)]);
            Assert.Equal(750, values[V(4, 4)], 6);
            var report = exterior.Output<string>(2).Single();
            Assert.Contains("Minimum: 0.00 Lux", report);
            Assert.Contains("Maximum: 1000.00 Lux", report);
            Assert.Equal(2, exterior.Output<Mesh>(0).Count);

            exterior.SetInput(1, new Point3d(5, 5, 4));
            Assert.Empty(Scenes.Run(exterior));
            values = exterior.Output<double>(1);
            Assert.Equal(0, values[V(5, 5)]);
            Assert.True(values[V(2, 5)] > values[V(1, 5)] && values[V(1, 5)] > values[V(0, 5)] && values[V(0, 5)] > 0);

            // Removed and restored by undo, then given a new intensity: a new scene and device are built.
            exterior.RemovedFromDocument(null);
            exterior.SetInput(2, 2000.0);
            Assert.Empty(Scenes.Run(exterior));
            Assert.Equal(2 * values[V(2, 5)], exterior.Output<double>(1)[V(2, 5)], 6);

            // Roofs moved inside the mesh's unchanged bounding box shade where they now are.
            exterior.SetInputList(0, new[] { Plane(), TwoRoofs(4, 0) });
            exterior.SetInput(1, new Vector3d(0, 0, -1));
            Scenes.Run(exterior);
            Assert.Equal(0, exterior.Output<double>(1)[V(5, 5)]);
            exterior.SetInputList(0, new[] { Plane(), TwoRoofs(0, 5) });
            Scenes.Run(exterior);
            Assert.Equal(1500, exterior.Output<double>(1)[V(5, 5)], 6);
        }

        [Fact]
        public void InteriorLightGivesOneValuePerAnalysisVertexFromAPointAndAnAreaLight()
        {
            var interior = new Component_InteriorLightAnalysis();
            interior.SetInput(0, Plane());
            interior.SetInput(1, Roof(2, 4, 6));
            interior.SetInput(2, new Point3d(5, 5, 4));
            Assert.Empty(Scenes.Run(interior));

            var values = interior.Output<double>(1);
            Assert.Equal(121, values.Count);
            Assert.Equal(0, values[V(5, 5)]);
            Assert.Equal(0, values[V(4, 6)]);
            var brightest = values.IndexOf(values.Max());
            Assert.Contains(brightest, new[] { V(2, 5), V(8, 5), V(5, 2), V(5, 8) });
            Assert.Contains("Minimum: 0.00 Lux", interior.Output<string>(2).Single());
            // With the legend maximum at 0 the colours scale to the computed peak, with or without intensities.
            int[] Colors() => Enumerable.Range(0, 121).Select(i => interior.Output<Mesh>(0)[0].VertexColors[i].ToArgb()).ToArray();
            var colors = Colors();
            interior.SetInput(3, 1000.0);
            Scenes.Run(interior);
            Assert.Equal(colors, Colors());

            interior.SetInput(2, Lamp());
            Assert.Empty(Scenes.Run(interior));
            values = interior.Output<double>(1);
            Assert.Equal(0, values[V(5, 5)]);
            Assert.True(values[V(0, 0)] > 0);

            // Removed and restored by undo, then given a new intensity: a new scene and device are built.
            interior.RemovedFromDocument(null);
            interior.SetInput(3, 2000.0);
            Assert.Empty(Scenes.Run(interior));
            Assert.Equal(2 * values[V(0, 0)], interior.Output<double>(1)[V(0, 0)], 6);

            // Roofs moved inside the obstacle's unchanged bounding box shade where they now are.
            interior.SetInput(1, TwoRoofs(4, 0));
            interior.SetInput(2, new Vector3d(0, 0, -1));
            Scenes.Run(interior);
            Assert.Equal(0, interior.Output<double>(1)[V(5, 5)]);
            interior.SetInput(1, TwoRoofs(0, 5));
            Scenes.Run(interior);
            Assert.Equal(1500, interior.Output<double>(1)[V(5, 5)], 6);

            interior.SetInputList(0, new Mesh[0]);
            Assert.Equal(new[] { "No Analysis Meshes provided." }, Scenes.Run(interior));
        }

        [Fact]
        public void LightsAreTakenAsBrepSurfacePointOrVectorAndResultsAreCached()
        {
            // A surface is sampled as the Brep it comes from; a vector lights without falloff.
            var interior = new Component_InteriorLightAnalysis();
            interior.SetInput(0, Plane());
            interior.SetInput(2, Lamp());
            Scenes.Run(interior);
            var fromBrep = interior.Output<double>(1);
            interior.SetInput(2, Lamp().Faces[0]);
            Scenes.Run(interior);
            Assert.Equal(fromBrep, interior.Output<double>(1));
            interior.SetInput(2, new Vector3d(0, 0, -2));
            Scenes.Run(interior);
            Assert.All(interior.Output<double>(1), v => Assert.Equal(1000, v, 6));

            var exterior = new Component_ExteriorLightAnalysis();
            exterior.SetInput(0, Plane());
            exterior.SetInput(1, Lamp());
            Scenes.Run(exterior);
            Assert.Equal("Calculating Lighting", exterior.Message);
            Assert.Equal(fromBrep, exterior.Output<double>(1));
            Scenes.Run(exterior);
            Assert.Equal("Using Cached Lighting", exterior.Message);
            Assert.Equal(fromBrep, exterior.Output<double>(1));
            // The colour options only recolour the cached values: grey without colour.
            exterior.SetInput(6, false);
            Scenes.Run(exterior);
            Assert.Equal("Using Cached Lighting", exterior.Message);
            var colors = exterior.Output<Mesh>(0)[0].VertexColors;
            Assert.All(Enumerable.Range(0, 121), i => Assert.True(colors[i].R == colors[i].G && colors[i].G == colors[i].B));
        }

        [Fact]
        public void DaylightFactorCountsTheSkyRaysThatEscape()
        {
            var df = new Component_DaylightFactor();
            df.SetInput(0, Roof(3, -5, 5));
            df.SetInputList(1, new[] { new Point3d(0, 0, 0), new Point3d(20, 0, 0), new Point3d(0, 0, 4) });
            Assert.Empty(Scenes.Run(df));

            var factors = df.Output<double>(1);
            Assert.Equal(48.05, factors[0], 2);
            Assert.Equal(99.61, factors[1], 2);
            Assert.Equal(100, factors[2]);
            var cloud = df.Output<PointCloud>(0).Single();
            Assert.Equal(3, cloud.Count);
            Assert.Equal(df.Output<Color>(2), cloud.GetColors());
            Assert.Contains("Maximum: 100.00%", df.Output<string>(3).Single());

            // Fewer than 16 rays are raised to 16: 3 of 16 rays escape from (0, 0, 2) (1 of 4 would).
            df.SetInputList(1, new[] { new Point3d(0, 0, 2), new Point3d(0, 0, 4) });
            df.SetInput(2, 4);
            Scenes.Run(df);
            Assert.Equal(18.75, df.Output<double>(1)[0]);

            // An obstacle moved inside the mesh's unchanged bounding box is traced where it now is.
            var roofs = Roof(3, -5, 5);
            roofs.Append(Roof(6, -1, 1));
            df.SetInput(0, roofs);
            Scenes.Run(df);
            Assert.Equal(87.5, df.Output<double>(1)[1]);
            roofs = Roof(3, -5, 5);
            roofs.Append(Roof(6, 3, 5));
            df.SetInput(0, roofs);
            Scenes.Run(df);
            Assert.Equal(100, df.Output<double>(1)[1]);

            // Removed and restored by undo, the component builds a new scene and device.
            df.RemovedFromDocument(null);
            Assert.Empty(Scenes.Run(df));
            Assert.Equal(new[] { 18.75, 100 }, df.Output<double>(1));
        }

        [Fact]
        public void SkyDomeLightingGivesAboutTwoThirdsPiOnAnOpenPlaneAndLessUnderARoof()
        {
            var sky = new Component_SkyDomeLighting();
            sky.SetInput(0, Plane());
            Assert.Empty(Scenes.Run(sky));
            var open = sky.Output<double>(1);
            Assert.Equal(121, open.Count);
            Assert.All(open, v => Assert.InRange(v, 1.7, 2.5));
            Assert.InRange(open.Average(), 2.0, 2.2);

            sky.SetInput(1, Roof(1, 3, 7));
            Assert.Empty(Scenes.Run(sky));
            var roofed = sky.Output<double>(1);
            Assert.True(open[V(5, 5)] - roofed[V(5, 5)] > open[V(0, 0)] - roofed[V(0, 0)] + 0.5);
            Assert.Equal(2, sky.Output<Mesh>(0).Count);

            // Removed and restored by undo, then given a new intensity: a new scene and device are built.
            sky.RemovedFromDocument(null);
            sky.SetInput(3, 2.0);
            Assert.Empty(Scenes.Run(sky));
            Assert.Equal(2 * roofed[V(5, 5)], sky.Output<double>(1)[V(5, 5)], 6);

            // Roofs moved inside the obstacle's unchanged bounding box shade where they now are.
            sky.SetInput(1, TwoRoofs(4, 0));
            Scenes.Run(sky);
            var under = sky.Output<double>(1)[V(5, 5)];
            sky.SetInput(1, TwoRoofs(0, 5));
            Scenes.Run(sky);
            Assert.True(sky.Output<double>(1)[V(5, 5)] > under + 0.5);
        }

        [Fact]
        public void GlobalIlluminationLeavesTheGroundUnderTheBoxBlack()
        {
            var gi = new Component_GlobalIlluminationRenderer();
            gi.SetInputList(0, new[] { Plane(), Scenes.Box(4, 6, 4, 6, 1, 3) });
            gi.SetInput(1, new Vector3d(0, 0, -1));
            gi.SetInput(2, 8);
            Assert.Empty(Scenes.Run(gi));

            var tree = gi.OutputTree(1);
            Assert.Equal(2, tree.Paths.Count);
            var ground = tree.Branch(tree.Paths[0]).Select(g => ((Grasshopper.Kernel.Types.GH_Colour)g).Value).ToList();
            Assert.Equal(121, ground.Count);
            Assert.Equal(24, tree.Branch(tree.Paths[1]).Count);
            Assert.Equal(Color.White.ToArgb(), ground[V(0, 0)].ToArgb());
            Assert.Equal(Color.Black.ToArgb(), ground[V(5, 5)].ToArgb());
            Assert.Equal(ground[V(0, 0)], gi.Output<Mesh>(0)[0].VertexColors[V(0, 0)]);
            // Light bounced off the lit ground reaches the box's unlit sides and bottom.
            Assert.All(tree.Branch(tree.Paths[1]), g => Assert.True(((Grasshopper.Kernel.Types.GH_Colour)g).Value.R > 0));

            // A point light falls off with distance.
            gi.SetInputList(0, new[] { Plane() });
            gi.SetInput(1, new Point3d(5, 5, 1));
            Scenes.Run(gi);
            var lit = gi.Output<Color>(1);
            Assert.True(lit[V(5, 5)].R > lit[V(2, 5)].R && lit[V(2, 5)].R > lit[V(0, 5)].R);

            // Removed and restored by undo, the component builds a new scene and device.
            gi.RemovedFromDocument(null);
            Assert.Empty(Scenes.Run(gi));
            Assert.Equal(lit, gi.Output<Color>(1));

            // Roofs moved inside the mesh's unchanged bounding box shade where they now are.
            gi.SetInputList(0, new[] { Plane(), TwoRoofs(4, 0) });
            gi.SetInput(1, new Vector3d(0, 0, -1));
            Scenes.Run(gi);
            var shaded = gi.Output<Color>(1)[V(5, 5)].R;
            gi.SetInputList(0, new[] { Plane(), TwoRoofs(0, 5) });
            Scenes.Run(gi);
            Assert.True(gi.Output<Color>(1)[V(5, 5)].R > shaded + 150);
        }

        [Fact]
        public void DaylightRayVisualizerBlocksTheRaysThroughTheQuad()
        {
            var viz = new Component_DaylightRayVisualizer();
            viz.SetInput(0, Roof(5, -5, 5));
            viz.SetInput(1, new Point3d(0, 0, 1));
            Assert.Empty(Scenes.Run(viz));

            var visible = viz.Output<Line>(0);
            var blocked = viz.Output<Line>(1);
            Assert.Equal(128, visible.Count + blocked.Count);
            Assert.All(visible.Concat(blocked), l => Assert.Equal(10, l.Direction.Length, 6));
            bool ThroughQuad(Line l)
            {
                var d = l.Direction;
                if (d.Z <= 0) return false;
                double t = 4 / d.Z;
                return System.Math.Abs(d.X * t) <= 5 && System.Math.Abs(d.Y * t) <= 5;
            }
            Assert.All(blocked, l => Assert.True(ThroughQuad(l)));
            Assert.All(visible, l => Assert.False(ThroughQuad(l)));
            Assert.Contains(blocked, l => l.Direction.Z == 10);

            // Removed and restored by undo, the component builds a new scene and device.
            viz.RemovedFromDocument(null);
            Assert.Empty(Scenes.Run(viz));
            Assert.Equal(blocked, viz.Output<Line>(1));
        }

        [Fact]
        public void SkyDomeVisualizerSplitsTheDomeIntoVisibleAndBlockedSky()
        {
            var viz = new Component_SkyDomeVisualizer();
            // The point lies on the ground, which does not hide the sky from it; the roof hides the top of the dome.
            viz.SetInput(0, new Point3d(0, 0, 0));
            viz.SetInputList(1, new[] { Roof(5, -5, 5), Roof(0, -20, 20) });
            viz.SetInput(3, 16);
            Assert.Empty(Scenes.Run(viz));

            var dome = viz.Output<Mesh>(0).Single();
            var visible = viz.Output<Mesh>(1).Single();
            var blocked = viz.Output<Mesh>(2).Single();
            Assert.Equal(16 + 6 * 16, dome.Faces.Count);
            Assert.Equal(72, blocked.Faces.Count);
            Assert.Equal(dome.Faces.Count, visible.Faces.Count + blocked.Faces.Count);
            Assert.Equal(10, blocked.GetBoundingBox(true).Max.Z, 6);
            Assert.Equal(visible.Vertices.Count, visible.VertexColors.Count);
            Assert.Equal(blocked.Vertices.Count, blocked.VertexColors.Count);
            Assert.Equal(Color.Gray.ToArgb(), blocked.VertexColors[0].ToArgb());
            Assert.Equal(Color.FromArgb(135, 206, 250), visible.VertexColors[0]);
            Assert.Equal(10, dome.Vertices[0].Z, 6);

            // Removed and restored by undo, the component builds a new scene and device.
            viz.RemovedFromDocument(null);
            Assert.Empty(Scenes.Run(viz));
            Assert.Equal(72, viz.Output<Mesh>(2).Single().Faces.Count);
        }
    }
}
