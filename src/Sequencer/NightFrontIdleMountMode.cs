using System;
using System.Collections.Generic;
using NINA.Core.Utility;
using NINA.Equipment.Interfaces.Mediator;
using NINA.Profile.Interfaces;

namespace RenvaLix.NINA.Nightfront.Sequencer
{
    /// <summary>
    /// User-selected mount behavior after the advisory telescope hook waits for explicit idle.
    /// </summary>
    public static class NightFrontIdleMountMode
    {
        public const string KeepTracking = "Keep tracking";
        public const string StopTracking = "Stop tracking";
        public const string Park = "Park";

        /// <summary>Default hold once idle; the option is integer minutes, not a fractional UI control.</summary>
        public const int DefaultMinimumMinutes = 10;

        /// <summary>The shortest hold allowed.</summary>
        public const int MinimumMinutesFloor = 5;

        /// <summary>The longest hold allowed: one day.</summary>
        public const int MinimumMinutesCeiling = 1440;

        /// <summary>
        /// A fixed lead of five minutes, not taken from user settings.
        /// </summary>
        public static readonly TimeSpan ReleaseLead = TimeSpan.FromMinutes(5);

        /// <summary>The mount modes offered to the user.</summary>
        public static System.Collections.Generic.IList<string> Options => new List<string> { KeepTracking, StopTracking, Park };

        /// <summary>Maps persisted user text and case-insensitive synonyms onto what the hook is allowed to do.</summary>
        public static string Canonicalize(string mode)
        {
            // Blank input falls back to Keep tracking, the least disruptive choice.
            if (string.IsNullOrWhiteSpace(mode))
            {
                return KeepTracking;
            }

            string normalized = Normalize(mode);
            // Anything that is not recognised becomes Keep tracking, so an unknown word can never
            // park the mount or stop tracking.
            if (normalized == Normalize(Park) || normalized == "parkthemount" || normalized == "parkmount")
            {
                return Park;
            }

            if (normalized == Normalize(StopTracking) || normalized == "stop" || normalized == "trackingoff")
            {
                return StopTracking;
            }

            return KeepTracking;
        }

        /// <summary>Holds the minimum minutes between <see cref="MinimumMinutesFloor"/> and <see cref="MinimumMinutesCeiling"/>.</summary>
        public static int ClampMinutes(int minutes)
        {
            // For example, 2 becomes 5 and 5000 becomes 1440.
            return Math.Min(MinimumMinutesCeiling, Math.Max(MinimumMinutesFloor, minutes));
        }

        /// <summary>
        /// Letters and digits only, lower-cased, so "Park the mount", "parkthemount",
        /// "Park mount" and "ParkMount" are one answer. Punctuation and spacing never become
        /// a different instruction.
        /// </summary>
        private static string Normalize(string value)
        {
            List<char> keep = new List<char>(value.Length);
            foreach (char c in value)
            {
                if (char.IsLetterOrDigit(c))
                {
                    keep.Add(char.ToLowerInvariant(c));
                }
            }

            return new string(keep.ToArray());
        }
    }
}
