using RenvaLix.NINA.Nightfront.Properties;

namespace RenvaLix.NINA.Nightfront.Tests {
    /// <summary>
    /// Tests that point the plug-in's data folder setting at a temp folder of their own, and put the
    /// setting back afterwards. Each sits in the "NightFront settings" collection, so no two change the
    /// setting at once.
    /// </summary>
    public abstract class DataFolderTests : IDisposable {
        protected readonly string folder;
        private readonly string savedDataFolder = Settings.Default.NightFrontDataFolder;
        private readonly string savedConfigPath = Settings.Default.NightFrontConfigPath;

        protected DataFolderTests(string prefix) {
            folder = Directory.CreateTempSubdirectory(prefix).FullName;
            Settings.Default.NightFrontDataFolder = folder;
            Settings.Default.NightFrontConfigPath = string.Empty;
        }

        public void Dispose() {
            Settings.Default.NightFrontDataFolder = savedDataFolder;
            Settings.Default.NightFrontConfigPath = savedConfigPath;
            Directory.Delete(folder, true);
        }
    }
}
