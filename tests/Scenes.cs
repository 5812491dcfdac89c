using System;
using System.Collections.Generic;
using Grasshopper.Kernel;
using Rhino.Geometry;
using WizardComponent;

namespace WizardEmbreeUtils.Tests
{
    /// <summary>Small scenes that the tests share, and the host's part of solving a component.</summary>
    static class Scenes
    {
        /// <summary>A horizontal plane of n x n square quads of the given size, from (x0, y0) at height z.</summary>
        public static Mesh Grid(double x0, double y0, double z, int n, double size = 1)
        {
            var mesh = new Mesh();
            for (int j = 0; j <= n; j++)
                for (int i = 0; i <= n; i++)
                    mesh.Vertices.Add(new Point3d(x0 + i * size, y0 + j * size, z));
            for (int j = 0; j < n; j++)
                for (int i = 0; i < n; i++)
                    mesh.Faces.AddFace(j * (n + 1) + i, j * (n + 1) + i + 1, (j + 1) * (n + 1) + i + 1, (j + 1) * (n + 1) + i);
            return mesh;
        }

        /// <summary>One quad face a-b-c-d.</summary>
        public static Mesh Quad(Point3d a, Point3d b, Point3d c, Point3d d)
        {
            var mesh = new Mesh();
            mesh.Vertices.Add(a); mesh.Vertices.Add(b); mesh.Vertices.Add(c); mesh.Vertices.Add(d);
            mesh.Faces.AddFace(0, 1, 2, 3);
            return mesh;
        }

        /// <summary>A closed, outward-wound box.</summary>
        public static Mesh Box(double x0, double x1, double y0, double y1, double z0, double z1) =>
            Mesh.CreateFromBox(new Box(Plane.WorldXY, new Interval(x0, x1), new Interval(y0, y1), new Interval(z0, z1)), 1, 1, 1);

        /// <summary>A Sun Path Info of the given sun vectors, all on one day.</summary>
        public static SunPathInfoGoo Sun(params Vector3d[] vectors)
        {
            var info = new SunPathInfo { StartDate = new DateTime(2024, 6, 21), EndDate = new DateTime(2024, 6, 21) };
            foreach (var v in vectors)
            {
                info.SunVectors.Add(v);
                info.SunPositions.Add(Point3d.Origin - v * 100);
            }
            return new SunPathInfoGoo(info);
        }

        /// <summary>Solves a component and returns the texts of its runtime messages.</summary>
        public static List<string> Run(GH_Component component)
        {
            component.Solve();
            var texts = new List<string>();
            foreach (var m in component.RuntimeMessages) texts.Add(m.Text);
            return texts;
        }
    }
}
