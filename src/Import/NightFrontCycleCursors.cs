#pragma warning disable CS8600, CS8602, CS8603, CS8604, CS8618
#pragma warning disable CA1416
using System.Collections.Generic;
using System.Linq;

namespace RenvaLix.NINA.Nightfront.Import
{
    internal sealed class NightFrontCycleCursors
    {
        // The ambient instance for the current logical flow. The fallback is the shared global.
        private static readonly System.Threading.AsyncLocal<NightFrontCycleCursors> flowOverride = new System.Threading.AsyncLocal<NightFrontCycleCursors>();

        internal static NightFrontCycleCursors Current => flowOverride.Value ?? Shared;
        // Installs the given instance for this logical flow until the returned scope is disposed.
        // Disposal restores whatever it displaced.
        internal static System.IDisposable UseForThisFlow(NightFrontCycleCursors cursors)
        {
            var previous = flowOverride.Value;
            flowOverride.Value = cursors;
            // The scope restores the captured value, so nested scopes must be disposed in reverse
            // order.
            return new Restore(() => flowOverride.Value = previous);
        }

        private readonly object gate = new object();
        private readonly Dictionary<CursorKey, (long Stamp, int NextPhase)> cursors =
            new Dictionary<CursorKey, (long Stamp, int NextPhase)>();
        private readonly System.Func<System.DateTime> utcNow;
        internal NightFrontCycleCursors(System.Func<System.DateTime> utcNow) => this.utcNow = utcNow;
        internal string? NightNow() => NightFrontSiteNight.Current(utcNow()).Token;

        internal readonly record struct CursorKey(string Night, string Cycle);

        internal CursorKey? KeyOf(NightFrontExposureCycle cycle, string? reservationId = null)
        {
            // An id takes precedence over a name; names are upper-cased so case differences map to
            // the same cursor.
            var target = !string.IsNullOrWhiteSpace(cycle.TargetId)
                ? "id:" + cycle.TargetId.Trim()
                : !string.IsNullOrWhiteSpace(cycle.TargetName) ? "name:" + cycle.TargetName.Trim().ToUpperInvariant() : null;
            if (target == null)
            {
                // Without an id or name there is nothing stable to key on, so no cursor is kept.
                return null;
            }

            var night = NightNow();

            // A held visit is a value of its own: re-planning one target as several reservations
            // must not let its first reservation inherit the cycle and phase of its last.
            var visit = string.IsNullOrWhiteSpace(reservationId) ? "" : "\nvisit:" + reservationId.Trim();
            // The unit digest is part of the key, so editing the cycle's units starts a fresh
            // cursor instead of reusing an incompatible phase.
            return new CursorKey(night, target + "\n" + NightFrontExposureCycle.ComputeDigest(cycle.Units) + visit);
        }

        internal void Register(CursorKey key, NightFrontExposureCycle cycle,
            IReadOnlyList<global::NINA.Sequencer.SequenceItem.Imaging.TakeExposure> exposures)
        {
            for (int i = 0; i < exposures.Count; i++)
            {
                var tag = new Tag { Owner = this, Key = key, Phase = cycle.PhaseOfPair(i), Length = cycle.Length };
                // Tags are held weakly per exposure, so a discarded exposure releases its tag;
                // re-registering replaces the earlier tag.
                Tags.AddOrUpdate(exposures[i], tag);
                var counter = NightFrontFrameCounter.For(exposures[i], null);
                // Replaying the counter's last credit for this night seeds the cursor when
                // exposures are registered after frames were already taken.
                Advance(tag, counter.LastCreditIn(key.Night));
            }
        }

        // A frame was credited: advance the nightly cursor. Credit evidence with no resolvable
        // night is ignored, by design.
        internal static void Credited(
            global::NINA.Sequencer.SequenceItem.Imaging.TakeExposure exposure, long stamp, string? night)
        {
            // The night check stops a credit from an earlier night's registration from moving
            // tonight's cursor.
            if (stamp > 0 && night != null && Tags.TryGetValue(exposure, out var tag) && tag.Key.Night == night)
            {
                tag.Owner.Advance(tag, stamp);
            }
        }

        private void Advance(Tag tag, long stamp)
        {
            if (stamp <= 0 || tag.Length <= 0)
            {
                return;
            }

            // The cursor stores the phase after the credited one, wrapping at the cycle length;
            // with Phase 3 and Length 4, next is 0.
            var next = (tag.Phase + 1) % tag.Length;
            lock (gate)
            {
                // Comparing stamps makes credits idempotent and order-insensitive: a replayed or
                // late older credit never rewinds the cursor.
                if (cursors.TryGetValue(tag.Key, out var held) && held.Stamp >= stamp)
                {
                    return; // an equal or older credit
                }

                // A new night (especially across a UTC date boundary) replaces the projection --
                // the cursor belongs to the observing night, not the calendar date that opened it.
                foreach (var stale in cursors.Keys.Where(k => k.Night != tag.Key.Night).ToList())
                {
                    cursors.Remove(stale);
                }

                cursors[tag.Key] = (stamp, next);
            }
        }

        // The more recent of the two records wins.
        internal int? NextPhase(CursorKey? key, (long Stamp, int NextPhase)? own)
        {
            // A record with a zero or negative stamp counts as absent, so a held cursor or null
            // wins over it.
            var best = own is { Stamp: > 0 } ? own : null;
            if (key != null)
            {
                lock (gate)
                {
                    // On equal stamps the caller's own record is kept, since only a strictly newer
                    // held stamp replaces it.
                    if (cursors.TryGetValue(key.Value, out var held) && (best == null || held.Stamp > best.Value.Stamp))
                    {
                        best = held;
                    }
                }
            }

            return best?.NextPhase;
        }

        internal static int SkipCount(int nextPhase, int startPhase, int length)
        {
            // An out-of-range or empty cycle yields no skip rather than a bogus offset.
            if (length <= 0 || nextPhase < 0 || nextPhase >= length)
            {
                return 0;
            }

            // Adding length before the second modulo keeps the result non-negative when nextPhase
            // is below startPhase; nextPhase 1, startPhase 3, length 4 gives 2.
            return ((nextPhase - startPhase) % length + length) % length;
        }

        internal static readonly NightFrontCycleCursors Shared = new NightFrontCycleCursors(() => System.DateTime.UtcNow);
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<global::NINA.Sequencer.SequenceItem.Imaging.TakeExposure, Tag> Tags =
            new System.Runtime.CompilerServices.ConditionalWeakTable<global::NINA.Sequencer.SequenceItem.Imaging.TakeExposure, Tag>();

        private sealed class Restore : System.IDisposable
        {
            private readonly System.Action undo;
            public Restore(System.Action undo) => this.undo = undo;
            public void Dispose() => undo();
        }

        private sealed class Tag
        {
            public NightFrontCycleCursors Owner { get; init; }
            public CursorKey Key { get; init; }
            public int Phase { get; init; }
            public int Length { get; init; }
        }
    }
}
