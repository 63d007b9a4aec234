// Stand-in for the ExoPlanets plug-in of the host program, which NightFront reaches by reflection only
// (the type names in src/Import/NightFrontExoPlanets.cs): its saved settings, read through the settings
// class's static Default and its string indexer. It is built into an assembly named ExoPlanets, as the
// plug-in's is, so NightFront's own lookup finds it once the host (the example, a test) has it at hand.
namespace NINA.Plugin.ExoPlanets.Properties {
    public partial class Settings {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.Ordinal);

        public static Settings Default { get; } = new Settings();

        /// <summary>A saved setting by name; null when it was never saved.</summary>
        public object this[string name] {
            get => values.TryGetValue(name, out var value) ? value : null;
            set => values[name] = value;
        }
    }
}
