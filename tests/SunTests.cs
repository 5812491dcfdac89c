/*
 * Checks the sun path calculator and the sun hour analysis. The calculator's SunPathInfoGoo
 * carries paired downward sun vectors and sky positions, while the analysis takes such an object
 * and assigns hours to each mesh vertex. The analysis tests build their input with Scenes.Sun and
 * a single vertical sun, so the shading under an obstacle can be checked exactly.
 */
using System;
using System.Linq;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using WizardComponent;
using Xunit;

namespace WizardEmbreeUtils.Tests
{
    public class SunTests
    {
        [Fact]
        public void SunPathCalculatorPairsDownwardVectorsWithPositionsOnTheSphere()
        {
            var calc = new Component_SunPathCalculator();
            // Input 5 takes the hours 8 through 17, since Range(8, 10) gives ten values.
            calc.SetInputList(5, Enumerable.Range(8, 10));
            Assert.Empty(Scenes.Run(calc));

            var info = ((SunPathInfoGoo)calc.Output<IGH_Goo>(0).Single()).Value;
            Assert.InRange(info.SunVectors.Count, 470, 490);
            Assert.Equal(info.SunVectors.Count, info.SunPositions.Count);
            for (int i = 0; i < info.SunVectors.Count; i++)
            {
                Assert.Equal(1, info.SunVectors[i].Length, 6);
                Assert.True(info.SunVectors[i].Z < 0);
                // Each position lies on a sphere of radius 100 around the origin, above the
                // horizon, and each paired vector is a unit vector pointing down.
                Assert.Equal(100, info.SunPositions[i].DistanceTo(Point3d.Origin), 6);
                Assert.True(info.SunPositions[i].Z > 0);
            }
            // 34 N in spring: the sun stands in the south, so its vector points north (+Y).
            Assert.True(info.SunVectors.Average(v => v.Y) > 0.3);
            Assert.Equal(100, calc.Output<Point3d>(4).Single().DistanceTo(Point3d.Origin), 6);
            Assert.NotEmpty(calc.Message);

            calc.DrawPreview();
            // After DrawPreview, the clipping box reaches 101.1 in x, 1.1 beyond the sphere's
            // radius.
            Assert.Equal(101.1, calc.ClippingBox.Max.X, 6);
        }

        [Fact]
        public void SunPathCalculatorWarnsWhenStartIsAfterEnd()
        {
            var calc = new Component_SunPathCalculator();
            calc.SetInput(3, new DateTime(2024, 5, 1));
            calc.SetInput(4, new DateTime(2024, 4, 1));
            // A start date after the end date yields no vectors, so the run reports only this
            // warning and outputs nothing.
            Assert.Equal(new[] { "No valid sun vectors were generated." }, Scenes.Run(calc));
            Assert.Empty(calc.Output<IGH_Goo>(0));
        }

        [Fact]
        public void SunHourAnalysisShadesTheVerticesUnderTheObstacle()
        {
            var sunHours = new SunHourAnalysisComponent();
            sunHours.SetInput(0, Scenes.Grid(0, 0, 0, 10));
            sunHours.SetInput(1, Scenes.Quad(new Point3d(4, 4, 2), new Point3d(6, 4, 2), new Point3d(6, 6, 2), new Point3d(4, 6, 2)));
            // An 11 by 11 vertex grid over 0 to 10, a 2 by 2 obstacle at z = 2 over 4 to 6, and
            // one sun straight down.
            sunHours.SetInput(2, Scenes.Sun(new Vector3d(0, 0, -1)));
            Assert.Empty(Scenes.Run(sunHours));

            var hours = sunHours.Output<double>(1);
            Assert.Equal(121, hours.Count);
            Assert.Single(sunHours.OutputTree(1).Paths);
            Assert.Equal(1.0, hours[0]);
            // Vertex (5, 5) is index 5 * 11 + 5 = 60, fully under the obstacle. Vertex (5, 4),
            // index 49, lies on the obstacle's edge, and its 0.5 matches two of its four faces
            // lit, as 0.25 below matches one.
            Assert.Equal(0.0, hours[5 * 11 + 5]);
            Assert.Equal(0.5, hours[4 * 11 + 5]);
            Assert.Contains("Maximum: 1.00 hours/day", sunHours.Output<string>(4).Single());

            sunHours.RemovedFromDocument(null);
            Assert.Empty(Scenes.Run(sunHours));
            // After removal, the run rebuilds its scene and gives the same shading.
            Assert.Equal(0.0, sunHours.Output<double>(1)[5 * 11 + 5]);

            // The obstacle's corner (6, 6) moved in to (5.2, 5.2), same box and counts: one face by (5, 5) is lit.
            sunHours.SetInput(1, Scenes.Quad(new Point3d(4, 4, 2), new Point3d(6, 4, 2), new Point3d(5.2, 5.2, 2), new Point3d(4, 6, 2)));
            Assert.Empty(Scenes.Run(sunHours));
            Assert.Equal(0.25, sunHours.Output<double>(1)[5 * 11 + 5]);
            // The lowest vertex value, 0.25, is cyan on the mesh (0.25 of the face maximum 1), and so in the legend.
            Assert.Contains("LEGEND_DATA=0.25,0;255;255|", sunHours.Output<string>(4).Single());
        }

        [Fact]
        public void SunHourAnalysisRefusesAMissingOrEmptySunPathInfo()
        {
            var sunHours = new SunHourAnalysisComponent();
            sunHours.SetInput(0, Scenes.Grid(0, 0, 0, 2));
            Assert.Equal(new[] { "Input a valid Sun Path Info object." }, Scenes.Run(sunHours));
            sunHours.SetInput(2, new SunPathInfoGoo());
            // An empty SunPathInfoGoo is refused with the same message as a missing one.
            Assert.Equal(new[] { "Input a valid Sun Path Info object." }, Scenes.Run(sunHours));
        }
    }
}
