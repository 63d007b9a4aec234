/*
 * Holds the Fill Night instruction's state and data shapes: a per-night ledger that resets when
 * the observing night changes, the inputs a decision reads, and the verdict it produces. The
 * inputs pass most sequence-dependent values as delegates, so a caller can supply cheap defaults
 * and evaluate the rest only when asked. The verdict's refill flag is derived from its reason, not
 * stored separately.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Newtonsoft.Json;
using NINA.Core.Utility;

namespace RenvaLix.NINA.Nightfront.Sequencer {
    /// <summary>
    /// The Fill Night instruction's per-night bookkeeping.
    /// </summary>
    internal sealed class NightFrontFillNightState {
        public int Refills { get; set; }
        public DateTime? LastRefillAt { get; set; }
        public NightFrontFillNightReason? Stopped { get; set; }
        public string StoppedStatus { get; set; }

        public bool EmptyPassNoted { get; set; }
        public bool FinishedPassNoted { get; set; }

        /// Reasons this night's status line has been written.
        public HashSet<NightFrontFillNightReason> Reported { get; } = new HashSet<NightFrontFillNightReason>();

        /// The observing night the ledger measures against; rolling to a new one resets the ledger.
        public DateTime NightStart { get; private set; } = DateTime.MinValue;

        /// <summary>
        /// Calls that map to the same observing-night date return early and keep the counts. A
        /// different date clears every ledger field below, including the reported set.
        /// </summary>
        public void RollTo(DateTime now) {
            // Only the date part is compared, so two times in one observing night compare equal
            // even across midnight, given what ObservingNight returns.
            var night = Import.NightFrontMetadataPaths.ObservingNight(now).Date;
            if (night == NightStart) {
                return;
            }
            NightStart = night;
            Refills = 0;
            LastRefillAt = null;
            Stopped = null;
            StoppedStatus = null;
            Reported.Clear();
            EmptyPassNoted = false;
            FinishedPassNoted = false;
        }
    }

    /// <summary>The decision's inputs, gathered from the running sequence.</summary>
    internal sealed class NightFrontFillNightInputs {
        public bool Enabled { get; init; }
        public bool HasFiller { get; init; }
        public bool Cancelled { get; init; }
        public bool? IsSafe { get; init; }
        public DateTime Now { get; init; }
        public DateTime? NightEnd { get; init; }
        public int CompletedFrames { get; init; }
        public IReadOnlyCollection<global::NINA.Sequencer.SequenceItem.ISequenceItem> Children { get; init; } = Array.Empty<global::NINA.Sequencer.SequenceItem.ISequenceItem>();
        /// <summary>
        /// These defaults are evaluated only when read: the threshold is 30 minutes, and
        /// authorship, transit and moving-visit lookups give null, meaning none.
        /// </summary>
        public Func<TimeSpan> Threshold { get; init; } = () => TimeSpan.FromMinutes(30);
        public Func<Import.NightFrontPlanAuthorship> Authorship { get; init; } = () => null;
        public Func<bool> ReplanNonGaPlans { get; init; } = () => false;
        public Func<string> RunningTransit { get; init; } = () => null;
        public Func<string> MovingVisitUnderWay { get; init; } = () => null;

        /// <summary>
        /// By default the effective end is the night end itself, so nightEnd 05:00 yields 05:00.
        /// </summary>
        public Func<DateTime, DateTime> EffectiveEnd { get; init; } = nightEnd => nightEnd;
        public Func<string> ShutEnclosingGate { get; init; } = () => null;
    }

    /// <summary>
    /// The Fill Night instruction's verdict for one visit.
    /// </summary>
    internal sealed class NightFrontFillNightDecision {
        public NightFrontFillNightReason Reason { get; init; }
        /// <summary>
        /// Computed from Reason, so it can never disagree with it.
        /// </summary>
        public bool Refill => Reason == NightFrontFillNightReason.Refill;
        public bool Latch { get; init; }
        public bool Quiet { get; init; }
        public TimeSpan? TimeLeft { get; init; }
        public TimeSpan? Threshold { get; init; }
        public Import.NightFrontPlanAuthorship Authorship { get; init; }
        public string RunningTransit { get; init; }
        public string MovingVisit { get; init; }

        public string EnclosingTime { get; init; }

        public DateTime? NightEndGate { get; init; }
        public DateTime? PlanUntil { get; init; }
    }
}
