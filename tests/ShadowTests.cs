using System.Drawing;
using System.Linq;
using Rhino.Geometry;
using WizardComponent;
using Xunit;

namespace WizardEmbreeUtils.Tests
{
    public class ShadowTests
    {
        /// <summary>A vertical facade at y = 0 over x, z in [0, 10]: 2 x 2 quads facing -Y, vertices row by row from z = 0.</summary>
        static Mesh Facade()
        {
            var mesh = new Mesh();
            for (int j = 0; j <= 2; j++)
                for (int i = 0; i <= 2; i++)
                    mesh.Vertices.Add(new Point3d(i * 5, 0, j * 5));
            for (int j = 0; j < 2; j++)
                for (int i = 0; i < 2; i++)
                    mesh.Faces.AddFace(j * 3 + i, j * 3 + i + 1, (j + 1) * 3 + i + 1, (j + 1) * 3 + i);
            return mesh;
        }

        /// <summary>A 10 x 10 site from (1, 1), its corner off the voxel grid of the world origin.</summary>
        static PolylineCurve Site() => new PolylineCurve(new[]
        {
            new Point3d(1, 1, 0), new Point3d(11, 1, 0), new Point3d(11, 11, 0), new Point3d(1, 11, 0), new Point3d(1, 1, 0),
        });

        static Component_EmbreeShadowPointCloud ShadowScene(object light)
        {
            var shadow = new Component_EmbreeShadowPointCloud();
            shadow.SetInput(0, Scenes.Box(3.5, 6.5, 3.5, 6.5, 1, 3));
            shadow.SetInput(1, Scenes.Grid(0, 0, 0, 10));
            shadow.SetInput(2, light);
            shadow.SetInput(3, 10);
            return shadow;
        }

        [Fact]
        public void FacadeGlareCountsSunInsideTheViewConeAndDropsTheShadedRow()
        {
            var glare = new Component_FacadeGlareAnalysis();
            glare.SetInput(0, Facade());
            glare.SetInput(2, Scenes.Sun(new Vector3d(0, 0.94, -0.342), new Vector3d(0, 0, -1)));
            Assert.Empty(Scenes.Run(glare));
            Assert.Equal(Enumerable.Repeat(1.0, 9), glare.Output<double>(1));
            Assert.Contains("Maximum: 1.00 hours/day", glare.Output<string>(3).Single());
            // Every vertex at 1.00 is red on the mesh, so the legend's 1.00 is red too.
            Assert.Contains("LEGEND_DATA=1.00,255;0;0|", glare.Output<string>(3).Single());

            // A box in front of the lower half: the rays of the lower faces hit it, the upper ones pass over it.
            glare.SetInput(1, Scenes.Box(-1, 11, -3, -2, 0, 4));
            Assert.Empty(Scenes.Run(glare));
            Assert.Equal(new[] { 0, 0, 0, 0.5, 0.5, 0.5, 1, 1, 1 }, glare.Output<double>(1));
            Assert.Equal(9, glare.Output<PointCloud>(2).Single().Count);
            Assert.Equal(Color.FromArgb(0, 0, 255), glare.Output<Mesh>(0).Single().VertexColors[0]);
            Assert.Equal(Color.FromArgb(255, 0, 0), glare.Output<Mesh>(0).Single().VertexColors[8]);

            // Removed and restored by undo: the next solve builds a new scene and device.
            glare.RemovedFromDocument(null);
            Assert.Empty(Scenes.Run(glare));
            Assert.Equal(new[] { 0, 0, 0, 0.5, 0.5, 0.5, 1, 1, 1 }, glare.Output<double>(1));

            // A wall in front of the lower half, then its upper right corner moved left (same box, same counts):
            // the lower right face now sees the sun.
            glare.SetInput(1, Scenes.Quad(new Point3d(-1, -2, 0), new Point3d(11, -2, 0), new Point3d(11, -2, 4), new Point3d(-1, -2, 4)));
            Assert.Empty(Scenes.Run(glare));
            Assert.Equal(new[] { 0, 0, 0, 0.5, 0.5, 0.5, 1, 1, 1 }, glare.Output<double>(1));
            glare.SetInput(1, Scenes.Quad(new Point3d(-1, -2, 0), new Point3d(11, -2, 0), new Point3d(5, -2, 4), new Point3d(-1, -2, 4)));
            Assert.Empty(Scenes.Run(glare));
            Assert.Equal(new[] { 0, 0.5, 1, 0.5, 0.75, 1, 1, 1, 1 }, glare.Output<double>(1));
        }

        [Fact]
        public void FacadeGlareRefusesAMissingOrEmptySunPathInfo()
        {
            var glare = new Component_FacadeGlareAnalysis();
            glare.SetInput(0, Facade());
            Assert.Equal(new[] { "Input a valid Sun Path Info object." }, Scenes.Run(glare));
            glare.SetInput(2, new SunPathInfoGoo());
            Assert.Equal(new[] { "Input a valid Sun Path Info object." }, Scenes.Run(glare));
        }

