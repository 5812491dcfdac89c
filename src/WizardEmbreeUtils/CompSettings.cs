/*
 * Holds registration values for 37 named components: for each, an exposure tier read through
 * ExposureOverrideLoader.GetExposure, a fixed Guid, and for 27 of them a Bitmap icon from the
 * embedded resources. The exposure members are get-only properties, so GetExposure runs with its
 * string key and default tier on every read rather than once. The Guid and Bitmap members are
 * static fields, assigned a single time when the class is first initialized. Default tiers rise in
 * blocks that follow the order of the entries: primary, secondary, tertiary, quarternary, quinary,
 * senary, then hidden.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;

namespace WizardEmbreeUtils
{
    public static partial class CompSettings
    {
        // SunPathCalculator
        public static GH_Exposure sunpathcalculator_exposure { get { return ExposureOverrideLoader.GetExposure("SunPathCalculator", GH_Exposure.primary); } }
        /// <summary>
        /// The string passed to GetExposure is the lookup key, and the second argument is the
        /// default tier; the key is independent of the field names. A Guid like this one identifies
        /// a Grasshopper object in saved definitions when it is returned as that object's
        /// ComponentGuid, so changing it once files exist would stop those files from matching the
        /// component.
        /// </summary>
        public static Guid sunpathcalculator_guid = new Guid("FEA8E3D0-5A38-4A7A-B8E2-9C7D6B5A4F3E");
        /// <summary>
        /// Static field initializers run inside the type initializer. If reading any resource here
        /// threw, the failure would surface as a TypeInitializationException on first use of any
        /// member of this class, the exposure properties included.
        /// </summary>
        public static Bitmap sunpathcalculator_icon = Properties.Resources.sunpath;

        // TrueNorthVector
        public static GH_Exposure truenorthvector_exposure { get { return ExposureOverrideLoader.GetExposure("TrueNorthVector", GH_Exposure.primary); } }
        /// <summary>
        /// TrueNorthVector declares a Guid but no icon field, unlike SunPathCalculator above.
        /// </summary>
        public static Guid truenorthvector_guid = new Guid("1E9A8F5B-3B1A-4C4B-9B2F-9D4A7E8B1C6A");

        // SolarRadiationAnalysis
        public static GH_Exposure solarradiationanalysis_exposure { get { return ExposureOverrideLoader.GetExposure("SolarRadiationAnalysis", GH_Exposure.primary); } }
        /// <summary>
        /// Like TrueNorthVector, this entry has no icon field.
        /// </summary>
        public static Guid solarradiationanalysis_guid = new Guid("DE59C470-C1A2-4D48-8928-47261B78D88C");

        // DaylightFactor
        public static GH_Exposure daylightfactor_exposure { get { return ExposureOverrideLoader.GetExposure("DaylightFactor", GH_Exposure.primary); } }
        /// <summary>
        /// For example, reading daylightfactor_exposure calls GetExposure("DaylightFactor",
        /// GH_Exposure.primary) and returns whatever that call returns.
        /// </summary>
        public static Guid daylightfactor_guid = new Guid("E9E59D18-EBA0-4FD0-B03A-4A330E4D2F11");
        /// <summary>
        /// Each icon field names a distinct generated resource property, so renaming the resource
        /// requires editing the matching line here.
        /// </summary>
        public static Bitmap daylightfactor_icon = Properties.Resources.factor;

        // ExteriorLightAnalysis
        public static GH_Exposure exteriorlightanalysis_exposure { get { return ExposureOverrideLoader.GetExposure("ExteriorLightAnalysis", GH_Exposure.primary); } }
        /// <summary>
        /// Every Guid in this class must stay unique, because Grasshopper treats two objects with
        /// the same ComponentGuid as the same object.
        /// </summary>
        public static Guid exteriorlightanalysis_guid = new Guid("AF66622E-156E-4102-A3B1-2F2883B6322D");
        public static Bitmap exteriorlightanalysis_icon = Properties.Resources.exterior;

        // SkyDomeLighting
        public static GH_Exposure skydomelighting_exposure { get { return ExposureOverrideLoader.GetExposure("SkyDomeLighting", GH_Exposure.primary); } }
        public static Guid skydomelighting_guid = new Guid("940A740E-F21B-42A6-9CD4-6DAD86F5D4D9");
        /// <summary>
        /// SkyDomeLighting's icon is the domelight resource, separate from the skydome resource
        /// used by SkyDomeVisualiser further down.
        /// </summary>
        public static Bitmap skydomelighting_icon = Properties.Resources.domelight;

        // AnnualSolarRadiation
        public static GH_Exposure annualsolarradiation_exposure { get { return ExposureOverrideLoader.GetExposure("AnnualSolarRadiation", GH_Exposure.primary); } }
        /// <summary>
        /// All nine entries from SunPathCalculator to InteriorLightRenderer pass
        /// GH_Exposure.primary as their default tier.
        /// </summary>
        public static Guid annualsolarradiation_guid = new Guid("3D237562-868B-418E-A9B0-373E5F8FB229");
        public static Bitmap annualsolarradiation_icon = Properties.Resources.radiation;

        // InteriorLightAnalysis
        public static GH_Exposure interiorlightanalysis_exposure { get { return ExposureOverrideLoader.GetExposure("InteriorLightAnalysis", GH_Exposure.primary); } }
        public static Guid interiorlightanalysis_guid = new Guid("6CBCBD95-310B-45BE-93B6-C1AEF0DD3E6F");
        /// <summary>
        /// InteriorLightAnalysis has an icon, while InteriorLightRenderer below has none.
        /// </summary>
        public static Bitmap interiorlightanalysis_icon = Properties.Resources.interior;

        // InteriorLightRenderer
        public static GH_Exposure interiorlightrenderer_exposure { get { return ExposureOverrideLoader.GetExposure("InteriorLightRenderer", GH_Exposure.primary); } }
        /// <summary>
        /// InteriorLightRenderer is the last entry with a primary default and declares no icon
        /// field.
        /// </summary>
        public static Guid interiorlightrenderer_guid = new Guid("ABCD1234-5678-4321-BEEF-0123456789EF");

        // FacadeGlareAnalysis
        public static GH_Exposure facadeglareanalysis_exposure { get { return ExposureOverrideLoader.GetExposure("FacadeGlareAnalysis", GH_Exposure.secondary); } }
        /// <summary>
        /// From here on, the seven entries through ProjectorSimulatorCloud pass
        /// GH_Exposure.secondary. In Grasshopper each tier places the component in a separate
        /// section of its toolbar panel.
        /// </summary>
        public static Guid facadeglareanalysis_guid = new Guid("31C46D53-AFC4-49D5-BCB1-939CF483F708");
        public static Bitmap facadeglareanalysis_icon = Properties.Resources.glare;

        // UrbanViewSkyAnalysis
        public static GH_Exposure urbanviewskyanalysis_exposure { get { return ExposureOverrideLoader.GetExposure("UrbanViewSkyAnalysis", GH_Exposure.secondary); } }
        /// <summary>
        /// The key and default work the same way as above: only the string key and the default tier
        /// differ between entries.
        /// </summary>
        public static Guid urbanviewskyanalysis_guid = new Guid("CD4B0FEE-C26E-4556-9D26-F8CF2E832A58");
        public static Bitmap urbanviewskyanalysis_icon = Properties.Resources.urban;

        // ViewFactorAnalysis
        public static GH_Exposure viewfactoranalysis_exposure { get { return ExposureOverrideLoader.GetExposure("ViewFactorAnalysis", GH_Exposure.secondary); } }
        public static Guid viewfactoranalysis_guid = new Guid("53400D4E-45E2-46A3-BAB9-C4BE54DECB3B");
        public static Bitmap viewfactoranalysis_icon = Properties.Resources.viewfactor;

        // WindExposureAnalysis
        public static GH_Exposure windexposureanalysis_exposure { get { return ExposureOverrideLoader.GetExposure("WindExposureAnalysis", GH_Exposure.secondary); } }
        /// <summary>
        /// WindExposureAnalysis and WindParticleTracer use separate keys, so their tiers are looked
        /// up independently.
        /// </summary>
        public static Guid windexposureanalysis_guid = new Guid("8ABE370E-9175-4C05-9E75-A2455B1133D4");
        public static Bitmap windexposureanalysis_icon = Properties.Resources.windexposure;

        // WindParticleTracer
        public static GH_Exposure windparticletracer_exposure { get { return ExposureOverrideLoader.GetExposure("WindParticleTracer", GH_Exposure.secondary); } }
        public static Guid windparticletracer_guid = new Guid("8A303273-13D8-4C06-B716-A5A435CE52AD");
        public static Bitmap windparticletracer_icon = Properties.Resources.windtracer;

        // ReflectedSunlightAnalysis
        public static GH_Exposure reflectedsunlightanalysis_exposure { get { return ExposureOverrideLoader.GetExposure("ReflectedSunlightAnalysis", GH_Exposure.secondary); } }
        /// <summary>
        /// ReflectedSunlightAnalysis declares no icon field.
        /// </summary>
        public static Guid reflectedsunlightanalysis_guid = new Guid("B2A9DCDC-1A74-470E-B025-E249F585DD89");

        // ProjectorSimulatorCloud
        public static GH_Exposure projectorsimulatorcloud_exposure { get { return ExposureOverrideLoader.GetExposure("ProjectorSimulatorCloud", GH_Exposure.secondary); } }
        /// <summary>
        /// ProjectorSimulatorCloud has a different key from ProjectorSimulator near the end, so the
        /// two are looked up separately and carry distinct Guids.
        /// </summary>
        public static Guid projectorsimulatorcloud_guid = new Guid("A6112D2C-9493-4DC0-AF60-2A432E0AB97B");

        // SolarEnvelopeEmbree
        public static GH_Exposure solarenvelopeembree_exposure { get { return ExposureOverrideLoader.GetExposure("SolarEnvelopeEmbree", GH_Exposure.tertiary); } }
        /// <summary>
        /// The six entries from SolarEnvelopeEmbree through QuickMeasure pass GH_Exposure.tertiary.
        /// </summary>
        public static Guid solarenvelopeembree_guid = new Guid("D75C47B4-9F54-4B83-BF9E-D506E049F108");
        public static Bitmap solarenvelopeembree_icon = Properties.Resources.solarenv;

        // SkyDomeVisualiser
        public static GH_Exposure skydomevisualiser_exposure { get { return ExposureOverrideLoader.GetExposure("SkyDomeVisualizer", GH_Exposure.tertiary); } }
        /// <summary>
        /// The key passed is spelled "SkyDomeVisualizer" with a z, while the member names use an s.
        /// Any value matched by GetExposure for this entry must use the key's spelling, not the
        /// field's.
        /// </summary>
        public static Guid skydomevisualiser_guid = new Guid("171B4E54-60CD-4AC4-A90E-2E81E992646C");
        public static Bitmap skydomevisualiser_icon = Properties.Resources.skydome;

        // AnalysisVisualizer
        public static GH_Exposure analysisvisualizer_exposure { get { return ExposureOverrideLoader.GetExposure("AnalysisVisualizer", GH_Exposure.tertiary); } }
        /// <summary>
        /// AnalysisVisualizer's icon comes from the legend resource.
        /// </summary>
        public static Guid analysisvisualizer_guid = new Guid("96EE61F7-9F10-41C3-92F4-C2CB6863944A");
        public static Bitmap analysisvisualizer_icon = Properties.Resources.legend;

        // LiDARSimulator
        public static GH_Exposure lidarsimulator_exposure { get { return ExposureOverrideLoader.GetExposure("LiDARSimulator", GH_Exposure.tertiary); } }
        /// <summary>
        /// Entry names here are the keys given to GetExposure, not class names, so renaming a
        /// component class does not change its lookup key unless the string is edited too.
        /// </summary>
        public static Guid lidarsimulator_guid = new Guid("CC9ED583-F9F8-48F2-A71C-BBBF31DE2696");
        public static Bitmap lidarsimulator_icon = Properties.Resources.lidar;

        // DaylightRayVisualizer
        public static GH_Exposure daylightrayvisualizer_exposure { get { return ExposureOverrideLoader.GetExposure("DaylightRayVisualizer", GH_Exposure.tertiary); } }
        public static Guid daylightrayvisualizer_guid = new Guid("D0C7E3B4-F18A-4FB9-96CB-24C382117127");
        public static Bitmap daylightrayvisualizer_icon = Properties.Resources.rayviz;

        // QuickMeasure
        public static GH_Exposure quickmeasure_exposure { get { return ExposureOverrideLoader.GetExposure("QuickMeasure", GH_Exposure.tertiary); } }
        /// <summary>
        /// QuickMeasure is the last tertiary entry, and its icon is the dmeasure resource.
        /// </summary>
        public static Guid quickmeasure_guid = new Guid("6C038F51-4112-424C-A916-F70F5F50B643");
        public static Bitmap quickmeasure_icon = Properties.Resources.dmeasure;

        // EmbreeLineOfSight
        public static GH_Exposure embreelineofsight_exposure { get { return ExposureOverrideLoader.GetExposure("EmbreeLineOfSight", GH_Exposure.quarternary); } }
        /// <summary>
        /// The three entries through MeshPerspectiveProjectEmbree pass GH_Exposure.quarternary, the
        /// spelling used by Grasshopper's enum member.
        /// </summary>
        public static Guid embreelineofsight_guid = new Guid("ADE77BA5-F84D-42CA-A8AF-905EEEA12AB2");
        public static Bitmap embreelineofsight_icon = Properties.Resources.linesight;

        // EmbreeShadowPointCloud
        public static GH_Exposure embreeshadowpointcloud_exposure { get { return ExposureOverrideLoader.GetExposure("EmbreeShadowPointCloud", GH_Exposure.quarternary); } }
        /// <summary>
        /// EmbreeShadowPointCloud's icon is the pcloudshadow resource.
        /// </summary>
        public static Guid embreeshadowpointcloud_guid = new Guid("58243A8C-1771-46F5-98F8-05772F86FAEB");
        public static Bitmap embreeshadowpointcloud_icon = Properties.Resources.pcloudshadow;

        // MeshPerspectiveProjectEmbree
        public static GH_Exposure meshperspectiveprojectembree_exposure { get { return ExposureOverrideLoader.GetExposure("MeshPerspectiveProjectEmbree", GH_Exposure.quarternary); } }
        public static Guid meshperspectiveprojectembree_guid = new Guid("37205530-5EDA-483B-B362-B2218DD59653");
        public static Bitmap meshperspectiveprojectembree_icon = Properties.Resources.meshproject;

        // BitmapProjector
        public static GH_Exposure bitmapprojector_exposure { get { return ExposureOverrideLoader.GetExposure("BitmapProjector", GH_Exposure.quinary); } }
        /// <summary>
        /// The four projector entries from BitmapProjector through ProjectedRayCollider pass
        /// GH_Exposure.quinary.
        /// </summary>
        public static Guid bitmapprojector_guid = new Guid("9D8E275D-0C86-4DF9-9169-D736D9065C2F");
        public static Bitmap bitmapprojector_icon = Properties.Resources.imgprojectbmp;

        // ImageProjector
        public static GH_Exposure imageprojector_exposure { get { return ExposureOverrideLoader.GetExposure("ImageProjector", GH_Exposure.quinary); } }
        /// <summary>
        /// BitmapProjector and ImageProjector use different resources, imgprojectbmp and
        /// imgprojectfile, so their icons differ.
        /// </summary>
        public static Guid imageprojector_guid = new Guid("BD1536D7-5C03-4983-934E-5D20BE8B9156");
        public static Bitmap imageprojector_icon = Properties.Resources.imgprojectfile;

        // MeshProjector
        public static GH_Exposure meshprojector_exposure { get { return ExposureOverrideLoader.GetExposure("MeshProjector", GH_Exposure.quinary); } }
        public static Guid meshprojector_guid = new Guid("5C1BD029-E1C5-4FB4-93A9-086FCEDA380E");
        public static Bitmap meshprojector_icon = Properties.Resources.projectmesh;

        // ProjectedRayCollider
        public static GH_Exposure projectedraycollider_exposure { get { return ExposureOverrideLoader.GetExposure("ProjectedRayCollider", GH_Exposure.quinary); } }
        /// <summary>
        /// ProjectedRayCollider's icon is the projectpcloud resource.
        /// </summary>
        public static Guid projectedraycollider_guid = new Guid("22BD1AEE-7E1E-41CE-91E5-8EE3075352D3");
        public static Bitmap projectedraycollider_icon = Properties.Resources.projectpcloud;

        // VoxelShell
        public static GH_Exposure voxelshell_exposure { get { return ExposureOverrideLoader.GetExposure("VoxelShell", GH_Exposure.senary); } }
        /// <summary>
        /// VoxelShell and PhysicallyBasedCaustics are the only two entries passing
        /// GH_Exposure.senary.
        /// </summary>
        public static Guid voxelshell_guid = new Guid("5389063D-E62D-4BC4-997D-36E3E354AA60");
        public static Bitmap voxelshell_icon = Properties.Resources.voxel;

        // PhysicallyBasedCaustics
        public static GH_Exposure physicallybasedcaustics_exposure { get { return ExposureOverrideLoader.GetExposure("PhysicallyBasedCaustics", GH_Exposure.senary); } }
        /// <summary>
        /// Caustics is the last entry with a visible default tier; every entry after it defaults to
        /// hidden.
        /// </summary>
        public static Guid physicallybasedcaustics_guid = new Guid("8C8129FE-4001-4010-AACD-CB8E30050C26");
        public static Bitmap physicallybasedcaustics_icon = Properties.Resources.caustics;

        // LightBeamRenderer - hidden by default
        public static GH_Exposure lightbeamrenderer_exposure { get { return ExposureOverrideLoader.GetExposure("LightBeamRenderer", GH_Exposure.hidden); } }
        /// <summary>
        /// The six entries from LightBeamRenderer to the end pass GH_Exposure.hidden. That is only
        /// the default argument, so whatever GetExposure returns for the key still decides the tier
        /// actually reported.
        /// </summary>
        public static Guid lightbeamrenderer_guid = new Guid("E1C2B3A4-D5E6-4F78-8901-A2B3C4D5E6F7");

        // MeshThicknessAnalysis
        public static GH_Exposure meshthicknessanalysis_exposure { get { return ExposureOverrideLoader.GetExposure("MeshThicknessAnalysis", GH_Exposure.hidden); } }
        /// <summary>
        /// MeshThicknessAnalysis declares no icon field.
        /// </summary>
        public static Guid meshthicknessanalysis_guid = new Guid("C5334049-F02F-4289-8AE8-1A23B6A0785B");

        // CNCAccessibilityAnalysis
        public static GH_Exposure cncaccessibilityanalysis_exposure { get { return ExposureOverrideLoader.GetExposure("CNCAccessibilityAnalysis", GH_Exposure.hidden); } }
        /// <summary>
        /// CNCAccessibilityAnalysis likewise has a Guid but no icon.
        /// </summary>
        public static Guid cncaccessibilityanalysis_guid = new Guid("BF498C72-65F6-4A7D-9243-5FD1321F0F2A");

        // ReportExporter (hidden by default)
        public static GH_Exposure reportexporter_exposure { get { return ExposureOverrideLoader.GetExposure("ReportExporter", GH_Exposure.hidden); } }
        public static Guid reportexporter_guid = new Guid("5F1E610F-545F-4777-AF67-817642D206BC");
        /// <summary>
        /// ReportExporter is the only entry with a hidden default that also declares an icon field,
        /// so its icon is loaded at type initialization along with the visible entries' icons.
        /// </summary>
        public static Bitmap reportexporter_icon = Properties.Resources.exp;

        // GlobalIlluminationRenderer
        public static GH_Exposure globalilluminationrenderer_exposure { get { return ExposureOverrideLoader.GetExposure("GlobalIlluminationRenderer", GH_Exposure.hidden); } }
        /// <summary>
        /// GlobalIlluminationRenderer declares no icon field.
        /// </summary>
        public static Guid globalilluminationrenderer_guid = new Guid("59CBCA4E-FB3A-4D58-8D83-87C325DE6921");

        // ProjectorSimulator
        public static GH_Exposure projectorsimulator_exposure { get { return ExposureOverrideLoader.GetExposure("ProjectorSimulator", GH_Exposure.hidden); } }
        /// <summary>
        /// ProjectorSimulator is the final entry. Like the other hidden-default entries except
        /// ReportExporter, it declares only a Guid beside its exposure property.
        /// </summary>
        public static Guid projectorsimulator_guid = new Guid("9F3D7728-FCD9-4954-B8D3-8B0F63BB8303");
    }
}
