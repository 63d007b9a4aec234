using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using NINA.Core.Enum;
using NINA.Sequencer.Conditions;
using NINA.Sequencer.Container;
using NINA.Sequencer.SequenceItem;
using NINA.Sequencer.Trigger;
using RenvaLix.NINA.Nightfront.Import;

namespace RenvaLix.NINA.Nightfront.Sequencer
{
    /// <summary>
    /// The "Fill night" loop's decision. Once a plan has finished, it decides whether there
    /// is still a worthwhile window (time until night end, not time until nautical dawn) to
    /// ask Night Front for one more plan, and describes that decision in the activity lines.
    /// <para>
    /// The decision and the describing methods are pure statics so the tests can put every
    /// window of the loop through them.
    /// </para>
    /// </summary>
    public static class NightFrontFillNight
    {
        // A window worth filling is at least the ROAD floor — the same 30 minutes the
        // container's own first-pass wait uses (WorthATransit).
        public const int MinimumFillMinutes = 30;

        // Three refills a night is the realistic ceiling now "Enable Recovery" exists:
        // the fourth window is tail end, and the bailout branches own recovery.
        public const int MaxRefillsPerNight = 3;

        // The shortest gap between two plans, so a pass that finishes instantly but plans
        // to nothing cannot turn the loop into a tight re-plan spin.
        public const int MinimumMinutesBetweenRefills = 5;

        // The no-target default of the threshold ladder — the same `minimumImagingTimeMinutes`
        // a config without one is written with: ~60 min of imaging plus the
        // ~5-min slew-center-rotate tax is the 65-min floor.
        public const int DefaultMinimumImagingMinutes = 60;

        // The slice's own config knob: the fixed overhead the threshold
        // folds in, NOT a per-target one.
        public const double DefaultSlewCenterRotateMinutes = 5.0;

        // Whether a gate sits on the night's end, within the tolerance either way.
        internal static bool IsNightEndGate(DateTime gate, DateTime nightEnd)
            => gate >= nightEnd - NightEndIsGateTolerance && gate <= nightEnd + NightEndIsGateTolerance;
        internal static readonly TimeSpan NightEndIsGateTolerance = TimeSpan.FromMinutes(1);

        /// <summary>
        /// The minimum remaining window before the fill declines to refill:
        /// the largest active target's <c>minimumImagingTimeMinutes</c> plus the fixed
        /// <c>slewCenterRotateMinutes</c> knob — the same ~60 min of imaging plus ~5 tax the
        /// pacer gate wears — floored at the 30-minute project floor, with the 60-min
        /// imaging figure standing in when no target is active. Pure, so the tests drive it
        /// with targets; the production caller is <see cref="ReadThreshold"/>.
        /// </summary>
        public static TimeSpan Threshold(IEnumerable<NightFrontConfigTarget> targets, double slewCenterRotateMinutes)
        {
            // A null target list counts as empty. Only targets that are enabled, active and not
            // complete set the threshold.
            var active = (targets ?? Enumerable.Empty<NightFrontConfigTarget>())
                         .Where(t => t.Enabled && t.IsActive && !t.IsComplete)
                         .ToList();
            // The largest per-target minimum sets the floor, and a negative minimum counts as 0.
            // Example: targets needing 45 and 90 minutes plus the 5-minute knob give 95 minutes.
            // No targets give 60 + 5 = 65.
            var imagingMinutes = active.Count > 0
                ? active.Max(t => Math.Max(0, t.MinimumImagingTimeMinutes))
                : DefaultMinimumImagingMinutes;
            // NaN, infinities and negatives fall back to the 5-minute default rather than
            // shrinking the threshold.
            var knobMinutes = double.IsFinite(slewCenterRotateMinutes) && slewCenterRotateMinutes >= 0
                ? slewCenterRotateMinutes
                : DefaultSlewCenterRotateMinutes;
            // The 30-minute floor applies when the sum is smaller. Example: a 20-minute target
            // with a 0 knob still yields 30 minutes.
            return TimeSpan.FromMinutes(Math.Max(MinimumFillMinutes, imagingMinutes + knobMinutes));
        }

