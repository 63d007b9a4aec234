using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RenvaLix.NINA.Nightfront.Import;
using NINA.Core.Enum;

namespace RenvaLix.NINA.Nightfront.Activity
{
    /// <summary>
    /// The words of the activity log, kept here so that what is said is decided once: the panel
    /// and the notifications must not drift apart, and the clock must read 24-hour everywhere
    /// (culture-invariant HH:mm).
    /// </summary>
    public static class NightFrontActivityText
    {
        public const string NotificationPrefix = "NightFront: ";
        public const string NoPlanYet = "No plan yet tonight.";
        public const string EmptyPlan = "The NightFront Container holds no targets.";

        /// <summary>Heads the Done-tonight half of the panel's flat table (the queued half keeps its count header).</summary>
        public const string FlatsDoneHeading = "Done tonight";

        public const string FlatsShooting = "⟳ shooting";

        public const string FlatsQueuedTip =
            "Flat sets NightFront's Sky Flats and Trained Flats will shoot, from the lights NightFront "
            + "recorded and the app's Queue flats…, with those shot since noon under Done tonight.";

        public static string Clock(DateTimeOffset time)
        {
            // Culture-invariant, so 22:37 never becomes 10:37 PM.
            return time.ToString("HH:mm", CultureInfo.InvariantCulture);
        }

        public static string Clock(DateTime time)
        {
            return time.ToString("HH:mm", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A notification as an entry: its message without the prefix it is signed with.
        /// </summary>
        public static string FromNotification(string message)
        {
            var text = (message ?? string.Empty).Trim();
            // The check is ordinal and runs after trimming, so "  NightFront: Slewed " becomes
            // "Slewed". A message without the prefix is kept whole.
            return text.StartsWith(NotificationPrefix, StringComparison.Ordinal)
                ? text.Substring(NotificationPrefix.Length)
                : text;
        }

        /// <summary>Heads the pinned plan part of the panel.</summary>
        public static string PinnedHeading(string planLabel)
        {
            return string.IsNullOrWhiteSpace(planLabel) ? "Tonight's plan" : "Tonight's plan (" + planLabel + ")";
        }

        /// <summary>What a pinned plan's own label says: which plan, at which clock time.</summary>
        public static string PlanLabel(string source, DateTime madeAt)
        {
            return source + " " + Clock(madeAt);
        }

        /// <summary>A target's filters: "H×30 O×20" before a night, "H 28/30 O 20/20" while gathering.</summary>
        public static string FilterLine(IEnumerable<NightFrontActivityFilterCount> filters, bool started)
        {
            return string.Join(
                " ",
                (filters ?? Enumerable.Empty<NightFrontActivityFilterCount>())
                .Where(f => f != null)
                .Select(f => started ? f.Filter + " " + f.Completed + "/" + f.Planned : f.Filter + "×" + f.Planned));
        }

        /// <summary>A target's window: "22:37–03:12", or "from 22:37"/"until 03:12" at either open end.</summary>
        public static string Window(DateTimeOffset? start, DateTimeOffset? end)
        {
            if (end == null)
            {
                // With both ends null the window is an empty string.
                return start == null ? string.Empty : "from " + Clock(start.Value);
            }
            if (start != null)
            {
                return Clock(start.Value) + "–" + Clock(end.Value);
            }
            return "until " + Clock(end.Value);
        }

        /// <summary>A target's window over local times stamped as offsets.</summary>
        public static string Window(DateTime? start, DateTime? end)
        {
            // DateTimeOffset takes each value's offset from its kind. Local times get the local
            // offset.
            return Window(
                start.HasValue ? new DateTimeOffset(start.Value) : (DateTimeOffset?)null,
                end.HasValue ? new DateTimeOffset(end.Value) : (DateTimeOffset?)null);
        }

        /// <summary>The entity marks: ▶ running, ✓ finished, ✗ failed, – skipped.</summary>
        public static string StatusGlyph(SequenceEntityStatus status)
        {
            switch (status)
            {
                case SequenceEntityStatus.FINISHED:
                    return "✓";
                case SequenceEntityStatus.RUNNING:
                    return "▶";
                case SequenceEntityStatus.FAILED:
                    return "✗";
                case SequenceEntityStatus.SKIPPED:
                    return "–";
                default:
                    return string.Empty;
            }
        }

        /// <summary>A repeat count as shown: ×(repeats + 1), or nothing when there are none.</summary>
        public static string Repeats(int repeats)
        {
            // For example, 2 repeats shows "×3", and zero or negative repeats show nothing.
            return repeats <= 0 ? string.Empty : "×" + (repeats + 1);
        }

        public static string ExpandGlyph(bool expanded)
        {
            return expanded ? "▾" : "▸";
        }

        public static string TargetStarted(string name)
        {
            return "Started " + name;
        }

        public static string TargetFinished(string name, int completed, int planned)
        {
            return "Finished " + name + " (" + Frames(completed, planned) + ")";
        }

        public static string TargetReplaced(string name, int completed, int planned)
        {
            return name + " was ended by a new plan (" + Frames(completed, planned) + " when it was replaced)";
        }

        public static string Frames(int completed, int planned)
        {
            // With no plan only the count shows: "1 frame", "3 frames".
            return planned > 0
                ? completed + " of " + planned + " frames"
                : completed + " frame" + (completed == 1 ? "" : "s");
        }

        public static string NotSaved(string why)
        {
            return "The activity log is not being saved: " + why
                + ". It is still shown here until NINA closes.";
        }

        public static string CapReached(int cap)
        {
            return "The activity log keeps at most " + cap + " entries a night; later ones tonight are not kept.";
        }

        /// <summary>A plan entry: its source, the cause in parentheses, then the outcome.</summary>
        public static string PlanEntry(string source, string cause, string outcome)
        {
            // For example, ("Import", "retry", "3 targets") gives "Import (retry): 3 targets", and
            // a blank cause or outcome drops its part.
            var head = string.IsNullOrWhiteSpace(cause) ? source : source + " (" + cause + ")";
            return string.IsNullOrWhiteSpace(outcome) ? head : head + ": " + outcome;
        }

        public static string FlatsQueuedHeading(int count)
        {
            return "Flats queued (" + count + ")";
        }

        /// <summary>
        /// One flat set's description. The lacks are the connected camera's: an offset or
        /// readout mode the camera does not support is left out.
        /// </summary>
        public static string FlatSet(
            string filter,
            double angleDegrees,
            int binning,
            int gain,
            int offset,
            short? readoutMode,
            NightFrontCameraLack lacks = default(NightFrontCameraLack))
        {
            var chosen = string.IsNullOrWhiteSpace(filter) ? "no filter" : filter.Trim();
            // For example, "Ha · 12.3° · 2×2 · gain 100 / offset 10". The offset part is dropped
            // when it is -1 or the camera lacks offsets.
            var line = chosen + " · " + angleDegrees.ToString("0.0", CultureInfo.InvariantCulture) + "° · "
                + binning + "×" + binning
                + " · gain " + GainOrOffset(gain)
                + (offset == -1 || lacks.Offset
                    ? "" : " / offset " + GainOrOffset(offset));
            return readoutMode != null && !lacks.Readout
                ? line + " · readout " + readoutMode.Value.ToString(CultureInfo.InvariantCulture)
                : line;
        }

        /// <summary>
        /// -1 means the configured value is used.
        /// </summary>
        private static string GainOrOffset(int value)
        {
            return value == -1
                ? "default"
                : value.ToString(CultureInfo.InvariantCulture);
        }
    }
}
