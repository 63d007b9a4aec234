using RenvaLix.NINA.Nightfront.Import;
using RenvaLix.NINA.Nightfront.Properties;

namespace RenvaLix.NINA.Nightfront.Sequencer {
    /// <summary>
    /// The single resolver for NightFront's data roots. Both come from the same pair of settings
    /// (the data folder and the companion-app config path), resolved through
    /// <see cref="NightFrontDataFolderConsistency"/>.
    /// </summary>
    public static class NightFrontFolders {
        /// <summary>
        /// Every read goes back to the settings, so a changed data folder or config path takes
        /// effect on the next access without a restart. Both roots depend on the same two settings
        /// and are resolved through NightFrontDataFolderConsistency.
        /// </summary>
        public static string DataFolder =>
            NightFrontDataFolderConsistency.EffectiveDataFolder(
                Settings.Default.NightFrontDataFolder, Settings.Default.NightFrontConfigPath);

        /// <summary>
        /// The root for the dated per-night logs (<see cref="NightFrontSessionLog"/>), a separate root
        /// from the metadata files rooted at <see cref="DataFolder"/>.
        /// </summary>
        public static string NightLogBaseFolder =>
            NightFrontDataFolderConsistency.NightLogBaseFolder(
                Settings.Default.NightFrontDataFolder, Settings.Default.NightFrontConfigPath);

        /// <summary>
        /// The mismatch advisory between the config path and the data folder setting.
        /// </summary>
        public static string SettingsAdvisory =>
            NightFrontDataFolderConsistency.DescribeMismatch(
                Settings.Default.NightFrontConfigPath, Settings.Default.NightFrontDataFolder);
    }
}
