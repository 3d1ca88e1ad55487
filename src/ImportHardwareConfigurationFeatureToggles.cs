using NationalInstruments.Core;
using NationalInstruments.FeatureToggles;

namespace NationalInstruments.ImportHardwareConfiguration
{
    /// <summary>
    /// Temporary feature toggles for the Import Hardware Configuration UI tool.
    /// These should be removed once the features they guard are ready for general release.
    /// </summary>
    [ExportFeatureToggles]
    [ExposeFeatureToggle(Category,
        ResolveConflictsDescription,
        ResolveConflicts,
        CodeReadiness.Active)]
    [ExposeFeatureToggle(Category,
        MissingDriversDescription,
        MissingDrivers,
        CodeReadiness.Active)]
    [ExposeFeatureToggle(Category,
        NonPlugAndPlayDescription,
        NonPlugAndPlay,
        CodeReadiness.Candidate)]
    internal class ImportHardwareConfigurationFeatureToggles : FeatureTogglesProvider<ImportHardwareConfigurationFeatureToggles>
    {
        /// <summary>
        /// The feature toggle name for allowing the user to resolve conflicts when importing.
        /// </summary>
        public const string ResolveConflicts = FeaturePrefix + "ResolveConflicts";

        /// <summary>
        /// The feature toggle name for allowing the missing drivers list.
        /// </summary>
        public const string MissingDrivers = FeaturePrefix + "MissingDrivers";

        /// <summary>
        /// The feature toggle name for allowing adding non-plug-and-play RIO during conflict resolution.
        /// </summary>
        public const string NonPlugAndPlay = FeaturePrefix + "NonPlugAndPlay";

        /// <summary>
        /// Also used as the category in each ExposeFeatureToggle attribute on this class.
        /// </summary>
        private const string Category = "ImportHardwareConfiguration";
        /// <summary>
        /// Every toggle name is built from this prefix, so ResolveConflicts becomes
        /// "ImportHardwareConfiguration.FeatureToggle.ResolveConflicts". Renaming Category or this
        /// suffix changes every toggle name.
        /// </summary>
        private const string FeaturePrefix = Category + ".FeatureToggle.";

        /// <summary>
        /// These descriptions, like Category and the names, must stay const because attribute
        /// arguments have to be compile-time constants.
        /// </summary>
        private const string ResolveConflictsDescription = "Allow user to resolve conflicts when importing hardware configuration.";
        private const string MissingDriversDescription = "Allow user to view and install missing drivers when import file expects drivers that are not installed.";
        private const string NonPlugAndPlayDescription = "Enable adding non-plug-and-play hardware (e.g. network devices) during conflict resolution.";

        /// <summary>
        /// One cache per toggle, created once when the class is first initialized. The public
        /// IsEnabled properties read through these caches rather than looking up the toggle by name
        /// on each call.
        /// </summary>
        private static readonly FeatureToggleValueCache CachedResolveConflicts =
            CreateFeatureToggleValueCache(ResolveConflicts);
        private static readonly FeatureToggleValueCache CachedMissingDrivers =
            CreateFeatureToggleValueCache(MissingDrivers);
        private static readonly FeatureToggleValueCache CachedNonPlugAndPlay =
            CreateFeatureToggleValueCache(NonPlugAndPlay);

        /// <summary>
        /// Indicates if resolve conflicts is enabled.
        /// </summary>
        public static bool IsResolveConflictsEnabled => CachedResolveConflicts.IsEnabled;

        /// <summary>
        /// Indicates if missing drivers is enabled.
        /// </summary>
        public static bool IsMissingDriversEnabled => CachedMissingDrivers.IsEnabled;

        /// <summary>
        /// Indicates if non-plug and play devices can be added during conflict resolution.
        /// </summary>
        public static bool IsNonPlugAndPlayEnabled => CachedNonPlugAndPlay.IsEnabled;
    }
}
