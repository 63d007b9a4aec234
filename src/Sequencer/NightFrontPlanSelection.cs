using System;
using System.Collections.Generic;

namespace RenvaLix.NINA.Nightfront.Sequencer
{
    /// <summary>
    /// The "Plan selection" option set: how hard the run works to choose WHICH
    /// targets to image. Balanced is the shipped default and means exactly what
    /// it always has — no selection flag, so the CLI's own default rules apply.
    /// Max Quality and Max Utilization are passed to the CLI by label.
    /// </summary>
    public static class NightFrontPlanSelection
    {
        /// <summary>
        /// Saved and display value at once, and Max Quality and Max Utilization also go into the
        /// CLI flag word for word.
        /// </summary>
        public const string Balanced = "Balanced";
        public const string MaxQuality = "Max Quality";
        public const string MaxUtilization = "Max Utilization";

        /// <summary>Options in their declared display order (settings picker).</summary>
        public static IList<string> Options => new List<string>
        {
            MaxQuality,
            Balanced,
            MaxUtilization
        };

        /// <summary>
        /// Folds anything a saved profile may hold — a legacy descriptive
        /// string, a hand edit, the empty string — to an exact option string.
        /// Arriving at a build at the shipped Balanced behaviour is the design:
        /// a stale saved value must not strand the run at a nonexistent option.
        /// </summary>
        public static string Canonicalize(string selection)
        {
            if (string.IsNullOrWhiteSpace(selection)) return Balanced;

            var key = Normalize(selection);

            // There is no prefix fallback here, unlike planning mode: only an exact normalized
            // match is kept.
            foreach (var option in Options)
            {
                if (Normalize(option) == key)
                {
                    return option;
                }
            }

            // Anything unrecognised folds to Balanced, which carries no flag.
            return Balanced;
        }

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
        /// The CLI flag tonight's build should carry: null for Balanced (the
        /// CLI default), the label otherwise.
        /// </summary>
        public static string BuildFlagOrNull(string selection)
        {
            var option = Canonicalize(selection);
            // The canonical label goes in as it is, space included, for example
            // "--plan-selection=Max Quality".
            return option == Balanced ? null : "--plan-selection=" + option;
        }
    }
}
