using RenvaLix.NINA.Nightfront.Activity;
using Newtonsoft.Json;
using NINA.Core.Utility;
using System;
using System.Collections.Generic;

namespace RenvaLix.NINA.Nightfront.Import {
    /// <summary>
    /// The Consumables one-line view's input: per-target
    /// planned/remaining counts the CLIENT already holds — NightFrontProgressSync's
    /// merge accounting produced the identical result a moment earlier.
    /// Whole-file atomic write on the same settle
    /// cadence the merge runs on.
    /// </summary>
    public class NightFrontProgressSnapshot {
        /// <summary>
        /// Set when the object is constructed, so a snapshot built early and written late carries
        /// its construction time.
        /// </summary>
        public DateTime GeneratedAtUtc { get; set; } = DateTime.UtcNow;

        /// <summary>True once reservation-source rows carry a mark — not yet a
        /// capability grant; the Go reader still ignores this block until its paired
        /// drain lands.</summary>
        public bool MarksReservationRows { get; set; }

        /// <summary>True once moving-target rows carry their own subframes mark (a
        /// moving row grants NO residual credit and has NO singular-level state).</summary>
        public bool MarksMovingFrames { get; set; }

        /// <summary>True once at least one visit row carries the visit's terminal
        /// verdict (completed-night feedback). The Go reader
        /// ignores this until consuming lands — additive.</summary>
        public bool MarksVisitRows { get; set; }

        /// <summary>
        /// Never null on a freshly built snapshot, so writers can add to it directly.
        /// </summary>
        public List<NightFrontTargetProgress> Targets { get; set; } = new List<NightFrontTargetProgress>();

        /// <summary>Whether every row of a visit-feedback frame carries the
        /// verdict — false as soon as any row is flagged unjudged; gates
        /// MarksVisitRows at every writer.</summary>
        internal static bool VisitRowsMarked(IEnumerable<NightFrontTargetProgress> rows) {
            // Null rows are skipped, and an empty sequence returns true: no unjudged row means
            // every row counts as marked.
            foreach (var r in rows) {
                // A single unjudged row is enough to clear the flag for the whole frame.
                if (r != null && r.VisitsUnjudged) return false;
            }
            return true;
        }
    }

    public class NightFrontTargetProgress {
        /// <summary>
        /// Readers resolve verdicts by this name, so a rename breaks the join even when TargetId is
        /// present.
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Nullable so an unknown count is written as null, which is distinct from 0.
        /// </summary>
        public int? PlannedCount { get; set; }
        public int? CompletedCount { get; set; }

        /// <summary>"complete" when remaining is zero, "partial" otherwise — the
        /// CLIENT's verdicts; the consumer displays and
        /// records them, never recomputes or overrides.</summary>
        public string Status { get; set; }

        /// <summary>The restated reservation-source row id — a remote client's
        /// local issued-reservation record for the SAME id means the owner
        /// restated this target, so its added count is final (singular request).
        /// Additive and inert until consumers read it; the writer
        /// omits any field it cannot vouch for
        /// (NullValueHandling.Ignore).</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string ReservationId { get; set; }

        /// <summary>
        /// The visit row's stable NINA-formatted GUID — joins this row to its
        /// dispatched receipt for the post-hoc diagnostics.
        /// Omitted when absent — an older planner loses the join alone, and the
        /// readers resolve what verdicts they hold by NAME, never by this.
        /// </summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public string TargetId { get; set; }

        /// <summary>The visit's composite spec, grouped per (filter, exposure, gain,
        /// offset) with remainders against completedCount.
        /// Traveling visit rows only; OMITTED when null; additive and
        /// backward-compatible — readers keying off this snapshot must
        /// tolerate its absence on an older planner.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public List<NightFrontFrameRun> Frames { get; set; }

        /// <summary>Traveling visit rows only: the planned spec cycles back to its
        /// first frame group after the last (a window-bound visit). Omitted when
        /// unknown (additive).</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? Cycle { get; set; }

        /// <summary>Traveling visit rows only: the next unfinished planned unit
        /// (1-based — equals completedCount + 1 when CLIENT-derived). Omitted
        /// when there is no value to pass.</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? NextUnit { get; set; }

        /// <summary>The verdict capability flag, ROW-level, deliberately: an old
        /// writer's row may not carry it and its peers' accounting must survive
        /// that row's read. In-memory only.</summary>
        [JsonIgnore]
        internal bool VisitsUnjudged { get; set; }
    }

    /// <summary>
    /// One spec line inside a visit's composite:
    /// the per-cycle planned subframes at one capture group's settings, the
    /// CLIENT's accepted count at it, and the cycle structure for window-bound
    /// rotation.
    /// </summary>
    public class NightFrontFrameRun {
        public string Filter { get; set; }
        public double ExposureSeconds { get; set; }
        public int Gain { get; set; }
        public int Offset { get; set; }
        public int? ReadoutMode { get; set; }
        /// <summary>
        /// Per-cycle when CountPerCycle is set; see below.
        /// </summary>
        public int Planned { get; set; }
        /// <summary>
        /// Null means no accepted count is known, which is not the same as zero.
        /// </summary>
        public int? Completed { get; set; }

        /// <summary>The run's Planned is a CYCLE quantity the visit rotates
        /// through (window-bound): EVERY frame count and remainder downstream
        /// arithmetic must treat it as per-cycle (ceil-to-cycle; remainder never
        /// wraps). Omitted when null (additive).</summary>
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public int? CountPerCycle { get; set; }
    }

    /// <summary>
    /// Writes the snapshot to the given path. Best-known, not confirmed delivery —
    /// the file is (re)derivable from the container; a failed
    /// write is reported, never thrown.
    /// </summary>
    public static class NightFrontProgressSnapshotWriter {
        public static bool Write(string path, NightFrontProgressSnapshot snapshot) {
            // The whole document is written in one call, so a reader sees either the previous
            // snapshot or this one.
            var ex = NightFrontAtomicWrite.TryWriteText(path, JsonConvert.SerializeObject(snapshot, Formatting.Indented));
            if (ex != null) {
                NightFrontNotify.Warning($"NightFront: failed to write progress snapshot file '{path}': {ex.Message}");
                Logger.Error($"NightFront: failed to write progress snapshot file '{path}': {NightFrontAtomicWrite.Describe(ex)}");
                // The user gets the short message while the log gets the fuller description.
                return false;
            }
            // Callers treat true only as "written", not as delivered to the planner.
            return true;
        }
    }
}
