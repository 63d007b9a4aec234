using NINA.Sequencer.SequenceItem;

using RenvaLix.NINA.Nightfront.Import;

namespace RenvaLix.NINA.Nightfront.Sequencer
{
    /// <summary>
    /// Every property reads the settings again on each access, so a changed setting applies on the
    /// next read without a restart. Nothing is cached here.
    /// </summary>
    public static class NightFrontFolders
    {
        /// <summary>
        /// The folder NightFront keeps its metadata and frame layout under, resolved from the data
        /// folder and config path settings (see <see cref="NightFrontDataFolderConsistency"/>).
        /// </summary>
        public static string DataFolder => NightFrontDataFolderConsistency.EffectiveDataFolder(
            global::RenvaLix.NINA.Nightfront.Properties.Settings.Default.NightFrontDataFolder,
            global::RenvaLix.NINA.Nightfront.Properties.Settings.Default.NightFrontConfigPath);

        /// <summary>
        /// Where the night history lives, resolved from the data folder and config path settings;
        /// may be null.
        /// </summary>
        public static string? NightLogBaseFolder => NightFrontDataFolderConsistency.NightLogBaseFolder(
            global::RenvaLix.NINA.Nightfront.Properties.Settings.Default.NightFrontDataFolder,
            global::RenvaLix.NINA.Nightfront.Properties.Settings.Default.NightFrontConfigPath);

        /// <summary>
        /// A reminder when the config path and data folder settings do not agree, or null.
        /// </summary>
        public static string? SettingsAdvisory => NightFrontDataFolderConsistency.DescribeMismatch(
            global::RenvaLix.NINA.Nightfront.Properties.Settings.Default.NightFrontConfigPath,
            global::RenvaLix.NINA.Nightfront.Properties.Settings.Default.NightFrontDataFolder);

    }
}
