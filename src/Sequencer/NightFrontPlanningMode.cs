using System;
using System.Collections.Generic;

namespace RenvaLix.NINA.Nightfront.Sequencer
{
    /// <summary>
    /// The "Planning mode" option set: which planner actually built tonight's
    /// plan. Optimizer (GA) is the shipped default and means exactly what it
    /// always has — no planner selection flag. Greedy and Proportional are the
    /// deterministic comparison planners, selected with a strategy flag.
    /// </summary>
    public static class NightFrontPlanningMode
    {
        /// <summary>
        /// These strings are both the display text and what gets saved, so renaming one turns saved
        /// values into legacy ones that Canonicalize has to fold.
        /// </summary>
        public const string Optimizer = "Optimizer (GA)";
        public const string Greedy = "Greedy";
        public const string Proportional = "Proportional";

        /// <summary>Options in their declared display order (settings picker).</summary>
        public static IList<string> Options => new List<string>
        {
            Optimizer,
            Greedy,
            Proportional
        };

        /// <summary>
        /// Folds anything a saved profile may hold — a legacy descriptive
        /// string, a hand edit, the empty string — to one of the three exact
        /// option strings. Arriving at a build this default is the design: a
        /// stale saved value must not strand the mode at a nonexistent option.
        /// </summary>
        public static string Canonicalize(string mode)
        {
            // Null, empty and whitespace all fall to the shipped default.
            if (string.IsNullOrWhiteSpace(mode)) return Optimizer;

            var key = Normalize(mode);

            foreach (var option in Options)
            {
                // Matching ignores case and punctuation, so "optimizer ga" and "Optimizer (GA)"
                // are the same option.
                if (Normalize(option) == key)
                {
                    return option;
                }
            }

            // Saved builds before this editor shipped wrote descriptive
            // strings; tonight's user is not penalised for that.
            if (key.StartsWith("proportional", StringComparison.Ordinal)) return Proportional;
            // A prefix match, so a saved value such as "Greedy (fast)" still maps to Greedy.
            if (key.StartsWith("greedy", StringComparison.Ordinal)) return Greedy;

            // Whatever is still unrecognised gets the optimizer, the mode that needs no flag.
            return Optimizer;
        }

        /// <summary>
        /// Whether this mode builds through the CLI's pluggable-strategy layer
        /// rather than the shipped optimizer path.
        /// </summary>
        public static bool UsesStrategy(string mode) => Canonicalize(mode) != Optimizer;

        /// <summary>
        /// Keeps only letters and digits, lowercased invariantly; for example "Max Quality" becomes
        /// "maxquality".
        /// </summary>
        private static string Normalize(string value)
        {
            var chars = new List<char>(value.Length);
            foreach (var c in value)
            {
                if (char.IsLetterOrDigit(c))
                {
                    chars.Add(char.ToLowerInvariant(c));
                }
            }

            return new string(chars.ToArray());
        }

        /// <summary>
        /// The CLI flag tonight's build should carry: null for the shipped
        /// optimizer, the named strategy otherwise.
        /// </summary>
        public static string BuildFlagOrNull(string mode)
        {
            // The optimizer, and any unrecognised value that folded to it, carries no flag at all.
            return Canonicalize(mode) switch
            {
                Greedy => "--strategy=greedy",
                Proportional => "--strategy=proportional",
                _ => null
            };
        }
    }
}
