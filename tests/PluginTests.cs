/*
 * Checks the plug-in the way the Grasshopper host discovers it through reflection: exactly one
 * assembly info, and every concrete component with a distinct guid, the Wizard category, and
 * either a 24x24 icon or none. Both tests share the exposure overrides file at one path. They
 * write it through Edit, read tiers back through each component's Exposure, and delete it in
 * finally so the other test starts with no file.
 */
using System;
using System.IO;
using System.Linq;
using Grasshopper.Kernel;
using WizardComponent;
using Xunit;

namespace WizardEmbreeUtils.Tests
{
    /// <summary>The host's view of the plug-in, and the exposure overrides file (one class: they share the file).</summary>
    public class PluginTests
    {
        /// <summary>
        /// Builds one instance of each concrete GH_Component subclass in the plug-in assembly
        /// through its parameterless constructor, as the host would list them.
        /// </summary>
        static GH_Component[] Components() => typeof(CompSettings).Assembly.GetTypes()
            .Where(t => t.IsSubclassOf(typeof(GH_Component)) && !t.IsAbstract)
            .Select(t => (GH_Component)Activator.CreateInstance(t)).ToArray();

        static int _edits;

        /// <summary>Writes the overrides file as a user's later edit would (a newer write time).</summary>
        static void Edit(string text)
        {
            File.WriteAllText(ExposureOverrideLoader.FilePath, text);
            // Each edit puts the write time one more second ahead of now, so every edit carries a
            // newer time than the one before, even within one clock tick.
            File.SetLastWriteTimeUtc(ExposureOverrideLoader.FilePath, DateTime.UtcNow.AddSeconds(++_edits));
        }

        [Fact]
        public void HostFindsInfoAndEveryComponentWithUniqueGuidsIconsAndTiers()
        {
            var info = typeof(CompSettings).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(GH_AssemblyInfo))).ToList();
            Assert.Single(info);
            Assert.Equal("WizardEmbreeUtils", ((GH_AssemblyInfo)Activator.CreateInstance(info[0])).Name);

            var components = Components();
            Assert.NotEmpty(components);
            Assert.Equal(components.Length, components.Select(c => c.ComponentGuid).Distinct().Count());
            Assert.All(components, c => Assert.Equal("Wizard", c.Category));
            // Only the four components whose settings give no icon are drawn without one.
            Assert.Equal(new[] { "CNC Accessibility Analysis", "Global Illumination", "Light Beam Renderer", "Mesh Thickness Analysis" },
                components.Where(c => c.IconImage == null).Select(c => c.Name).OrderBy(n => n, StringComparer.Ordinal));
            Assert.All(components.Where(c => c.IconImage != null), c => Assert.Equal((24, 24), (c.IconImage.Width, c.IconImage.Height)));

            // Every component takes its tier from the table: set every listed name to a tier no default uses.
            try
            {
                // Sets every default name to septenary, so any component that takes its tier from
                // elsewhere fails the next assertion.
                Edit(string.Concat(ExposureOverrideLoader.GetAllDefaults().Select(d => $"{d.Name} | septenary\n")));
                Assert.All(components, c => Assert.Equal(GH_Exposure.septenary, c.Exposure));
            }
            finally { File.Delete(ExposureOverrideLoader.FilePath); }
        }

        [Fact]
        public void OverridesFileIsWrittenWithDefaultsAndItsLinesChangeTiers()
        {
            // With no file present, the first Exposure read is expected to write the file out with
            // every default.
            File.Delete(ExposureOverrideLoader.FilePath);
            try
            {
                Assert.Equal(GH_Exposure.primary, new Component_SunPathCalculator().Exposure);
                var lines = File.ReadAllLines(ExposureOverrideLoader.FilePath);
                foreach (var (name, tier) in ExposureOverrideLoader.GetAllDefaults())
                    Assert.Contains($"{name} | {ExposureOverrideLoader.ExposureToString(tier)}", lines);

                // Keeps the defaults and appends the overrides after them. The test expects the
                // later SunPathCalculator line to win, and an unreadable tier to leave
                // QuickMeasure at tertiary.
                Edit(string.Join("\n", lines) + "\nSunPathCalculator | hidden\nQuickMeasure | nonsense\n");
                Assert.Equal(GH_Exposure.hidden, new Component_SunPathCalculator().Exposure);
                Assert.Equal(GH_Exposure.tertiary, CompSettings.quickmeasure_exposure);
            }
            finally { File.Delete(ExposureOverrideLoader.FilePath); }
        }
    }
}
