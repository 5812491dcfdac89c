/*
 * Maps component names to Grasshopper exposure levels, letting a text file beside the assembly
 * override a built-in default table. GetExposure reads through LoadOverrides. LoadOverrides
 * creates the file from the defaults when it is absent, then parses it into a case-insensitive
 * cache that is rebuilt whenever the file's last-write time changes. SaveAllOverrides rewrites the
 * whole file from the default table merged with given values, then clears the cache so the next
 * lookup rereads it. All state is static and shared across the process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Grasshopper.Kernel;

namespace WizardEmbreeUtils
{
    public static class ExposureOverrideLoader
    {
        /// <summary>
        /// Parsed overrides keyed by lowercased name; null means the file has not been loaded since
        /// start or since the last invalidation.
        /// </summary>
        private static Dictionary<string, GH_Exposure> _cache;
        private static string _filePath;
        /// <summary>
        /// UTC last-write time of the file when _cache was built; a different time on disk triggers
        /// a reparse.
        /// </summary>
        private static DateTime _lastFileWrite = DateTime.MinValue;

        /// <summary>
        /// Resolved on first access to ExposureOverrides.md in the directory of the assembly
        /// holding this class; later calls reuse the stored path.
        /// </summary>
        public static string FilePath
        {
            get
            {
                if (_filePath == null)
                {
                    string dllDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    _filePath = Path.Combine(dllDir, "ExposureOverrides.md");
                }
                return _filePath;
            }
        }

        /// <summary>
        /// Returns the file's exposure for componentName when its line parsed to a known word,
        /// otherwise defaultExposure, including when loading failed and null came back. For
        /// example, a line "QuickMeasure | hidden" makes GetExposure("quickmeasure", tertiary)
        /// return hidden.
        /// </summary>
        public static GH_Exposure GetExposure(string componentName, GH_Exposure defaultExposure)
        {
            var overrides = LoadOverrides();
            if (overrides != null && overrides.TryGetValue(componentName.ToLowerInvariant(), out GH_Exposure exposure))
                return exposure;
            return defaultExposure;
        }

        /// <summary>
        /// Copies the built-in table in order, without section labels; the file plays no part.
        /// </summary>
        public static List<(string Name, GH_Exposure Default)> GetAllDefaults()
        {
            return _defaults.Select(d => (d.Name, d.Exposure)).ToList();
        }

        /// <summary>
        /// Resolves each default-table name through GetExposure, so the result reflects the file,
        /// but names present only in the file are left out.
        /// </summary>
        public static Dictionary<string, GH_Exposure> GetCurrentExposures()
        {
            var result = new Dictionary<string, GH_Exposure>(StringComparer.OrdinalIgnoreCase);
            foreach (var def in _defaults)
            {
                result[def.Name] = GetExposure(def.Name, def.Exposure);
            }
            return result;
        }

        /// <summary>
        /// Writes one line per default-table entry, taking the caller's value where overrides has
        /// that name and the default otherwise; names outside the table are dropped. Whether the
        /// lookup ignores case depends on the comparer of the dictionary passed in.
        /// </summary>
        public static bool SaveAllOverrides(Dictionary<string, GH_Exposure> overrides)
        {
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("# Component Exposure Overrides");
                sb.AppendLine("#");
                sb.AppendLine("# Edit this file to override the default visibility of components.");
                sb.AppendLine("# If this file is deleted, it will be auto-generated with default values.");
                sb.AppendLine("#");
                sb.AppendLine("# Format:  ComponentName | Exposure");
                sb.AppendLine("#");
                sb.AppendLine("# Valid Exposure values:");
                sb.AppendLine("#   primary, secondary, tertiary, quarternary, quinary, senary, septenary, hidden");
                sb.AppendLine("#");
                sb.AppendLine("# Lines starting with # are comments and are ignored.");
                sb.AppendLine("# Component names are case-insensitive.");
                sb.AppendLine();

                // A section header precedes only entries whose Section is non-empty, reproducing
                // the grouping of _defaults.
                foreach (var def in _defaults)
                {
                    if (!string.IsNullOrEmpty(def.Section))
                        sb.AppendLine($"# --- {def.Section} ---");

                    GH_Exposure val = def.Exposure;
                    if (overrides.TryGetValue(def.Name, out GH_Exposure custom))
                        val = custom;

                    sb.AppendLine($"{def.Name} | {ExposureToString(val)}");
                }

                // A write failure leaves the previous file and cache untouched, and returns false
                // so callers know the save failed.
                File.WriteAllText(FilePath, sb.ToString());
                // Clearing forces a reparse even if the new write time happens to equal the cached
                // one.
                InvalidateCache();
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Resetting both fields makes LoadOverrides reread the file on its next call.
        /// </summary>
        public static void InvalidateCache()
        {
            _cache = null;
            _lastFileWrite = DateTime.MinValue;
        }

        /// <summary>
        /// Returns the cached dictionary while the file's last-write time is unchanged; otherwise
        /// rebuilds it from scratch, so deleted lines stop overriding. Any exception is caught and
        /// turned into null.
        /// </summary>
        private static Dictionary<string, GH_Exposure> LoadOverrides()
        {
            try
            {
                if (!File.Exists(FilePath))
                    GenerateDefaultFile();

                var fileWrite = File.GetLastWriteTimeUtc(FilePath);
                if (_cache != null && fileWrite == _lastFileWrite)
                    return _cache;

                _cache = new Dictionary<string, GH_Exposure>(StringComparer.OrdinalIgnoreCase);
                // The time is taken before reading, so an edit made during parsing gets a later
                // time and causes another reload on the next call.
                _lastFileWrite = fileWrite;

                foreach (var line in File.ReadAllLines(FilePath))
                {
                    var trimmed = line.Trim();
                    if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith("#"))
                        continue;

                    // Empty pieces are dropped, so "A || hidden" still yields two parts, while "A
                    // | b | c" or a line with no value is skipped.
                    var parts = trimmed.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length != 2)
                        continue;

                    string name = parts[0].Trim().ToLowerInvariant();
                    string expStr = parts[1].Trim().ToLowerInvariant();

                    // Unknown exposure words are ignored, and a repeated name keeps the value from
                    // its last valid line.
                    if (TryParseExposure(expStr, out GH_Exposure exposure))
                        _cache[name] = exposure;
                }
                return _cache;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Writes the same header and grouped table as SaveAllOverrides, using defaults only. Any
        /// write error is swallowed; if no file results, the read in LoadOverrides fails and
        /// lookups fall back to their defaults.
        /// </summary>
        private static void GenerateDefaultFile()
        {
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("# Component Exposure Overrides");
                sb.AppendLine("#");
                sb.AppendLine("# Edit this file to override the default visibility of components.");
                sb.AppendLine("# If this file is deleted, it will be auto-generated with default values.");
                sb.AppendLine("#");
                sb.AppendLine("# Format:  ComponentName | Exposure");
                sb.AppendLine("#");
                sb.AppendLine("# Valid Exposure values:");
                sb.AppendLine("#   primary, secondary, tertiary, quarternary, quinary, senary, septenary, hidden");
                sb.AppendLine("#");
                sb.AppendLine("# Lines starting with # are comments and are ignored.");
                sb.AppendLine("# Component names are case-insensitive.");
                sb.AppendLine();

                foreach (var def in _defaults)
                {
                    if (!string.IsNullOrEmpty(def.Section))
                        sb.AppendLine($"# --- {def.Section} ---");
                    sb.AppendLine($"{def.Name} | {ExposureToString(def.Exposure)}");
                }

                File.WriteAllText(FilePath, sb.ToString());
            }
            catch { }
        }

        /// <summary>
        /// Produces the lowercase words TryParseExposure accepts; any value outside the eight
        /// listed members is written as hidden.
        /// </summary>
        public static string ExposureToString(GH_Exposure exposure)
        {
            switch (exposure)
            {
                case GH_Exposure.primary: return "primary";
                case GH_Exposure.secondary: return "secondary";
                case GH_Exposure.tertiary: return "tertiary";
                case GH_Exposure.quarternary: return "quarternary";
                case GH_Exposure.quinary: return "quinary";
                case GH_Exposure.senary: return "senary";
                case GH_Exposure.septenary: return "septenary";
                case GH_Exposure.hidden: return "hidden";
                default: return "hidden";
            }
        }

        /// <summary>
        /// Matches exact lowercase words only, so callers must lowercase first, as LoadOverrides
        /// does; on no match exposure is set to hidden and false is returned.
        /// </summary>
        public static bool TryParseExposure(string value, out GH_Exposure exposure)
        {
            switch (value)
            {
                case "primary": exposure = GH_Exposure.primary; return true;
                case "secondary": exposure = GH_Exposure.secondary; return true;
                case "tertiary": exposure = GH_Exposure.tertiary; return true;
                case "quarternary": exposure = GH_Exposure.quarternary; return true;
                case "quinary": exposure = GH_Exposure.quinary; return true;
                case "senary": exposure = GH_Exposure.senary; return true;
                case "septenary": exposure = GH_Exposure.septenary; return true;
                case "hidden": exposure = GH_Exposure.hidden; return true;
                default: exposure = GH_Exposure.hidden; return false;
            }
        }

        /// <summary>
        /// Order here fixes the file layout and the order of GetAllDefaults; a non-empty Section
        /// opens a new commented group, and Name is the key matched against file lines.
        /// </summary>
        private static readonly (string Section, string Name, GH_Exposure Exposure)[] _defaults =
        {
            // Primary Exposure (Main Analysis)
            ("Primary Exposure (Main Analysis)", "SunPathCalculator", GH_Exposure.primary),
            ("", "TrueNorthVector", GH_Exposure.primary),
            ("", "SolarRadiationAnalysis", GH_Exposure.primary),
            ("", "DaylightFactor", GH_Exposure.primary),
            ("", "ExteriorLightAnalysis", GH_Exposure.primary),
            ("", "SkyDomeLighting", GH_Exposure.primary),
            ("", "AnnualSolarRadiation", GH_Exposure.primary),
            ("", "InteriorLightAnalysis", GH_Exposure.primary),
            ("", "InteriorLightRenderer", GH_Exposure.primary),

            // Secondary Exposure (Environmental Analysis)
            ("Secondary Exposure (Environmental Analysis)", "FacadeGlareAnalysis", GH_Exposure.secondary),
            ("", "UrbanViewSkyAnalysis", GH_Exposure.secondary),
            ("", "ViewFactorAnalysis", GH_Exposure.secondary),
            ("", "WindExposureAnalysis", GH_Exposure.secondary),
            ("", "WindParticleTracer", GH_Exposure.secondary),
            ("", "ReflectedSunlightAnalysis", GH_Exposure.secondary),
            ("", "ProjectorSimulatorCloud", GH_Exposure.secondary),

            // Tertiary Exposure (Visualization & Utilities)
            ("Tertiary Exposure (Visualization & Utilities)", "SolarEnvelopeEmbree", GH_Exposure.tertiary),
            ("", "SkyDomeVisualizer", GH_Exposure.tertiary),
            ("", "AnalysisVisualizer", GH_Exposure.tertiary),
            ("", "LiDARSimulator", GH_Exposure.tertiary),
            ("", "DaylightRayVisualizer", GH_Exposure.tertiary),
            ("", "QuickMeasure", GH_Exposure.tertiary),

            // Quarternary Exposure (Geometric Analysis & Projection)
            ("Quarternary Exposure (Geometric Analysis)", "EmbreeLineOfSight", GH_Exposure.quarternary),
            ("", "EmbreeShadowPointCloud", GH_Exposure.quarternary),
            ("", "MeshPerspectiveProjectEmbree", GH_Exposure.quarternary),

            // Quinary Exposure (Projection Tools)
            ("Quinary Exposure (Projection Tools)", "BitmapProjector", GH_Exposure.quinary),
            ("", "ImageProjector", GH_Exposure.quinary),
            ("", "MeshProjector", GH_Exposure.quinary),
            ("", "ProjectedRayCollider", GH_Exposure.quinary),

            // Senary Exposure (Advanced Rendering & Fabrication)
            ("Senary Exposure (Advanced Rendering & Fabrication)", "VoxelShell", GH_Exposure.senary),
            ("", "PhysicallyBasedCaustics", GH_Exposure.senary),
            ("", "LightBeamRenderer", GH_Exposure.hidden),
            ("", "MeshThicknessAnalysis", GH_Exposure.hidden),
            ("", "CNCAccessibilityAnalysis", GH_Exposure.hidden),

            // Hidden Exposure (WIP & Utilities)
            ("Hidden Exposure (WIP & Utilities)", "ReportExporter", GH_Exposure.hidden),
            ("", "GlobalIlluminationRenderer", GH_Exposure.hidden),
            ("", "ProjectorSimulator", GH_Exposure.hidden),
        };
    }
}