        /// <summary>
        /// The production reader of <see cref="Threshold"/>: the plan config's active
        /// targets' <c>minimumImagingTimeMinutes</c> and <c>criteria.slewCenterRotateMinutes</c>,
        /// OR the 65-min fallback when the config holds no usable number.
        /// <see cref="NightFrontConfigTargetReader.TryRead"/> is itself missing-not-throwing,
        /// and the whole read is wrapped so no path throws.
        /// </summary>
        public static TimeSpan ReadThreshold(string configPath)
        {
            IReadOnlyList<NightFrontConfigTarget> targets = null;
            // A failing target read counts as "no active targets", so the 65-minute default
            // applies instead of an exception reaching the fill loop.
            try { targets = NightFrontConfigTargetReader.TryRead(configPath); }
            catch (Exception) { targets = null; }
            return Threshold(targets, ReadSlewCenterRotateMinutes(configPath));
        }

        /// <summary>
        /// The plan config's <c>criteria.slewCenterRotateMinutes</c> — the fixed
        /// overhead the threshold folds in and the <b>only</b> knob this slice reads (the
        /// directive raise is <c>directiveRaiseMinutes</c>, not read, not wired).
        /// Missing/explicit-null/non-numeric/negative — and any read fault — all read the
        /// 5-minute default, mirroring the directive's fidelity rule.
        /// </summary>
        public static double ReadSlewCenterRotateMinutes(string configPath)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(configPath) || !File.Exists(configPath)) return DefaultSlewCenterRotateMinutes;
                // Malformed JSON throws here and is caught below, so it gives the 5-minute
                // default.
                var root = JObject.Parse(File.ReadAllText(configPath));
                // A missing "criteria" or missing key gives null through the ?. chain. A
                // non-numeric token throws on the cast and reaches the catch.
                var value = (double?)root["criteria"]?["slewCenterRotateMinutes"];
                return value.HasValue && double.IsFinite(value.Value) && value.Value >= 0
                    ? value.Value
                    : DefaultSlewCenterRotateMinutes;
            }
            catch (Exception) { return DefaultSlewCenterRotateMinutes; }
        }

        /// <summary>
        /// Tonight's night end as a schedulable gate, in LOCAL time. The last
        /// deep-sky container decides: a self-backing transit answers with its own
        /// window; any other container answers with the latest instant its
        /// <see cref="TimeCondition"/>s point at (<see cref="GateInstant"/>). Null when no
        /// TimeCondition with a real DayTime can be read — the caller treats that as "night's
        /// end unknown" and <see cref="Decide"/> declines the refill.
        /// </summary>
        public static DateTime? NightEnd(IEnumerable<ISequenceItem> items, DateTime now)
        {
            // Only the last deep-sky container in the list decides the night's end. Earlier
            // containers are ignored.
            var container = (items ?? Enumerable.Empty<ISequenceItem>()).ToList()
                            .OfType<IDeepSkyObjectContainer>().LastOrDefault();
            // A self-backing transit holds its nautical dusk-to-dawn window inside
            // itself — Plan night drops its seed's wall-clock TimeConditions for it — so
            // that window is the answer, UTC → the fill's local clock.
            if (container is NightFrontTransitContainer transit)
                return transit.NightEndUtc is { } end ? AsUtc(end).ToLocalTime() : null;
            // With no deep-sky container at all, the night's end is unknown.
            if (container == null) return null;

            DateTime? latest = null;
            foreach (var tc in TimeConditionsIn(container))
            {
                var gate = GateInstant(tc, now);
                if (gate == null) continue;
                // The latest gate wins, so when several time conditions are nested, the furthest
                // cutoff marks the night's end.
                if (latest == null || gate > latest) latest = gate;
            }
            return latest;
        }

        /// <summary>
        /// Normalises the stored instant so that ToLocalTime converts from UTC rather than treating
        /// the value as already local.
        /// </summary>
        private static DateTime AsUtc(DateTime value) => NightFrontUtc.AsUtc(value);

        /// <summary>
        /// The instant a TimeCondition's DayTime gate points at — null when it carries none.
        /// <para>
        /// A <see cref="NightFrontDatedTimeCondition"/> carries its OWN night-end instant —
        /// Plan night wrote it for the observing night <see cref="NightFrontMetadataPaths.ObservingNight"/>
        /// named, which this condition's own UTC instant then pins — so the gate is that
        /// absolute instant back in LOCAL terms (the rest of the sequence lives on the local
        /// clock), never today's reading of a cutoff the pinned night has left behind.
        /// A day-time condition with no absolute instant (a dateless Past Twilight without
        /// its date overlay, or any third-party gate) is what
        /// <see cref="ResolveOnObservingNight"/> reads on the configured observing night.
        /// </para>
        /// </summary>
        public static DateTime? GateInstant(TimeCondition condition, DateTime now)
        {
            // A dated condition's stored UTC instant takes precedence over its hours, minutes and
            // seconds, so a night already past never re-resolves to today.
            if (condition is NightFrontDatedTimeCondition dated && dated.UntilUtc is { } stamped)
                return AsUtc(stamped).ToLocalTime();
            return ResolveOnObservingNight(condition.Hours, condition.Minutes, condition.Seconds, now);
        }

        /// <summary>
        /// <paramref name="hours"/>:<paramref name="minutes"/>:<paramref name="seconds"/> on the
        /// configured observing night (<see cref="NightFrontMetadataPaths.ObservingNight"/>),
        /// in LOCAL terms (the seam's other side is the rest of the sequence). Null for the
        /// 99:99:99 sentinel or a fraction out of range.
        /// </summary>
        public static DateTime? ResolveOnObservingNight(int hours, int minutes, int seconds, DateTime now)
        {
            // Anything outside 0–23, 0–59, 0–59 reads as "no gate", including the 99:99:99
            // sentinel.
            if (hours < 0 || hours > 23 || minutes < 0 || minutes > 59 || seconds < 0 || seconds > 59)
                return null;
            var night = NightFrontMetadataPaths.ObservingNight(now);
            // A UTC "now" asks for local output, so the result stays on the local clock the rest
            // of the sequence uses.
            var start = NightFrontSiteNight.OnPc(night.StartUtc, now.Kind == DateTimeKind.Utc ? DateTimeKind.Local : now.Kind);
            var candidate = start.Date.Add(new TimeSpan(hours, minutes, seconds));
            // A time of day earlier than the night's start belongs to the next calendar day.
            // Example: a start at 20:30 with a 05:00 gate resolves to 05:00 the following morning.
            if (candidate < start) candidate = candidate.AddDays(1);
            return candidate;
        }

        private static IEnumerable<TimeCondition> TimeConditionsIn(ISequenceContainer container)
        {
            if (container is IConditionable conditionable)
                foreach (var condition in conditionable.GetConditionsSnapshot().OfType<TimeCondition>())
                    yield return condition;
            // Recurses into child containers, so conditions nested at any depth count.
            foreach (var child in container.GetItemsSnapshot().OfType<ISequenceContainer>())
                foreach (var condition in TimeConditionsIn(child))
                    yield return condition;
        }

        /// <summary>
        /// Whether any <see cref="NightFrontReplanInstruction"/> in the tree opts into
        /// replanning plans that are not NINA GA's (<c>ReplanNonGaPlans</c> ticked). Climbs
        /// from the item (or its parent) to the root, then walks the whole tree, trigger
        /// runners and weather-trigger actions included.
        /// </summary>
        public static bool AnyReplanOptsIn(ISequenceItem from)
        {
            // An item that is itself a container starts the climb from itself; any other item
            // starts from its parent. A null item gives false.
            var root = from as ISequenceContainer ?? from?.Parent;
            while (root?.Parent != null) root = root.Parent;
            // Reference equality on the visited set stops shared or cyclic containers from being
            // walked twice or looping forever.
            return root != null && AnyReplanOptsIn(root, new HashSet<ISequenceContainer>(ReferenceEqualityComparer.Instance));
        }

        private static bool AnyReplanOptsIn(ISequenceContainer container, HashSet<ISequenceContainer> visited)
        {
            // Returns false for an already-visited container, so a subtree reached again adds
            // nothing.
            if (container == null || !visited.Add(container)) return false;
            foreach (var item in container.GetItemsSnapshot())
            {
                if (item is NightFrontReplanInstruction replan && replan.ReplanNonGaPlans) return true;
                if (item is ISequenceContainer child && AnyReplanOptsIn(child, visited)) return true;
            }
            if (container is ITriggerable triggerable)
                foreach (var trigger in triggerable.GetTriggersSnapshot())
                {
                    // Trigger runners and weather-trigger Below actions are searched as well, so
                    // an opt-in inside a trigger counts.
                    if (trigger is SequenceTrigger st && AnyReplanOptsIn(st.TriggerRunner, visited)) return true;
                    // A weather trigger's Below actions are an ordinary container tree.
                    if (trigger is NightFrontWeatherTriggerBase wt && AnyReplanOptsIn(wt.BelowActions, visited)) return true;
                }
            return false;
        }

        internal static NightFrontFillNightDecision Decide(NightFrontFillNightInputs inputs, NightFrontFillNightState state)
        {
            // These first three reasons are Quiet, and DescribeDecline has no line for them, so
            // they leave no activity line.
            if (!inputs.Enabled) return Quiet(NightFrontFillNightReason.SwitchedOff);
            if (!inputs.HasFiller) return Quiet(NightFrontFillNightReason.NoFiller);
            if (inputs.Cancelled) return Quiet(NightFrontFillNightReason.Cancelled);

            // A night the loop already stopped stays stopped; an empty root or a plan the
            // sequence stopped before it finished is not refilled.
            if (state.Stopped is not null) return Quiet(NightFrontFillNightReason.AlreadyStopped);
            // Root bookkeeping children are ignored, so a root that holds only bookkeeping counts
            // as having no plan loaded.
            if (!inputs.Children.Where(c => !NightFrontPlanApplier.IsRootBookkeeping(c)).Any())
                return new NightFrontFillNightDecision { Reason = NightFrontFillNightReason.NoPlanLoaded };
            // Any child still CREATED, RUNNING or SKIPPED means the plan did not run to its end,
            // so the fill does not replan over it.
            if (SequenceStoppedThePlan(inputs.Children))
                return new NightFrontFillNightDecision { Reason = NightFrontFillNightReason.StoppedBeforeFinishing };

            // Only an explicit false declines here; a null IsSafe (no reading) lets the decision
            // go on.
            if (inputs.IsSafe == false) return new NightFrontFillNightDecision { Reason = NightFrontFillNightReason.Unsafe };
            var transit = inputs.RunningTransit?.Invoke();
            if (transit != null) return new NightFrontFillNightDecision { Reason = NightFrontFillNightReason.TransitRunning, RunningTransit = transit };
            var moving = inputs.MovingVisitUnderWay?.Invoke();
            if (moving != null) return new NightFrontFillNightDecision { Reason = NightFrontFillNightReason.MovingVisitUnderWay, MovingVisit = moving };

            // The refill limit and a refill that shot nothing latch the night; a refill too
            // soon after the last one only waits.
            if (state.Refills >= MaxRefillsPerNight)
                return new NightFrontFillNightDecision { Reason = NightFrontFillNightReason.LimitReached, Latch = true };
            // A refill whose plan shot no frames latches the night. Otherwise a plan that ends at
            // once would use up refills until the limit.
            if (state.Refills > 0 && inputs.CompletedFrames <= 0)
                return new NightFrontFillNightDecision { Reason = NightFrontFillNightReason.NoExposureSinceLastRefill, Latch = true };
            // Only waits, with no latch. Example: a last refill at 22:00 and a check at 22:03 is
            // TooSoon, and a check at 22:05 goes on.
            if (state.LastRefillAt is { } last && inputs.Now - last < TimeSpan.FromMinutes(MinimumMinutesBetweenRefills))
                return new NightFrontFillNightDecision { Reason = NightFrontFillNightReason.TooSoon };

            if (inputs.NightEnd == null)
                return new NightFrontFillNightDecision { Reason = NightFrontFillNightReason.NightEndUnknown };

            // Night's end, not nautical dawn. The effective end of the enclosing
            // conditions only names the gate when it sits on the night's end.
            var timeLeft = inputs.NightEnd.Value - inputs.Now;
            // Asking for the effective end with DateTime.MaxValue as the fallback means "no
            // enclosing end" comes back as MaxValue. The comparisons below then treat it as later
            // than any night end, never earlier.
            var refillHorizon = inputs.EffectiveEnd?.Invoke(DateTime.MaxValue) ?? DateTime.MaxValue;
            // The enclosing end names the gate only within a minute of the night's end. An earlier
            // enclosing end is handled by the decline horizon further down, not here.
            var nightEndGate = IsNightEndGate(refillHorizon, inputs.NightEnd.Value) ? refillHorizon : (DateTime?)null;
            var enclosingTime = NightFrontLastTargetContinuation.WhyEnclosingTime(nightEndGate);

            // The daylight/park floor is a hard rock floor, not subject to the threshold ladder.
            var daylightTimeLeft = TimeSpan.FromMinutes(MinimumFillMinutes);
            // This 30-minute floor is checked before the configured threshold, so a night with
            // less than 30 minutes left is declined however low the threshold reads.
            if (timeLeft < daylightTimeLeft)
                return new NightFrontFillNightDecision { Reason = NightFrontFillNightReason.TooLittleTimeLeft, Latch = true,
                    TimeLeft = timeLeft, Threshold = daylightTimeLeft, EnclosingTime = enclosingTime, NightEndGate = nightEndGate };

            // Below the threshold, no refill. Past it, a shut enclosing condition, an
            // enclosing end that leaves too little, and a hand-built plan still decline it.
            var threshold = inputs.Threshold();
            // The threshold can never fall below the 30-minute floor, even when the supplied
            // delegate returns less.
            if (threshold < daylightTimeLeft) threshold = daylightTimeLeft;
            if (timeLeft < threshold)
                return new NightFrontFillNightDecision { Reason = NightFrontFillNightReason.TooLittleTimeLeft, Latch = true,
                    TimeLeft = timeLeft, Threshold = threshold, EnclosingTime = enclosingTime, NightEndGate = nightEndGate };

            var shutGate = inputs.ShutEnclosingGate?.Invoke();
            if (shutGate != null)
                return new NightFrontFillNightDecision { Reason = NightFrontFillNightReason.EnclosingTimeConditionShut, Latch = true,
                    TimeLeft = timeLeft, Threshold = threshold, EnclosingTime = shutGate, NightEndGate = nightEndGate };

            // The tighter of the enclosing end and the night's end. When the enclosing end falls
            // before the night's end, that earlier end must still leave the threshold, or the
            // refill is declined and latched.
            var declineHorizon = refillHorizon < inputs.NightEnd.Value ? refillHorizon : inputs.NightEnd.Value;
            if (declineHorizon < inputs.NightEnd.Value && declineHorizon - inputs.Now < threshold)
                return new NightFrontFillNightDecision { Reason = NightFrontFillNightReason.TooLittleTimeLeft, Latch = true,
                    TimeLeft = timeLeft, Threshold = threshold,
                    EnclosingTime = NightFrontLastTargetContinuation.WhyEnclosingTime(declineHorizon), NightEndGate = nightEndGate };

            var authors = inputs.Authorship?.Invoke();
            if (authors != null && !authors.IsGaAuthored)
                if (NightFrontReplanInstruction.ShouldDeclineReplan(authors, inputs.ReplanNonGaPlans()))
                    return new NightFrontFillNightDecision { Reason = NightFrontFillNightReason.HandBuilt,
                        Latch = true, TimeLeft = timeLeft, Threshold = threshold, Authorship = authors,
                        NightEndGate = nightEndGate };

            // PlanUntil is set only when the enclosing horizon falls on or before the night's end.
            // With no enclosing condition the horizon is DateTime.MaxValue, so PlanUntil stays
            // null and the plan runs to the night's end.
            return new NightFrontFillNightDecision { Reason = NightFrontFillNightReason.Refill, TimeLeft = timeLeft, Threshold = threshold, Authorship = authors,
                PlanUntil = refillHorizon <= inputs.NightEnd.Value ? refillHorizon : (DateTime?)null,
                NightEndGate = nightEndGate };
        }

        /// <summary>
        /// Quiet decisions never set Latch.
        /// </summary>
        private static NightFrontFillNightDecision Quiet(NightFrontFillNightReason reason)
            => new() { Reason = reason, Quiet = true };

        /// <summary>
        /// Ground truth first: an ItemStatus-as-truth test of the plan root's
        /// own children — a child still created, running or skipped means the sequence
        /// stopped the plan before it finished.
        /// </summary>
        internal static bool SequenceStoppedThePlan(IEnumerable<ISequenceItem> children)
            => children.Any(c => c.Status == SequenceEntityStatus.CREATED
                              || c.Status == SequenceEntityStatus.RUNNING
                              || c.Status == SequenceEntityStatus.SKIPPED);

        // ---------------- describing (pure) ----------------

        /// <summary>
        /// A duration as the activity lines wear it: <c>45 m</c> / <c>2 h 5 m</c>. Floor
        /// minutes (this labels JSON, never a saving); negative spans read <c>0 m</c>.
        /// </summary>
        public static string FormatDuration(TimeSpan span)
        {
            // Negative spans read as "0 m".
            if (span < TimeSpan.Zero) span = TimeSpan.Zero;
            // Floors partial minutes, so 59.9 minutes shows as "59 m".
            var total = (int)Math.Floor(span.TotalMinutes);
            // Hours and minutes are split on DefaultMinimumImagingMinutes, whose value 60 stands
            // in for minutes per hour here; changing that imaging default would also change how
            // every duration reads. Example: 125 minutes reads "2 h 5 m" only while the constant
            // is 60.
            var hours = total / DefaultMinimumImagingMinutes;
            var minutes = total % DefaultMinimumImagingMinutes;
            return hours > 0 ? $"{hours} h {minutes} m" : $"{minutes} m";
        }

        internal static string DescribeEmptyPassWait(TimeSpan delay, bool lowerCase = false)
        {
            var wait = DescribeWaitLength(delay);
            return (lowerCase ? "no plan loaded" : "No plan loaded") + " — waiting " + wait + " between passes";
        }

        internal static string DescribeFinishedPassWait(TimeSpan delay, string before = null, bool lowerCase = false)
        {
            var wait = DescribeWaitLength(delay);
            if (lowerCase)
                return "the plan has finished and its last pass shot no frame — waiting " + wait + " between passes";
            if (!string.IsNullOrWhiteSpace(before))
                return before + "; waiting " + wait + " between passes";
            return "Plan finished — waiting " + wait + " between passes";
        }

        /// <summary>
        /// "a minute" / "90 s" / "2 h 5 m" — the pass-wait clause the label names:
        /// the minute is the stock default and reads naturally; a shorter
        /// wait names its seconds, a longer one its hours and minutes.
        /// </summary>
        internal static string DescribeWaitLength(TimeSpan delay)
        {
            // Exactly 60 seconds reads "a minute". Anything under 60 shows in seconds; anything at
            // or above 60 goes through FormatDuration.
            if (delay == TimeSpan.FromSeconds(60)) return "a minute";
            // The 0.001 floor keeps a zero or negative delay from printing "0 s".
            return delay.TotalSeconds < 60
                ? $"{Math.Max(delay.TotalSeconds, 0.001):0.###} s"
                : FormatDuration(delay);
        }

        /// <summary>The finished clause. The night-end phrase owns the clause only when
        /// both a night-end gate and a measured time left are present.</summary>
        public static string FinishedClause(DateTime finishedAt, TimeSpan? left, DateTime? nightEndGate = null)
        {
            // With no positive time left measured, the clause states only the finish time.
            if (left is not { } measured || measured <= TimeSpan.Zero)
                return $"Plan finished at {finishedAt:HH:mm}";
            if (nightEndGate is not { } gate)
                return $"Plan finished at {finishedAt:HH:mm} with {FormatDuration(measured)} of darkness left";
            return $"Plan finished at {finishedAt:HH:mm} with {FormatDuration(measured)} left before {NightFrontLastTargetContinuation.WhyEnclosingTime(gate)}";
        }

        /// <summary>
        /// When the decision carries its own enclosing-time phrase, the clause drops "before …".
        /// The caller appends that phrase, and naming it here would say it twice.
        /// </summary>
        private static string FinishedClause(NightFrontFillNightDecision decision, DateTime finishedAt)
            => decision.NightEndGate is not null && decision.EnclosingTime is not null && decision.TimeLeft is { } measured
               && measured > TimeSpan.Zero
                   ? $"Plan finished at {finishedAt:HH:mm} with {FormatDuration(measured)} left"
                   : FinishedClause(finishedAt, decision.TimeLeft, decision.NightEndGate);

        /// <summary>
        /// The Refill/Continue activities' enabled-path "why won't it add" lines:
        /// the reason <see cref="Decide"/> declined, in the same words the Transits health
        /// line speaks once the chain ends; null for the
        /// reasons a line has nothing to say about.
        /// </summary>
        internal static string DescribeDecline(NightFrontFillNightDecision decision, DateTime finishedAt)
        {
            // Built before the switch even for reasons that do not use it; the call only formats
            // strings.
            var finished = FinishedClause(decision, finishedAt);
            return decision.Reason switch
            {
                NightFrontFillNightReason.NoPlanLoaded => "No plan loaded — nothing to fill the night from",
                NightFrontFillNightReason.StoppedBeforeFinishing => "The sequence stopped the plan before it finished — not refilling",
                NightFrontFillNightReason.Unsafe => finished + " — the safety monitor reports unsafe, so recovery is left to your Once Safe branch",
                NightFrontFillNightReason.LimitReached => finished + $" — refill limit reached ({MaxRefillsPerNight} tonight)",
                NightFrontFillNightReason.NoExposureSinceLastRefill => finished + " — the last refill's plan took no exposure, so no more refills tonight",
                NightFrontFillNightReason.TooSoon => finished + $" — the last refill was less than {MinimumMinutesBetweenRefills} min ago, so not refilling yet",
                NightFrontFillNightReason.NightEndUnknown => finished + " — the night's end could not be read from the plan, so not refilling",
                NightFrontFillNightReason.EnclosingTimeConditionShut => finished + " — " + (decision.EnclosingTime ?? NightFrontLastTargetContinuation.WhyEnclosingTime(null)) + ", so not refilling",
                NightFrontFillNightReason.TooLittleTimeLeft => decision.EnclosingTime is null
                    // Below-threshold, not zero — the refill line's decline wording.
                    ? decision.TimeLeft is { } left && left > TimeSpan.Zero
                        ? finished + " — less than " + FormatDuration(decision.Threshold ?? TimeSpan.FromMinutes(MinimumFillMinutes)) + " left, so not refilling"
                        : finished + ", at the end of the night"
                    : finished + " — " + decision.EnclosingTime + ", so not refilling",
                NightFrontFillNightReason.TransitRunning => finished + " — a transit is running (" + decision.RunningTransit + "), so not refilling while it runs",
                NightFrontFillNightReason.MovingVisitUnderWay => finished + " — " + decision.MovingVisit + ", so not refilling while it runs",
                NightFrontFillNightReason.HandBuilt => finished + " — not refilling " + (decision.Authorship?.Describe() ?? "a hand-built plan") + " (tick \"Replan hand-built plans\" on a Replan instruction to allow it)",
                _ => null,
            };
        }

        internal static string DescribeContinuing(
            NightFrontFillNightDecision decision,
            DateTime finishedAt,
            string targetName,
            DateTime until)
        {
            // With no enclosing-time phrase, the reason falls back to the threshold, or to the
            // 30-minute floor when none was recorded.
            var why = decision.EnclosingTime
                      ?? "less than " + FormatDuration(decision.Threshold ?? TimeSpan.FromMinutes(MinimumFillMinutes)) + " left";
            return $"{FinishedClause(decision, finishedAt)} — {why}, so continuing {targetName} until {until:HH:mm}";
        }

        internal static string DescribeNotContinuing(string declineLine, string targetName, string why)
        {
            // The reason is left off when the decline line already contains it word for word, so
            // it is not said twice.
            var suffix = string.IsNullOrWhiteSpace(why)
                         || (declineLine ?? "").Contains(why, StringComparison.Ordinal)
                ? ""
                : " (" + why + ")";
            return string.IsNullOrWhiteSpace(targetName)
                ? declineLine + " or continuing" + suffix
                : declineLine + " or continuing " + targetName + suffix;
        }

        public static string DescribeRefilling(DateTime finishedAt, TimeSpan left, DateTime? nightEndGate = null)
            => FinishedClause(finishedAt, left, nightEndGate) + " — replanning to fill it";

        public static string DescribeFilled(DateTime finishedAt, TimeSpan left, IReadOnlyList<string> targetNames, bool overfilled, DateTime? nightEndGate = null)
        {
            // Duplicate target names are dropped, compared case-sensitively, before listing. A
            // null list is treated as empty.
            var which = NightFrontPlanApplier.Describe((targetNames ?? Array.Empty<string>()).Distinct(StringComparer.Ordinal).ToList());
            return overfilled
                ? FinishedClause(finishedAt, left, nightEndGate) + " — filling with extra subs on " + which + " (all targets complete)"
                : FinishedClause(finishedAt, left, nightEndGate) + " — replanned to fill it: " + which;
        }
    }
}
