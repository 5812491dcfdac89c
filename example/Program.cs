// The host example: does the host's part (Grasshopper's, here its stand-in's). It loads the plug-in
// assembly, reads its assembly info, creates every component it finds, and solves one small definition:
// a Sun Path Calculator feeding a Sun Hour Analysis of a ground mesh under a box.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;

static class Program
{
    static void Main()
    {
        var plugin = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WizardEmbreeUtils.dll"));

        var info = (GH_AssemblyInfo)Activator.CreateInstance(plugin.GetTypes().First(t => t.IsSubclassOf(typeof(GH_AssemblyInfo))));
        Console.WriteLine($"Plug-in: {info.Name} {info.Version} (assembly {info.AssemblyVersion}), id {info.Id}, by {info.AuthorName} <{info.AuthorContact}>");

        var components = plugin.GetTypes()
            .Where(t => t.IsSubclassOf(typeof(GH_Component)) && !t.IsAbstract)
            .Select(t => (GH_Component)Activator.CreateInstance(t))
            .OrderBy(c => c.SubCategory).ThenBy(c => c.Name).ToList();
        Console.WriteLine($"{components.Count} components:");
        foreach (var c in components)
            Console.WriteLine($"  {c.Name,-36} {c.SubCategory,-24} {c.Exposure,-12} {c.ComponentGuid}");

        // Sun Path Calculator with its defaults (34 N, 1 E, 4 March to 21 April) at hours 8 to 17.
        var sunPath = components.First(c => c.Name == "Sun Path Calculator");
        sunPath.SetInputList(5, Enumerable.Range(8, 10));
        sunPath.Solve();
        Report(sunPath);
        Console.WriteLine($"  sun vectors: {sunPath.Output<Vector3d>(1).Count}, location: {sunPath.Message}");

        // Sun Hour Analysis: a 20 x 20 ground of unit quads, shaded by a 4 x 4 x 2 box standing 3 above it.
        var ground = new Mesh();
        for (int y = 0; y <= 20; y++)
            for (int x = 0; x <= 20; x++)
                ground.Vertices.Add(new Point3d(x, y, 0));
        for (int y = 0; y < 20; y++)
            for (int x = 0; x < 20; x++)
                ground.Faces.AddFace(y * 21 + x, y * 21 + x + 1, (y + 1) * 21 + x + 1, (y + 1) * 21 + x);
        var box = Mesh.CreateFromBox(new Box(Plane.WorldXY, new Interval(8, 12), new Interval(8, 12), new Interval(3, 5)), 1, 1, 1);

        var sunHours = components.First(c => c.Name == "Sun Hour Analysis");
        sunHours.SetInput(0, ground);
        sunHours.SetInput(1, box);
        sunHours.SetInput(2, sunPath.Output<IGH_Goo>(0)[0]);
        sunHours.Solve();
        Report(sunHours);
        var hours = sunHours.Output<double>(1);
        Console.WriteLine($"  vertices: {hours.Count}, sun hours per day: min {hours.Min():F2}, max {hours.Max():F2}, average {hours.Average():F2}");
        Console.WriteLine(sunHours.Output<string>(4).FirstOrDefault());
    }

    static void Report(GH_Component component)
    {
        Console.WriteLine();
        Console.WriteLine($"Solved {component.Name}:");
        foreach (var (level, text) in component.RuntimeMessages)
            Console.WriteLine($"  {level}: {text}");
    }
}
