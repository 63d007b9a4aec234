using Newtonsoft.Json;
using NINA.Sequencer.Container;
using RenvaLix.NINA.Nightfront.Activity;
using RenvaLix.NINA.Nightfront.Import;
using NINA.Core.Enum;
using NINA.Core.Model;
using NINA.Core.Utility;
using NINA.Sequencer.Conditions;
using NINA.Sequencer.DragDrop;
using NINA.Sequencer.SequenceItem;
using NINA.Sequencer.Trigger;
using NINA.Sequencer.Utility;
using NINA.Sequencer.Validations;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace RenvaLix.NINA.Nightfront.Sequencer {
    /// <summary>
    /// Tells a weather trigger whether the item about to run belongs to a transit or
    /// moving-target tracking container, or whether such a container of the night's plan
    /// was interrupted. While it does, the trigger holds its instructions and acts once,
    /// on the conditions then in force, after the container ends.
    ///
    /// A transit runner is "transit" by class; a moving target is "comet", "asteroid",
    /// or "comet or asteroid" when the kind is not known.
    /// </summary>
    public static class NightFrontWeatherHold {
        internal const string Transit = "transit";
        internal const string Comet = "comet";
        internal const string Asteroid = "asteroid";
        internal const string CometOrAsteroid = "comet or asteroid";

        // Containers marked as tracking a moving target, with the kind each tracks. A weak
        // table, so entries go with their containers and a clone carries nothing over.
        private static readonly ConditionalWeakTable<ISequenceItem, string> moving =
            new ConditionalWeakTable<ISequenceItem, string>();

        /// <summary>
        /// A null container is ignored. A null kind means the kind is not known, and AddOrUpdate
        /// replaces any earlier mark.
        /// </summary>
        internal static void MarkMoving(ISequenceItem container, string kind) {
            if (container is null) {
                return;
            }
            moving.AddOrUpdate(container, kind ?? CometOrAsteroid);
        }

        /// <summary>
        /// 1 maps to comet, and 2 or 3 to asteroid. Anything else, including null, maps to the
        /// unknown comet-or-asteroid kind.
        /// </summary>
        internal static string MovingKindFor(int? orbitalsObjectType) {
            return orbitalsObjectType switch {
                1 => Comet,
                2 or 3 => Asteroid,
                _ => CometOrAsteroid,
            };
        }

        /// <summary>
        /// The kind of tracking container the next item (or, at the end of a container,
        /// the previous item's container) belongs to, or null when it belongs to none.
        /// </summary>
        public static string HoldingFor(ISequenceItem previousItem, ISequenceItem nextItem) {
            // Normally the next item decides. At the end of a container there is no next item, so
            // the container of the item just run is checked.
            if (nextItem is not null) {
                return KindOfSelfOrAncestor(nextItem);
            }
            return KindOfSelfOrAncestor(previousItem?.Parent);
        }

        /// <summary>
        /// As above; when neither item is in a tracking container and neither sits inside
        /// the night's plan, the plan under the root of <paramref name="anchor"/> is asked
        /// whether it was interrupted in a tracking container.
        /// </summary>
        public static string HoldingFor(ISequenceItem previousItem, ISequenceItem nextItem, ISequenceItem anchor) {
            string kind = HoldingFor(previousItem, nextItem);
            // A direct answer wins. Without an anchor there is no tree in which to search for an
            // interrupted plan.
            if (kind is not null || anchor is null) {
                return kind;
            }
            // An item inside the plan has already been answered by the direct lookup, so the
            // plan's own progress is not consulted a second time.
            if (IsInsideNightFrontContainer(previousItem) || IsInsideNightFrontContainer(nextItem)) {
                return null;
            }
            return KindOfInterruptedPlan(anchor);
        }

        private static bool IsInsideNightFrontContainer(ISequenceItem item) {
            ISequenceContainer parent = item?.Parent;
            // The walk up the parents stops after 64 levels, so a cyclic or very deep tree cannot
            // loop forever.
            for (int depth = 0; parent is not null && depth < 64; parent = parent.Parent, depth++) {
                if (parent is NightFrontContainer) {
                    return true;
                }
            }
            return false;
        }

        private static string KindOfInterruptedPlan(ISequenceItem anchor) {
            ISequenceItem root = anchor;
            // This climbs to the topmost parent within 64 steps and then searches the whole tree
            // below it.
            for (int depth = 0; root.Parent is not null && depth < 64; root = root.Parent, depth++) {
            }
            return KindOfInterruptedPlanBelow(root, 0);
        }

        private static string KindOfInterruptedPlanBelow(ISequenceItem item, int depth) {
            // The downward search gives up past 64 levels and treats that branch as having no
            // interrupted plan.
            if (depth > 64) {
                return null;
            }
            if (item is NightFrontContainer plan) {
                // A plan that has ended is not interrupted, so it holds nothing.
                if (plan.Status == SequenceEntityStatus.FINISHED
                    || plan.Status == SequenceEntityStatus.FAILED
                    || plan.Status == SequenceEntityStatus.SKIPPED) {
                    return null;
                }
                // the first plan item not yet done is where the plan stands
                foreach (ISequenceItem child in plan.GetItemsSnapshot() ?? Enumerable.Empty<ISequenceItem>()) {
                    // Bookkeeping items are skipped so they are never taken as the point where the
                    // plan stands.
                    if (NightFrontPlanApplier.IsRootBookkeeping(child)) {
                        continue;
                    }
                    // The first child still created or running marks where the plan stopped. Its
                    // kind, or the kind of an ancestor, is the answer.
                    if (child.Status == SequenceEntityStatus.CREATED || child.Status == SequenceEntityStatus.RUNNING) {
                        return KindOfSelfOrAncestor(child);
                    }
                }
                return null;
            }
            if (item is ISequenceContainer container) {
                // The first plan found in tree order that gives a kind decides. Later plans are
                // not consulted.
                foreach (ISequenceItem child in container.GetItemsSnapshot() ?? Enumerable.Empty<ISequenceItem>()) {
                    string kind = KindOfInterruptedPlanBelow(child, depth + 1);
                    if (kind is not null) {
                        return kind;
                    }
                }
            }
            return null;
        }

        internal static string StatusWords(string kind) {
            return "holding: " + kind + " container";
        }

        private static string KindOfSelfOrAncestor(ISequenceItem item) {
            for (int depth = 0; item is not null && depth < 64; item = item.Parent, depth++) {
                string kind = KindOf(item);
                if (kind is not null) {
                    return kind;
                }
            }
            return null;
        }

        /// <summary>the moving-target kind of the item, or null for a transit container or none</summary>
        internal static string MovingKindOf(ISequenceItem item, bool cacheOnly = false) {
            if (item is null) {
                return null;
            }
            string kind = KindOf(item, cacheOnly);
            // Transit is folded into null here, so callers see only moving-target kinds.
            return kind == Transit ? null : kind;
        }

        internal static string KindOf(ISequenceItem item, bool cacheOnly = false) {
            // The order of these checks matters. The transit class wins over any mark, and a mark
            // wins over guesses from names or conditions.
            if (item is NightFrontTransitContainer) {
                return Transit;
            }
            if (moving.TryGetValue(item, out string marked)) {
                return marked;
            }
            // The type is matched by its full name, so this check needs no reference to the
            // assembly that defines it.
            if (item.GetType().FullName == "NINA.Joko.Plugin.Orbitals.SequenceItems.OrbitalObjectContainer") {
                return CometOrAsteroid;
            }
            // A target container counts as moving when it carries a dated time condition with an
            // end time that marks a moving chunk.
            if (item is IDeepSkyObjectContainer && item is IConditionable conditionable) {
                if (conditionable.GetConditionsSnapshot()
                    .OfType<NightFrontDatedTimeCondition>()
                    .Any(c => c.UntilUtc.HasValue && c.MarksMovingChunk)) {
                    return CometOrAsteroid;
                }
            }
            // Only direct children of the plan are looked up by their target and item names. With
            // cacheOnly set, the lookup is limited to what is already cached.
            if (item.Parent is NightFrontContainer && item is IDeepSkyObjectContainer target) {
                return NightFrontMovingConfigNames.Current.KindOf(target.Target?.TargetName, item.Name, cacheOnly);
            }
            return null;
        }

        /// <summary>
        /// A weather trigger's hold: the kind of container it is holding for, the crossing
        /// the hold quotes, and the kind kept after a poll that brought no reading.
        /// </summary>
        internal sealed class Tracker {
            private string heldFor;
            private string heldCrossing;
            private string leftWithoutReading;

            /// <summary>the kind of the tracking container the trigger is holding for, or
            /// null while it is not holding</summary>
            internal string HeldFor => heldFor;

            /// <summary>
            /// Holds the trigger for the container <paramref name="kind"/> names, reporting
            /// once per crossing it holds at. <paramref name="describe"/> says what is
            /// deferred, in the trigger's own words.
            /// </summary>
            internal void Hold(string activityName, string loggerName, string kind,
                string crossing, Func<string> describe) {
                // The kind is always refreshed, even when there is no crossing to quote. In that
                // case the trigger holds silently, and Release will later return null.
                heldFor = kind;
                // a reading is being taken again, so a kind kept from a poll without one is done
                leftWithoutReading = null;
                // Each crossing is reported once per hold. A repeat poll with the same crossing,
                // or one with no crossing, adds no log line.
                if (crossing is null || crossing == heldCrossing) {
                    return;
                }
                heldCrossing = crossing;
                string what = $"holding {describe()} while a {kind} container runs; it acts once " +
                    "on the conditions then in force after the container ends";
                Logger.Info($"{loggerName}: {what}.");
                NightFrontActivityLog.Record("trigger", "info", $"{activityName}: {what}");
            }

            /// <summary>
            /// Ends the hold and returns the kind it was holding for (null while it was not,
            /// or when no crossing was held). When nothing fires, says so.
            /// </summary>
            internal string Release(string activityName, string loggerName, bool fires) {
                // a container that ended in a poll without a reading keeps its name until
                // reading resumes, so the next crossing can still say why it acted
                string heldFor = this.heldFor ?? leftWithoutReading;
                string heldCrossing = this.heldCrossing;
                this.heldFor = null;
                this.heldCrossing = null;
                leftWithoutReading = null;
                // Without a crossing held during the container, the release is not reported and no
                // container is named in the fire's reason.
                if (heldFor is null || heldCrossing is null) {
                    return null;
                }
                if (!fires) {
                    string nothing = $"the {heldFor} container has ended and the crossing " +
                        "held during it is back where this trigger last acted, so nothing runs";
                    Logger.Info($"{loggerName}: {nothing}.");
                    NightFrontActivityLog.Record("trigger", "info", $"{activityName}: {nothing}");
                }
                return heldFor;
            }

            /// <summary>
            /// The hold ended in a poll with no weather reading: the hold stops standing at
            /// once, and its kind is kept until the next reading releases it.
            /// </summary>
            internal void EndWithoutReading() {
                // Nothing happens when the trigger is not holding, so an earlier kept kind is not
                // cleared by repeated empty polls.
                if (heldFor is not null) {
                    leftWithoutReading = heldFor;
                    heldFor = null;
                }
            }

            /// <summary>forgets the hold and its crossing</summary>
            internal void Clear() {
                heldFor = null;
                heldCrossing = null;
                leftWithoutReading = null;
            }
        }
    }

    [JsonObject(MemberSerialization.OptIn)]
    public abstract class NightFrontWeatherTriggerBase : SequenceTrigger, IValidatable {
        protected readonly global::NINA.Equipment.Interfaces.Mediator.IWeatherDataMediator WeatherDataMediator;

        private double threshold;
        private double minimumDwellMinutes;

        // The cause line set when a firing is logged, handed to the activity log by the
        // next Execute and reset there.
        private string pendingCause;

        // The settled side the last judged reading was on — null until a reading has been
        // judged at all.
        private bool? wasAbove;

        // When the trigger first judged a reading or last fired in the rearming direction.
        private DateTime? rearmingActedAtUtc;

        // The side the reading has settled on once it has held there for the dwell —
        // what the crossing is decided on.
        private readonly SustainedSide sustained = new SustainedSide();

        private string statusMessage;

        // The container-holding state.
        private readonly NightFrontWeatherHold.Tracker hold = new NightFrontWeatherHold.Tracker();

        public abstract string Unit { get; }
        public abstract string ThresholdLabel { get; }
        public abstract string Guidance { get; }

        /// <summary>
        /// The watcher's name in the activity feed and log.
        /// </summary>
        public abstract string ActivityName { get; }

        /// <summary>
        /// The crossing subject to rearming: it fires again without a fresh crossing once
        /// the live-data horizon has passed since it last fired.
        /// </summary>
        protected internal abstract CrossingDirection RearmingDirection { get; }
        protected abstract double? ReadValue(NightFrontConditionsCapture.Conditions conditions);
        protected NightFrontWeatherTriggerBase(
            global::NINA.Equipment.Interfaces.Mediator.IWeatherDataMediator weatherDataMediator) {
            this.WeatherDataMediator = weatherDataMediator;
            TriggerRunner = new SequentialContainer { Name = "Above Threshold" };
            BelowActions = new SequentialContainer { Name = "Below Threshold" };
        }

        /// <summary>
        /// What runs when the reading has dropped below the threshold.
        /// </summary>
        [JsonProperty]
        public SequentialContainer BelowActions { get; set; }

        /// <summary>
        /// The threshold the reading has to cross, in the trigger's unit; no conversion
        /// is attempted.
        /// </summary>
        [JsonProperty]
        public double Threshold {
            get => threshold;
            set {
                threshold = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>
        /// How long the reading has to stay on the far side of the threshold before the
        /// crossing counts — zero to act on the first reading past it. Negative values
        /// are stored as zero.
        /// </summary>
        [JsonProperty]
        public double MinimumDwellMinutes {
            get => minimumDwellMinutes;
            set {
                // A dwell of zero settles on every reading, so the first reading past the
                // threshold counts.
                minimumDwellMinutes = value < 0 ? 0 : value;
                RaisePropertyChanged();
            }
        }

        private TimeSpan Dwell => TimeSpan.FromMinutes(MinimumDwellMinutes);

        /// <summary>The unit as a UI label, trimmed.</summary>
        public string UnitLabel => (Unit ?? string.Empty).Trim();

        /// <summary>
        /// The labels on the Above / Below instruction sets; a trigger may override them.
        /// </summary>
        public virtual string RisingLabel => "When it rises to the threshold:";
        public virtual string FallingLabel => "When it drops back below:";

        public IList<string> Issues { get; set; } = new List<string>();

        /// <summary>
        /// Which instruction set the next Execute runs — the above-threshold or the
        /// below-threshold one — chosen when the crossing is decided.
        /// </summary>
        internal CrossingDirection? PendingDirection { get; private set; }

        /// <summary>
        /// What the trigger currently reads and what it will act on.
        /// </summary>
        public string StatusMessage {
            get => statusMessage;
            private set {
                // Unchanged text posts nothing, so polls that repeat the same status cause no
                // UI-thread work.
                if (statusMessage == value) {
                    return;
                }
                statusMessage = value;
                RaisePropertyChangedOnUIThread(nameof(StatusMessage));
            }
        }

        /// <summary>
        /// The status is assigned off the UI thread, so the notification is posted back
        /// onto it.
        /// </summary>
        private void RaisePropertyChangedOnUIThread(string propertyName) {
            NightFrontUiThread.Post(() => RaisePropertyChanged(propertyName));
        }

        protected void CopySharedState(NightFrontWeatherTriggerBase copyMe) {
            CopyMetaData(copyMe);
            // The instruction items are cloned rather than shared, so the copy and the original
            // run and reset separately.
            Threshold = copyMe.Threshold;
            MinimumDwellMinutes = copyMe.MinimumDwellMinutes;
            foreach (var item in copyMe.TriggerRunner.Items) {
                TriggerRunner.Add((ISequenceItem)item.Clone());
            }
            foreach (var item in copyMe.BelowActions.Items) {
                BelowActions.Add((ISequenceItem)item.Clone());
            }
        }

        public override void AfterParentChanged() {
            // Both instruction sets are attached to the trigger's parent, so the items inside them
            // resolve their context as siblings of the trigger's container would.
            TriggerRunner?.AttachNewParent(Parent);
            BelowActions?.AttachNewParent(Parent);
        }

        /// <summary>
        /// The clock can be replaced, which lets the dwell and rearming timing be driven without
        /// waiting in real time.
        /// </summary>
        internal Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;

        internal string HeldKind => hold.HeldFor;

        public override bool ShouldTrigger(ISequenceItem previousItem, ISequenceItem nextItem) {
            var conditions = NightFrontConditionsCapture.CaptureWeatherOnly(
                WeatherDataMediator, DateTime.Now);
            double? value = ReadValue(conditions);
            var heldFor = NightFrontWeatherHold.HoldingFor(previousItem, nextItem, Parent);
            string behavior = heldFor is null
                ? string.Empty
                : "; " + NightFrontWeatherHold.StatusWords(heldFor);
            // With no reading, neither the settled side nor the rearming clock moves. A hold is
            // ended only when no tracking container is running now. While one runs, the hold stays
            // as it is.
            if (value is null) {
                StatusMessage = "No reading (weather device not connected, or does not report this value)" + behavior;
                if (heldFor is null) {
                    hold.EndWithoutReading();
                }
                return false;
            }
            // A reading equal to the threshold counts as above.
            bool nowAbove = value.Value >= Threshold;

            // A reading counts as on a side only once it has held there for the dwell;
            // the decision below runs on the settled side.
            DateTime nowUtc = UtcNow();
            // Dwell example: with a 10 min dwell, a reading that goes above at 21:00 is still
            // reported as below at 21:05 and settles above at 21:10. A dip back below at 21:07
            // restarts the clock.
            bool settledSide = sustained.Observe(nowAbove, nowUtc, Dwell);
            string holding = sustained.IsConfirming
                ? $", holding for {MinimumDwellMinutes:0.#} min before it counts"
                : string.Empty;
            StatusMessage =
                $"{value.Value:0.#}{Unit} — {(nowAbove ? "at or above" : "below")} {Threshold:0.#}{Unit}{holding}" + behavior;

            // The first judged reading only records the side. It also starts the rearming clock,
            // so a reading that stays on the rearming side first fires one horizon later.
            if (wasAbove is null) {
                // The first reading is the state, not a crossing.
                wasAbove = settledSide;
                rearmingActedAtUtc = nowUtc;
                return false;
            }

            // This is taken from the side before this poll. It lets the log tell a rearmed fire
            // (the side is unchanged) from a fresh crossing.
            var rearmedNow = InRearmingDirection(wasAbove, RearmingDirection);
            var direction = Decide(
                settledSide, wasAbove, Since(rearmingActedAtUtc, nowUtc), LiveDataHorizon, RearmingDirection);

            // wasAbove is not updated on this path. That is why the crossing seen during the
            // container is judged again, against the same earlier side, on the first poll after
            // the container ends.
            if (heldFor is not null) {
                // A tracking container is running: hold the crossing and answer no. The
                // last judged side stays as it was, so the crossing is judged again once
                // the container ends.
                hold.Hold(ActivityName, GetType().Name, heldFor,
                    direction?.ToString(), () => DescribeFire(value.Value, direction.Value));
                return false;
            }
            // Release runs before wasAbove moves on. The fires flag is whether this first poll
            // after the hold found a crossing; when it found none, the release reports that
            // nothing runs.
            string retired = hold.Release(ActivityName, GetType().Name, direction.HasValue);

            wasAbove = settledSide;
            if (direction is null) {
                return false;
            }
            if (direction == RearmingDirection) {
                rearmingActedAtUtc = nowUtc;
            }
            PendingDirection = direction;
            LogFired(value.Value, direction.Value, direction == RearmingDirection && rearmedNow is true, retired);
            return true;
        }

        /// <summary>
        /// The crossing rule. The rearming direction fires on a fresh crossing into it, or
        /// again while the reading stays there once the live-data horizon has passed since
        /// it last fired; the other direction fires only on a fresh crossing.
        /// </summary>
        internal static CrossingDirection? Decide(bool aboveNow, bool? wasAbove,
            TimeSpan? timeSinceRearmingActed, TimeSpan rearmAfter, CrossingDirection rearmingDirection) {
            if (wasAbove is null) {
                return null;
            }
            // Both sides are mapped into "in the rearming direction" terms, so a single rule
            // serves triggers that rearm above and triggers that rearm below.
            bool aboveRearming = InRearmingDirection(aboveNow, rearmingDirection);
            bool? wasAboveRearming = InRearmingDirection(wasAbove, rearmingDirection);
            if (ShouldFire(aboveRearming, wasAboveRearming, timeSinceRearmingActed, rearmAfter)) {
                return rearmingDirection;
            }

            // The opposite direction passes null as the time since it acted, so it never rearms
            // and fires only on a real crossing back. The flipped earlier side keeps null as null.
            if (ShouldFire(!aboveRearming, wasAboveRearming is null ? null : !wasAboveRearming, null, rearmAfter)) {
                return Opposite(rearmingDirection);
            }
            return null;
        }

        private static bool InRearmingDirection(bool above, CrossingDirection rearmingDirection) =>
            rearmingDirection == CrossingDirection.Above ? above : !above;

        private static bool? InRearmingDirection(bool? above, CrossingDirection rearmingDirection) =>
            above is null ? null : InRearmingDirection(above.Value, rearmingDirection);

        private static CrossingDirection Opposite(CrossingDirection direction) =>
            direction == CrossingDirection.Above ? CrossingDirection.Below : CrossingDirection.Above;

        // Reports a crossing this trigger acted on and keeps its cause for Execute.
        private void LogFired(double value, CrossingDirection direction, bool rearmed, string heldFor) {
            string reason = rearmed
                ? $"unchanged since the last fire but past the {LiveDataHorizon.TotalHours:0.#}h live-data horizon"
                : "a fresh crossing";
            if (heldFor is not null) {
                reason += ", held until the " + heldFor + " container ended";
            }
            string what = $"running {DescribeFire(value, direction)} ({reason})";
            Logger.Info($"{GetType().Name}: {what}.");
            NightFrontActivityLog.Record("trigger", "info", $"{ActivityName}: {what}");

            pendingCause = $"{ActivityName} {value:0.#}{Unit}";
        }

        // Which instructions run, with the reading and threshold in the trigger's unit.
        private string DescribeFire(double value, CrossingDirection direction) {
            string state = direction == CrossingDirection.Above ? "above-threshold" : "below-threshold";
            return $"the {state} instructions - reading {value:0.#}{Unit}, threshold {Threshold:0.#}{Unit}";
        }

        private static TimeSpan? Since(DateTime? stamp, DateTime now) =>
            stamp is null ? null : now - stamp.Value;

        /// <summary>
        /// The firing rule for one direction. wasInDirection is where the reading last
        /// settled: null until a reading has been seen at all. timeSinceActed is how long
        /// ago the trigger last acted in this direction (null to never rearm). rearmAfter
        /// is how long after that the direction may fire again without a fresh crossing.
        /// </summary>
        internal static bool ShouldFire(bool inDirectionNow, bool? wasInDirection, TimeSpan? timeSinceActed, TimeSpan rearmAfter) {
            // The rearming rule works by pretending the reading was last on the other side. Once
            // the horizon has passed since the trigger last acted, "was in direction" becomes
            // false, so staying there reads as a fresh crossing. For example, with rearmAfter at 2
            // h and the last fire 2 h 10 min ago, a reading still on the rearming side fires
            // again; at 1 h 50 min it does not. A null timeSinceActed never rearms.
            if (wasInDirection == true && timeSinceActed is { } elapsed && elapsed >= rearmAfter) {
                wasInDirection = false;
            }
            // This fires only when the reading is on this side now and was last settled on the
            // other side. When nothing has been judged yet (null), it never fires.
            return wasInDirection == false && inDirectionNow;
        }

        /// <summary>
        /// Deciding only before the next item ensures a crossing starts its instructions between
        /// items, never after the last one.
        /// </summary>
        public override bool ShouldTriggerAfter(ISequenceItem previousItem, ISequenceItem nextItem) {
            // The crossing is decided and acted on before the next item only.
            return false;
        }

        /// <summary>
        /// Forgets any hold and the crossing it quoted.
        /// </summary>
        public override void Teardown() {
            hold.Clear();
            base.Teardown();
        }

        // Runs the instruction set ShouldTrigger chose.
        public override async Task Execute(ISequenceContainer context, IProgress<ApplicationStatus> progress, CancellationToken token) {
            // The pending direction and cause are taken and cleared before running. A later
            // Execute without a new decision then runs nothing.
            var direction = PendingDirection;
            var cause = pendingCause;
            PendingDirection = null;
            pendingCause = null;
            if (direction is null) {
                // no crossing pending — nothing to run
                return;
            }
            var instructions = direction == CrossingDirection.Above ? TriggerRunner : BelowActions;
            // Reset the runner so the instructions run every time the trigger fires.
            instructions.ResetAll();
            // The cause is set for the whole run, so activity recorded by the instructions is
            // attributed to this firing.
            using (NightFrontActivityLog.BeginFiringCause(cause)) {
                await instructions.Run(progress, token);
            }
        }

        public virtual bool Validate() {
            var issues = new List<string>();
            // The issues from both instruction sets are gathered into a fresh list. An empty list
            // means the trigger is valid.
            TriggerRunner?.Validate();
            if (TriggerRunner is not null) {
                issues.AddRange(TriggerRunner.Issues);
            }
            BelowActions?.Validate();
            if (BelowActions is not null) {
                issues.AddRange(BelowActions.Issues);
            }
            Issues = issues;
            return issues.Count == 0;
        }

        /// <summary>
        /// This is both the rearming interval and the age quoted in the rearmed-fire log line.
        /// </summary>
        internal static readonly TimeSpan LiveDataHorizon = TimeSpan.FromHours(2);

        /// <summary>
        /// The side a reading has settled on: a new side counts once readings have stayed
        /// on it for the dwell; the first reading settles at once.
        /// </summary>
        internal sealed class SustainedSide {
            private bool? rawSide;
            private DateTime rawSinceUtc;
            private bool? settledSide;

            internal bool Observe(bool aboveNow, DateTime nowUtc, TimeSpan dwell) {
                // The raw-side clock restarts only when the side changes. Readings on the same
                // side keep the time it first appeared.
                if (rawSide != aboveNow) {
                    rawSide = aboveNow;
                    rawSinceUtc = nowUtc;
                }
                // The first observation settles at once, whatever the dwell. A dwell of zero
                // settles on every reading.
                if (settledSide is null || nowUtc - rawSinceUtc >= dwell) {
                    settledSide = aboveNow;
                }
                return settledSide.Value;
            }

            /// <summary>true while the raw reading sits on the side it has not yet settled on</summary>
            internal bool IsConfirming => settledSide.HasValue && rawSide != settledSide;
        }

        /// <summary>
        /// The two crossings this trigger can fire — above the threshold or back below it.
        /// </summary>
        public enum CrossingDirection { Above = 0, Below = 1 }
    }

    [Export(typeof(ISequenceCondition))]
    [ExportMetadata("Name", "NightFront While Flats Remain")]
    [ExportMetadata("Description", "Loops while at least one outstanding flat requirement remains in the NightFront calibration-metadata file.")]
    [ExportMetadata("Icon", "LoopSVG")]
    [ExportMetadata("Category", "NightFront")]
    [JsonObject(MemberSerialization.OptIn)]
    public class NightFrontWhileCalibrationRemainsCondition : SequenceCondition {
        private readonly global::NINA.Profile.Interfaces.IProfileService profileService;
        private readonly global::NINA.Equipment.Interfaces.Mediator.IRotatorMediator rotatorMediator;

        public NightFrontWhileCalibrationRemainsCondition() {
        }

        public NightFrontWhileCalibrationRemainsCondition(global::NINA.Profile.Interfaces.IProfileService profileService)
            : this(profileService, null) {
        }

        [ImportingConstructor]
        public NightFrontWhileCalibrationRemainsCondition(
            global::NINA.Profile.Interfaces.IProfileService profileService,
            global::NINA.Equipment.Interfaces.Mediator.IRotatorMediator rotatorMediator) {
            this.profileService = profileService;
            this.rotatorMediator = rotatorMediator;
        }

        private NightFrontWhileCalibrationRemainsCondition(NightFrontWhileCalibrationRemainsCondition copyMe)
            : this(copyMe.profileService, copyMe.rotatorMediator) {
            CopyMetaData(copyMe);
        }

        public override bool Check(ISequenceItem previousItem, ISequenceItem nextItem) {
            string livePath = RenvaLix.NINA.Nightfront.Import.NightFrontMetadataPaths
                .ResolveExistingMetadataPath(NightFrontFolders.DataFolder, out _);
            // With no metadata file there is nothing outstanding, so the loop ends.
            if (livePath is null) {
                return false;
            }

            // A failed metadata write ends the run before the outstanding flats are consulted.
            if (StopsForWriteFailure(livePath, nameof(NightFrontWhileCalibrationRemainsCondition))) {
                return false;
            }

            // The flat filter order is read on every check, so a change to the setting applies
            // from the next loop iteration.
            var order = NightFrontFilterOrder.Parse(RenvaLix.NINA.Nightfront.Properties.Settings.Default.FlatFilterOrder);

            // A fixed-angle rig loops only on flats the current rotator angle can reach.
            if (NightFrontRotatorAngles.FixedAngleRig(profileService, rotatorMediator, out double? rotatorAngle)) {
                if (rotatorAngle is null) {
                    // Flats remain but the angle is unknown — warn and stop.
                    if (NightFrontMetadataStore.PeekNext(livePath, order, null, 360) is not null) {
                        NightFrontFlatsRunProtocol.WarnManualRotatorAngleUnknown(livePath, DateTime.Now);
                    }
                    return false;
                }
                double span = NightFrontRotatorAngles.RangeSpanDegrees(profileService);
                if (NightFrontMetadataStore.PeekNext(livePath, order, rotatorAngle, span) is not null) {
                    return true;
                }

                // Nothing reachable from this angle — say so and stop.
                NightFrontFlatsRunProtocol.WarnUnreachableAngles(livePath, rotatorAngle.Value, span,
                    manualRotator: !NightFrontRotatorAngles.NoRotatorChosen(profileService));
                return false;
            }

            // A rig without a fixed angle loops while any flat remains at any angle.
            return NightFrontMetadataStore.PeekNext(livePath, order, null, 360) is not null;
        }

        /// <summary>
        /// True while this flats run should stop because the calibration metadata could
        /// not be written. The first caller to notice reports the cause once.
        /// </summary>
        internal static bool StopsForWriteFailure(string livePath, string conditionName) {
            var failure = NightFrontMetadataStore.FlatsHaltedByWriteFailure(livePath, DateTime.Now);
            if (failure is null) {
                return false;
            }
            // Only the first caller to see a given failure logs it. Every caller still stops while
            // the failure stands.
            if (failure.TryMarkReported()) {
                Logger.Warning(
                    $"NightFront: {conditionName} is ending this flats run because the calibration "
                    + $"metadata could not be written at {failure.AtLocal:HH:mm:ss} — {failure.Reason} "
                    + "Outstanding flats resume on the next run (the next observing night, or sooner "
                    + "once any write to that file succeeds).");
            }
            return true;
        }

        public override object Clone() => new NightFrontWhileCalibrationRemainsCondition(this);

        public override string ToString() =>
            $"Category: {Category}, Condition: {nameof(NightFrontWhileCalibrationRemainsCondition)}";
    }
}
