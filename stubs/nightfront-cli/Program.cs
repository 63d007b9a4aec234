// Stand-in for the NightFront planner program `nightfront-cli`, which is not part of this repository.
// It takes the commands and flags the plug-in passes, reads the config it is given and writes the files
// and standard output the plug-in parses, computed from that config: a plain plan, not an optimiser.
// Each command lives in a file of its own under Commands/ and registers itself in Program.Commands
// from a module initializer.
namespace NightFrontCli {
    public static partial class Program {
        /// <summary>Every command by name: it takes the arguments after the command word and returns the exit code.</summary>
        internal static readonly Dictionary<string, Func<Arguments, int>> Commands = new Dictionary<string, Func<Arguments, int>>(StringComparer.Ordinal);

        public static int Main(string[] args) {
            if (args.Length == 0 || !Commands.TryGetValue(args[0], out var command)) {
                Console.Error.WriteLine("usage: nightfront-cli <" + string.Join("|", Commands.Keys.OrderBy(k => k)) + "> [options]");
                return 2;
            }
            try {
                return command(new Arguments(args.Skip(1)));
            } catch (Exception exception) {
                Console.Error.WriteLine("nightfront-cli: " + exception.Message);
                return 1;
            }
        }
    }

    /// <summary>The flags after the command word: --name=value, --name value, bare --switch, and plain words.</summary>
    public sealed class Arguments {
        private readonly Dictionary<string, List<string>> flags = new Dictionary<string, List<string>>(StringComparer.Ordinal);

        public Arguments(IEnumerable<string> args) {
            var list = args.ToList();
            for (int i = 0; i < list.Count; i++) {
                string arg = list[i];
                if (!arg.StartsWith("--", StringComparison.Ordinal)) {
                    Words.Add(arg);
                    continue;
                }
                string name = arg.Substring(2);
                string value = null;
                int equals = name.IndexOf('=');
                if (equals >= 0) {
                    value = name.Substring(equals + 1);
                    name = name.Substring(0, equals);
                } else if (i + 1 < list.Count && !list[i + 1].StartsWith("--", StringComparison.Ordinal)) {
                    value = list[++i];
                }
                if (!flags.TryGetValue(name, out var values)) {
                    flags[name] = values = new List<string>();
                }
                values.Add(value);
            }
        }

        /// <summary>The plain words, in order.</summary>
        public List<string> Words { get; } = new List<string>();

        public bool Has(string name) => flags.ContainsKey(name);

        /// <summary>The last value given for a flag, or null.</summary>
        public string Value(string name) => flags.TryGetValue(name, out var values) ? values.LastOrDefault() : null;

        /// <summary>Every value given for a repeated flag.</summary>
        public IReadOnlyList<string> Values(string name) => flags.TryGetValue(name, out var values) ? values : new List<string>();

        /// <summary>The value of a flag that must be there.</summary>
        public string Required(string name) => Value(name) ?? throw new ArgumentException($"--{name} is required");
    }
}