        [Fact]
        public void SolarEnvelopeKeepsTheColumnsUnderTheContext()
        {
            var envelope = new Component_SolarEnvelopePro();
            envelope.SetInput(0, Site());
            envelope.SetInput(1, Scenes.Quad(new Point3d(0, 0, 21), new Point3d(6, 0, 21), new Point3d(6, 12, 21), new Point3d(0, 12, 21)));
            envelope.SetInput(2, Scenes.Sun(new Vector3d(0, 0, -1)));
            envelope.SetInput(4, 30.0);
            Assert.Empty(Scenes.Run(envelope));

            // Columns x in {1, 3, 5}, y in {1, 3, ..., 11}, voxels z in {0, 2, ..., 20}: the tops at z = 20.
            var points = envelope.Output<Point3d>(2);
            Assert.Equal(18, points.Count);
            Assert.All(points, p => Assert.Equal(20, p.Z));
            Assert.Equal(new double[] { 1, 3, 5 }, points.Select(p => p.X).Distinct().OrderBy(x => x));
            Assert.Equal(6, points.Select(p => p.Y).Distinct().Count());

            Assert.Equal(3 * 6 * 11 * 6, envelope.Output<Mesh>(1).Single().Faces.Count);
            var surface = envelope.Output<Mesh>(0).Single();
            Assert.Equal(2 * 5, surface.Faces.Count);
            Assert.Equal(18, surface.Vertices.Count);

            envelope.RemovedFromDocument(null);
            Assert.Empty(Scenes.Run(envelope));
            Assert.Equal(18, envelope.Output<Point3d>(2).Count);

            // The far corner moved to x = 3 (same box): the right edge x = 6 - y / 4 leaves 6 + 6 + 2 columns.
            envelope.SetInput(1, Scenes.Quad(new Point3d(0, 0, 21), new Point3d(6, 0, 21), new Point3d(3, 12, 21), new Point3d(0, 12, 21)));
            Assert.Empty(Scenes.Run(envelope));
            Assert.Equal(14, envelope.Output<Point3d>(2).Count);
        }

        [Fact]
        public void SolarEnvelopeRefusesAZeroVoxelAndWarnsWhenNothingIsKept()
        {
            var envelope = new Component_SolarEnvelopePro();
            envelope.SetInput(0, Site());
            envelope.SetInput(2, Scenes.Sun(new Vector3d(0, 0, -1)));
            envelope.SetInput(3, 0.0);
            Assert.Equal(new[] { "Voxel Size must be > 0." }, Scenes.Run(envelope));

            // Without context nothing is hit, so no voxel is kept.
            envelope.SetInput(3, 5.0);
            envelope.SetInput(4, 5.0);
            Assert.Equal(new[] { "No valid voxels found." }, Scenes.Run(envelope));
            Assert.Empty(envelope.Output<Mesh>(1));
        }

        [Fact]
        public void ShadowPointCloudOfADirectionalLightLiesUnderTheBox()
        {
            var shadow = ShadowScene(new Vector3d(0, 0, -1));
            Assert.Empty(Scenes.Run(shadow));
            var cloud = shadow.Output<PointCloud>(0).Single();
            Assert.Equal(9, cloud.Count);
            Assert.All(cloud.GetPoints(), p => Assert.True(p.X >= 4 && p.X <= 6 && p.Y >= 4 && p.Y <= 6 && p.Z == 0));
            Assert.All(cloud.GetColors(), c => Assert.Equal(150, c.A));
            Assert.StartsWith("Shadow Cloud (Directional Light): 121 rays", shadow.Output<string>(1).Single());

            shadow.RemovedFromDocument(null);
            Assert.Empty(Scenes.Run(shadow));
            Assert.Equal(9, shadow.Output<PointCloud>(0).Single().Count);

            // A caster with the box's bounding box that covers only 7 of those 9 points.
            shadow.SetInput(0, Scenes.Quad(new Point3d(3.5, 3.5, 1), new Point3d(6.5, 3.5, 3), new Point3d(6.5, 5, 3), new Point3d(3.5, 6.5, 3)));
            Assert.Empty(Scenes.Run(shadow));
            Assert.Equal(7, shadow.Output<PointCloud>(0).Single().Count);
        }

        [Fact]
        public void ShadowPointCloudOfAPointLightIsWiderAndFadesWithDistance()
        {
            var shadow = ShadowScene(new Point3d(5, 5, 10));
            Assert.Empty(Scenes.Run(shadow));
            // The box top's shadow spans 5 -/+ 1.5 * 10 / 7 = [2.86, 7.14]: grid x, y in {3, ..., 7}.
            var cloud = shadow.Output<PointCloud>(0).Single();
            var points = cloud.GetPoints();
            Assert.Equal(25, points.Length);
            Assert.All(points, p => Assert.True(p.X >= 3 && p.X <= 7 && p.Y >= 3 && p.Y <= 7));
            var colors = cloud.GetColors();
            Assert.Equal(255, colors[points.ToList().IndexOf(new Point3d(5, 5, 0))].A);
            Assert.Equal(80, colors[points.ToList().IndexOf(new Point3d(3, 3, 0))].A);
            Assert.StartsWith("Shadow Cloud (Point Light)", shadow.Output<string>(1).Single());
        }

        [Fact]
        public void ShadowPointCloudRefusesBadDensityLightOrReceiver()
        {
            var shadow = ShadowScene(new Vector3d(0, 0, -1));
            shadow.SetInput(3, 0);
            Assert.Equal(new[] { "Density must be at least 1." }, Scenes.Run(shadow));

            shadow.SetInput(3, 10);
            shadow.SetInput(2, 5.0);
            Assert.Equal(new[] { "Light Source must be a valid Point or Vector." }, Scenes.Run(shadow));

            shadow.SetInput(2, new Vector3d(0, 0, -1));
            shadow.SetInput(1, new Mesh());
            Assert.Equal(new[] { "Input a valid Receiving Mesh." }, Scenes.Run(shadow));

            // A vertical receiver: the downward projection runs along it and hits nothing.
            shadow.SetInput(1, Facade());
            Assert.Equal(new[] { "Analysis grid did not hit the receiving mesh." }, Scenes.Run(shadow));
            Assert.Empty(shadow.Output<PointCloud>(0));
        }
    }
}
