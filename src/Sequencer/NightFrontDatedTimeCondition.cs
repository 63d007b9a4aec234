using RenvaLix.NINA.Nightfront.Import;
using NINA.Core.Utility;
using NINA.Sequencer.Conditions;
using NINA.Sequencer.Container;
using NINA.Sequencer.SequenceItem;
using NINA.Sequencer.Utility.DateTimeProvider;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;

namespace RenvaLix.NINA.Nightfront.Sequencer {
    /// <summary>
    /// NINA's Loop-until-time, judged against a dated UTC instant rather than a time of day, so a
    /// container reached after its end is skipped instead of reading its end as tomorrow's. Without an
    /// instant it behaves as NINA's own condition.
    /// </summary>
    [ExportMetadata("Name", "NightFront Loop until dated time")]
    [ExportMetadata("Description", "NINA's Loop until time judged by its dated instant (the plan's UTC end), whatever this PC's time zone, so a container reached late is skipped instead of reading its end as tomorrow's. Built by NightFront's import for every time gate of a plan; rarely placed by hand.")]
    [ExportMetadata("Icon", "ClockSVG")]
    [ExportMetadata("Category", "NightFront")]
    [Export(typeof(ISequenceCondition))]
    [JsonObject(MemberSerialization.OptIn)]
    public class NightFrontDatedTimeCondition : TimeCondition {
        /// <summary>
        /// Kept in UTC by the UntilUtc setter, so Check compares only UTC values.
        /// </summary>
        private System.DateTime? untilUtc;
        /// <summary>
        /// Set on the first passed check and never cleared, so the passed-instant message is logged
        /// once per instance. A clone starts unset.
        /// </summary>
        private bool loggedPast;
        /// <summary>
        /// Latches once the next item is found not to fit. Check then returns false until
        /// ResetProgress clears it, even if a shorter item comes later.
        /// </summary>
        private bool cutOff;

        [JsonProperty]
        public bool MarksMovingChunk { get; set; } = true;

        /// <summary>
        /// The live clock, settable so a test can put in its own.
        /// </summary>
        internal Func<System.DateTime> UtcNow { get; set; } = () => System.DateTime.UtcNow;

        [ImportingConstructor]
        public NightFrontDatedTimeCondition(IList<IDateTimeProvider> dateTimeProviders) : base(dateTimeProviders) { }

        public NightFrontDatedTimeCondition(IList<IDateTimeProvider> dateTimeProviders, IDateTimeProvider selectedProvider) : base(dateTimeProviders, selectedProvider) { }

        /// <summary>
        /// The end instant, held in UTC. Null falls back to NINA's own judgment.
        /// </summary>
        [JsonProperty]
        public System.DateTime? UntilUtc {
            get => untilUtc;
            // Every assigned value goes through AsUtc, including one read back from a saved
            // sequence.
            set => untilUtc = value.HasValue ? AsUtc(value.Value) : value;
        }

        /// <summary>
        /// The reservation id set by the import; omitted from the saved sequence when null.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string ReservationId { get; set; }

        /// <summary>
        /// Marks the gated work as a visit; omitted from the saved sequence when false.
        /// </summary>
        [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
        public bool MarksVisits { get; set; }

        /// <summary>
        /// Whether the item, or anything nested in it, carries a dated condition that marks visits or
        /// names a reservation.
        /// </summary>
        internal static bool VisitsJudged(object entered) => VisitsJudged(entered, 0);

        private static bool VisitsJudged(object entered, int depth) {
            // Caps the walk at 64 levels so very deep or cyclic nesting cannot overflow the stack.
            // Past that depth it reports false.
            if (depth > 64) return false;
            if (entered is IConditionable conditionable) {
                // A null snapshot counts as no conditions.
                foreach (var condition in conditionable.GetConditionsSnapshot() ?? new List<ISequenceCondition>()) {
                    if (condition is NightFrontDatedTimeCondition dated && (dated.MarksVisits || !string.IsNullOrWhiteSpace(dated.ReservationId))) return true;
                }
            }
            if (entered is ISequenceContainer container) {
                foreach (var child in container.GetItemsSnapshot() ?? new List<ISequenceItem>()) {
                    if (VisitsJudged(child, depth + 1)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The reservation id of the first dated condition on the item that carries one, or null.
        /// </summary>
        internal static string ReservationIdOf(object item) {
            if (item is not IConditionable conditionable) return null;
            foreach (var condition in conditionable.GetConditionsSnapshot() ?? new List<ISequenceCondition>()) {
                if (condition is NightFrontDatedTimeCondition dated && !string.IsNullOrWhiteSpace(dated.ReservationId)) return dated.ReservationId;
            }
            return null;
        }

        /// <summary>
        /// The reservation id of the item or of the nearest container around it that carries one, or null.
        /// </summary>
        internal static string ReservationIdAround(ISequenceItem item) {
            // The item's own conditions win over any container's. The walk ends at the root, whose
            // Parent is null.
            for (ISequenceItem current = item; current != null; current = current.Parent) {
                string reservation = ReservationIdOf(current);
                if (reservation != null) return reservation;
            }
            return null;
        }

        /// <summary>
        /// Whether an instant, given in UTC, has passed. A null instant is never past.
        /// </summary>
        internal static bool IsPast(System.DateTime? untilUtc, System.DateTime nowUtc) => untilUtc.HasValue && AsUtc(nowUtc) >= AsUtc(untilUtc.Value);

        /// <summary>
        /// A date taken as UTC.
        /// </summary>
        internal static System.DateTime AsUtc(System.DateTime t) => NightFrontUtc.AsUtc(t);

        public override bool Check(ISequenceItem previousItem, ISequenceItem nextItem) {
            // Without an instant the base time-of-day judgment applies unchanged.
            if (UntilUtc is not System.DateTime untilUtc) return base.Check(previousItem, nextItem);
            System.DateTime nowUtc = AsUtc(UtcNow());
            // Reaching the instant exactly already counts as passed.
            if (IsPast(untilUtc, nowUtc)) {
                if (!loggedPast) {
                    loggedPast = true;
                    Logger.Info($"NightFront: '{Parent?.Name}' ends at {untilUtc:yyyy-MM-dd HH:mm:ss} UTC, which has passed - its time condition is closed (a date-less one would read it as tomorrow's).");
                }
                return false;
            }
            System.TimeSpan remaining = untilUtc - nowUtc;
            System.TimeSpan estimated = nextItem?.GetEstimatedDuration() ?? System.TimeSpan.Zero;
            // The next item must finish by the instant. Example: at 22:50 with the end at 23:00, a
            // 15-minute item would end at 23:05 and stops the loop, while a 10-minute item ends at
            // 23:00 and is kept.
            bool keep = !cutOff && nowUtc + estimated <= untilUtc;
            // Only a real overrun latches. A missing next item or a zero estimate never sets
            // cutOff.
            if (!keep && !cutOff && estimated > System.TimeSpan.Zero && nextItem != null) {
                cutOff = true;
                Logger.Info($"NightFront: no more time remaining before {untilUtc:HH:mm:ss} UTC. Remaining: {remaining}, Next Item {nextItem.Name ?? ""}, Next Item Estimated Duration {estimated}.");
            }
            return keep;
        }

        public override void ResetProgress() {
            // Clears the latch so a rerun can loop again. loggedPast stays set.
            cutOff = false;
            base.ResetProgress();
        }

        public override object Clone() {
            // The clone shares the clock but starts with neither the latch nor the log flag set.
            NightFrontDatedTimeCondition clone = new NightFrontDatedTimeCondition(DateTimeProviders, SelectedProvider) {
                Hours = Hours,
                Minutes = Minutes,
                Seconds = Seconds,
                MinutesOffset = MinutesOffset,
                UntilUtc = UntilUtc,
                MarksMovingChunk = MarksMovingChunk,
                ReservationId = ReservationId,
                MarksVisits = MarksVisits,
                UtcNow = UtcNow
            };
            clone.CopyMetaData(this);
            return clone;
        }

        public override string ToString() => $"Condition: {nameof(NightFrontDatedTimeCondition)}, Time: {Hours}:{Minutes}:{Seconds}h, until {UntilUtc:O}";
    }
}
