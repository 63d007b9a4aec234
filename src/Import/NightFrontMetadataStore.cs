using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using NINA.Core.Utility;

namespace RenvaLix.NINA.Nightfront.Import {
    /// <summary>
    /// The live metadata file (<c>calibration.metadata.json</c> in the data folder): the flats
    /// queue -- calibration requirements with their claims and completions -- the frames the
    /// plug-in collected, and the accepted counts those frames were last reconciled against.
    /// Every change re-reads the file and writes it back atomically under one lock, so a claim
    /// written here is what a later run, or another process, reads. The lock covers this
    /// process only.
    /// </summary>
    public static class NightFrontMetadataStore {
        /// <summary>
        /// A claim, completion or release tries the write this many times, with
        /// <see cref="RetryDelay"/> between tries, before it gives up.
        /// </summary>
        private const int WriteAttempts = 3;
        private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(2);

        /// <summary>
        /// Keys are the camelCase property names. Date strings in keys this store does not know
        /// stay strings, so they are written back exactly as read.
        /// </summary>
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings {
            ContractResolver = new DefaultContractResolver { NamingStrategy = new CamelCaseNamingStrategy() },
            DateParseHandling = DateParseHandling.None,
        };

        /// <summary>Written into <see cref="NightFrontCalibrationRequirement.ClaimOwner"/>: this computer and process.</summary>
        private static readonly string Owner = Environment.MachineName + ":" + Environment.ProcessId;

        private static readonly object gate = new object();

        // Per file (full path): completions (their time) and releases (null) that could not be
        // written yet. They are applied to every read and go out with the next successful write.
        private static readonly Dictionary<string, Dictionary<Guid, DateTime?>> pendingOutcomes =
            new Dictionary<string, Dictionary<Guid, DateTime?>>(StringComparer.OrdinalIgnoreCase);

        // Per file (full path): the write failure that stands until a write succeeds or the
        // observing night changes.
        private static readonly Dictionary<string, WriteFailure> writeFailures =
            new Dictionary<string, WriteFailure>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Raised with the file's path after each successful write.</summary>
        public static event Action<string> Changed;

        /// <summary>
        /// The requirement this process is shooting right now. Its claim never counts as stale,
        /// and marking it complete or releasing it clears this.
        /// </summary>
        public static readonly InFlight InFlightClaim = new InFlight();

        /// <summary>
        /// Reads the file, with this process's held completions and releases applied. A missing
        /// file reads as empty; an unreadable one throws.
        /// </summary>
        public static LiveMetadata Load(string livePath) {
            var metadata = File.Exists(livePath)
                ? JsonConvert.DeserializeObject<LiveMetadata>(File.ReadAllText(livePath), JsonSettings)
                : new LiveMetadata();
            if (metadata == null) {
                throw new InvalidDataException($"The live metadata file '{livePath}' is empty.");
            }
            metadata.TargetMetadata ??= new List<NightFrontTargetMetadata>();
            metadata.CalibrationRequirements ??= new List<NightFrontCalibrationRequirement>();
            metadata.CollectedFrames ??= new List<NightFrontCollectedRecord>();
            metadata.AcceptedBaseline ??= new List<NightFrontAcceptedBaseline>();
            lock (gate) {
                if (pendingOutcomes.TryGetValue(Key(livePath), out var outcomes)) {
                    foreach (var requirement in metadata.CalibrationRequirements.Where(r => r != null && outcomes.ContainsKey(r.Id))) {
                        var completedAt = outcomes[requirement.Id];
                        if (completedAt.HasValue) {
                            requirement.FlatsCompletedDate = completedAt;
                        }
                        requirement.Claimed = false;
                        requirement.ClaimedAtUtc = null;
                        requirement.ClaimOwner = null;
                    }
                }
            }
            return metadata;
        }

        /// <summary>
        /// Like <see cref="Load"/>, but never throws: a file that cannot be read gives an empty
        /// result with <see cref="LiveMetadata.LoadFailed"/> set.
        /// </summary>
        public static LiveMetadata PeekQuietly(string livePath) {
            try {
                return Load(livePath);
            } catch (Exception) {
                return new LiveMetadata { LoadFailed = true };
            }
        }

        /// <summary>
        /// The requirement <see cref="ClaimNext"/> would claim now, without claiming it; null when
        /// there is none.
        /// </summary>
        public static NightFrontCalibrationRequirement PeekNext(string livePath, IReadOnlyList<string> filterOrder, double? angle, double rangeSpanDegrees) {
            return Next(Load(livePath), filterOrder, angle, rangeSpanDegrees, DateTime.UtcNow);
        }

        /// <summary>
        /// True when a claimed requirement's claim was taken before the current observing night
        /// began (noon at the site), or carries no time: whoever took it is gone, and the set may
        /// be claimed again. The claim this process is shooting is never stale.
        /// </summary>
        public static bool IsStaleClaim(NightFrontCalibrationRequirement requirement, DateTime now) {
            return requirement.Claimed
                && requirement.Id != InFlightClaim.Value
                && (!requirement.ClaimedAtUtc.HasValue
                    || NightFrontUtc.AsUtc(requirement.ClaimedAtUtc.Value) < NightFrontMetadataPaths.ObservingNight(now).StartUtc);
        }

        /// <summary>
        /// Claims the next outstanding requirement and writes the claim to the file. With an
        /// angle, only requirements at that angle (on the rotator's range) are considered; with
        /// null, any angle. Earlier filters in <paramref name="filterOrder"/> go first. Null when
        /// nothing is outstanding; throws an <see cref="IOException"/> (the cause inside) when
        /// the claim could not be written.
        /// </summary>
        public static NightFrontCalibrationRequirement ClaimNext(string livePath, IReadOnlyList<string> filterOrder, double? angle, double rangeSpanDegrees, CancellationToken token) {
            NightFrontCalibrationRequirement claimed = null;
            UpdateWithRetry(livePath, metadata => {
                var now = DateTime.UtcNow;
                claimed = Next(metadata, filterOrder, angle, rangeSpanDegrees, now);
                if (claimed == null) {
                    return false;
                }
                claimed.Claimed = true;
                claimed.ClaimedAtUtc = now;
                claimed.ClaimOwner = Owner;
                return true;
            }, token, "claim the next flat set");
            return claimed;
        }

        /// <summary>
        /// Hands a claim back so the set can be claimed again. The release is held in memory
        /// first, so when every write fails it still goes out with the next successful write; the
        /// last failure is then thrown as an <see cref="IOException"/>'s inner exception.
        /// </summary>
        public static void ReleaseClaim(string livePath, Guid requirementId, CancellationToken token) {
            HoldOutcome(livePath, requirementId, null);
            UpdateWithRetry(livePath, metadata => false, token, "release the flat set's claim");
        }

        /// <summary>
        /// Records a shot set as complete (now, UTC). The completion is held in memory first, so
        /// when every write fails -- or the token stops the retries -- it still goes out with the
        /// next successful write; the last failure is then thrown as an
        /// <see cref="IOException"/>'s inner exception.
        /// </summary>
        public static void MarkCompleted(string livePath, Guid requirementId, CancellationToken token) {
            HoldOutcome(livePath, requirementId, DateTime.UtcNow);
            UpdateWithRetry(livePath, metadata => false, token, "record the flat set as complete");
        }

        /// <summary>
        /// Writes the completions and releases still held in memory for the file. A failure
        /// keeps them held and is reported by <see cref="FlatsHaltedByWriteFailure"/>.
        /// </summary>
        public static void FlushPendingOutcomes(string livePath) {
            // With nothing held the file is not even read, so a passing read failure cannot
            // halt the flats.
            lock (gate) {
                if (!pendingOutcomes.ContainsKey(Key(livePath))) {
                    return;
                }
            }
            Update(livePath, metadata => false);
        }

        /// <summary>
        /// The distinct angles, lowest first, of outstanding requirements that are not at
        /// <paramref name="shootingAngle"/> on the rotator's range.
        /// </summary>
        public static IReadOnlyList<double> OutstandingAnglesAwayFrom(string livePath, double shootingAngle, double rangeSpanDegrees) {
            var now = DateTime.UtcNow;
            var angles = new List<double>();
            foreach (var requirement in Load(livePath).CalibrationRequirements
                         .Where(r => r != null && Outstanding(r, now))
                         .OrderBy(r => r.RotationAngle)) {
                if (!NightFrontRotatorAngles.SameAngle(requirement.RotationAngle, shootingAngle, rangeSpanDegrees)
                    && !angles.Any(a => NightFrontRotatorAngles.SameAngle(a, requirement.RotationAngle, rangeSpanDegrees))) {
                    angles.Add(requirement.RotationAngle);
                }
            }
            return angles;
        }

        /// <summary>
        /// Records one run's current counts for one target on one night: each record replaces
        /// the count this run stored for the same filter and exposure time, or is added. Counts
        /// of other runs are left alone. False when the file could not be written.
        /// </summary>
        public static bool UpsertCollectedFrames(string livePath, Guid runId, string targetName, string nightDate, IEnumerable<NightFrontCollectedRecord> records, string targetId) {
            return Update(livePath, metadata => {
                foreach (var record in records) {
                    var stored = metadata.CollectedFrames.FirstOrDefault(r => r != null
                        && r.RunId == runId
                        && r.NightDate == nightDate
                        && NightFrontTargetNames.SameTarget(r.TargetName, targetName)
                        && string.Equals(r.Filter, record.Filter, StringComparison.OrdinalIgnoreCase)
                        && r.ExposureSeconds == record.ExposureSeconds);
                    if (stored == null) {
                        stored = new NightFrontCollectedRecord {
                            RunId = runId,
                            TargetName = targetName,
                            Filter = record.Filter,
                            ExposureSeconds = record.ExposureSeconds,
                            NightDate = nightDate,
                        };
                        metadata.CollectedFrames.Add(stored);
                    }
                    stored.Count = record.Count;
                    stored.TargetId = targetId;
                }
                return true;
            }) == null;
        }

        /// <summary>
        /// Reconciles the file's collected frames against the config (see
        /// <see cref="PreviewReconcile"/>), writes the result back -- cleared records removed,
        /// the accepted counts stored as the new baseline -- and returns the records left. A
        /// failed write is logged; the records returned are the same.
        /// </summary>
        public static List<NightFrontCollectedRecord> ReconcileAgainstAccepted(
            string livePath,
            IReadOnlyDictionary<(string Target, string Filter), int> acceptedByKey,
            IReadOnlyDictionary<string, DateTime> reviewedAtByTarget,
            DateTime now,
            NightFrontLedgerTargets targets) {
            List<NightFrontCollectedRecord> records = null;
            var failure = Update(livePath, metadata => Reconcile(metadata, acceptedByKey, reviewedAtByTarget, now, targets, true, out records));
            if (records == null) {
                // The file could not even be read, so there is nothing to return.
                throw failure;
            }
            if (failure != null) {
                Logger.Warning($"NightFront: could not write the reconciled collected frames to '{livePath}' ({NightFrontAtomicWrite.Describe(failure)}); they are reconciled again next time.");
            }
            return records;
        }

        /// <summary>
        /// The collected records still owed to the planner, without changing anything. A
        /// (target, filter) whose accepted count in the config differs from the count stored
        /// with the frames has had its frames reviewed into that count, so all of them are
        /// cleared. A target reviewed (reviewedAtUtc) during or after a record's observing night
        /// clears that record, once that night is over. Targets are matched through
        /// <paramref name="targets"/> (id first, then normalized name).
        /// </summary>
        public static List<NightFrontCollectedRecord> PreviewReconcile(
            LiveMetadata ledger,
            IReadOnlyDictionary<(string Target, string Filter), int> acceptedByKey,
            IReadOnlyDictionary<string, DateTime> reviewedAtByTarget,
            DateTime now,
            NightFrontLedgerTargets targets) {
            Reconcile(ledger, acceptedByKey, reviewedAtByTarget, now, targets, false, out var records);
            return records;
        }

        /// <summary>
        /// Removes requirements completed more than <paramref name="refreshDays"/> days ago.
        /// Throws when the file could not be read or written.
        /// </summary>
        public static void PruneStaleCompleted(string livePath, int refreshDays) {
            var cutoff = DateTime.UtcNow.AddDays(-refreshDays);
            var failure = Update(livePath, metadata => metadata.CalibrationRequirements.RemoveAll(r => r != null
                && r.FlatsCompletedDate.HasValue
                && NightFrontUtc.AsUtc(r.FlatsCompletedDate.Value) < cutoff) > 0);
            if (failure != null) {
                throw failure;
            }
        }

        /// <summary>
        /// The failure that stops flats runs on this file, or null. It stands from a failed
        /// write until a write to the file succeeds or the observing night changes.
        /// </summary>
        public static WriteFailure FlatsHaltedByWriteFailure(string livePath, DateTime now) {
            lock (gate) {
                return writeFailures.TryGetValue(Key(livePath), out var failure)
                       && failure.NightToken == NightFrontMetadataPaths.ObservingNight(now).Token
                    ? failure
                    : null;
            }
        }

        /// <summary>
        /// Records one light frame: its filter joins the target's metadata, with the rotation angle
        /// measured when it was taken, and <paramref name="requirement"/> is queued unless a
        /// requirement for the same filter, angle, readout mode, binning, gain and offset is held
        /// already, done or not. False when the file could not be written.
        /// </summary>
        public static bool RecordLight(string livePath, string targetName, double? measuredRotationAngle,
            NightFrontCalibrationRequirement requirement, double rangeSpanDegrees) {
            return Update(livePath, metadata => {
                var changed = false;
                var target = metadata.TargetMetadata.FirstOrDefault(t => t != null && NightFrontTargetNames.SameTarget(t.TargetName, targetName));
                if (target == null) {
                    target = new NightFrontTargetMetadata { TargetName = targetName };
                    metadata.TargetMetadata.Add(target);
                    changed = true;
                }
                if (measuredRotationAngle.HasValue && target.MeasuredRotationAngle != measuredRotationAngle) {
                    target.MeasuredRotationAngle = measuredRotationAngle;
                    changed = true;
                }
                target.Filters ??= new List<string>();
                if (!target.Filters.Contains(requirement.Filter, StringComparer.OrdinalIgnoreCase)) {
                    target.Filters.Add(requirement.Filter);
                    changed = true;
                }
                if (!metadata.CalibrationRequirements.Any(r => r != null
                        && string.Equals(r.Filter, requirement.Filter, StringComparison.OrdinalIgnoreCase)
                        && NightFrontRotatorAngles.SameAngle(r.RotationAngle, requirement.RotationAngle, rangeSpanDegrees)
                        && r.ReadoutMode == requirement.ReadoutMode
                        && NightFrontCalibrationRequirement.NormalizedBinning(r.Binning) == NightFrontCalibrationRequirement.NormalizedBinning(requirement.Binning)
                        && r.Gain == requirement.Gain
                        && r.Offset == requirement.Offset)) {
                    metadata.CalibrationRequirements.Add(requirement);
                    changed = true;
                }
                return changed;
            }) == null;
        }

        // Not completed, and not held by a live claim.
        private static bool Outstanding(NightFrontCalibrationRequirement requirement, DateTime now) {
            return !requirement.FlatsCompletedDate.HasValue && (!requirement.Claimed || IsStaleClaim(requirement, now));
        }

        // The first outstanding requirement: by the flat filter order (unlisted filters last, by
        // name), then angle, then the order they were added.
        private static NightFrontCalibrationRequirement Next(LiveMetadata metadata, IReadOnlyList<string> filterOrder, double? angle, double rangeSpanDegrees, DateTime now) {
            return metadata.CalibrationRequirements
                .Where(r => r != null && Outstanding(r, now))
                .Where(r => !angle.HasValue || NightFrontRotatorAngles.SameAngle(r.RotationAngle, angle.Value, rangeSpanDegrees))
                .OrderBy(r => FilterRank(filterOrder, r.Filter))
                .ThenBy(r => r.Filter ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .ThenBy(r => r.RotationAngle)
                .ThenBy(r => r.DateAdded)
                .FirstOrDefault();
        }

        private static int FilterRank(IReadOnlyList<string> filterOrder, string filter) {
            for (int i = 0; i < filterOrder.Count; i++) {
                if (string.Equals(filterOrder[i], filter, StringComparison.OrdinalIgnoreCase)) {
                    return i;
                }
            }
            return filterOrder.Count;
        }

        // Computes the records left after reconciling. With store set, it also changes the
        // metadata (cleared records removed, accepted counts stored as the baseline) and returns
        // whether anything changed.
        private static bool Reconcile(
            LiveMetadata metadata,
            IReadOnlyDictionary<(string Target, string Filter), int> acceptedByKey,
            IReadOnlyDictionary<string, DateTime> reviewedAtByTarget,
            DateTime now,
            NightFrontLedgerTargets targets,
            bool store,
            out List<NightFrontCollectedRecord> records) {
            bool changed = false;
            var countChanged = new HashSet<(string, string)>();
            foreach (var accepted in acceptedByKey) {
                var baseline = metadata.AcceptedBaseline.FirstOrDefault(b => b != null
                    && NightFrontLedgerTargets.OwnerNameOf(targets, b.TargetId, b.TargetName) == accepted.Key.Target
                    && b.Filter == accepted.Key.Filter);
                if (baseline == null) {
                    // First sight of this count: it becomes the baseline, and nothing is cleared.
                    if (store) {
                        metadata.AcceptedBaseline.Add(new NightFrontAcceptedBaseline {
                            TargetName = accepted.Key.Target,
                            Filter = accepted.Key.Filter,
                            Accepted = accepted.Value,
                            TargetId = targets?.OwnerOf(null, accepted.Key.Target)?.TargetId,
                        });
                        changed = true;
                    }
                } else if (baseline.Accepted != accepted.Value) {
                    countChanged.Add((accepted.Key.Target, accepted.Key.Filter));
                    if (store) {
                        baseline.Accepted = accepted.Value;
                        changed = true;
                    }
                }
            }

            var tonight = NightFrontMetadataPaths.ObservingNight(now).Token;
            records = new List<NightFrontCollectedRecord>();
            foreach (var record in metadata.CollectedFrames.Where(r => r != null)) {
                var owner = NightFrontLedgerTargets.OwnerNameOf(targets, record);
                // Night tokens (yyyy-MM-dd) sort as the calendar does.
                bool reviewed = reviewedAtByTarget.TryGetValue(owner, out var reviewedAt)
                    && string.CompareOrdinal(record.NightDate, tonight) < 0
                    && string.CompareOrdinal(record.NightDate, NightFrontMetadataPaths.ObservingNight(reviewedAt).Token) <= 0;
                if (!reviewed && !countChanged.Contains((owner, record.Filter))) {
                    records.Add(record);
                }
            }
            if (store && records.Count != metadata.CollectedFrames.Count) {
                metadata.CollectedFrames = new List<NightFrontCollectedRecord>(records);
                changed = true;
            }
            return changed;
        }

        private static void HoldOutcome(string livePath, Guid requirementId, DateTime? completedAt) {
            if (InFlightClaim.Value == requirementId) {
                InFlightClaim.Value = null;
            }
            lock (gate) {
                var key = Key(livePath);
                if (!pendingOutcomes.TryGetValue(key, out var outcomes)) {
                    outcomes = new Dictionary<Guid, DateTime?>();
                    pendingOutcomes[key] = outcomes;
                }
                outcomes[requirementId] = completedAt;
            }
        }

        // Tries the update up to WriteAttempts times. The first try is made even when the token
        // is already cancelled; the token only stops the retries.
        private static void UpdateWithRetry(string livePath, Func<LiveMetadata, bool> change, CancellationToken token, string what) {
            for (int attempt = 1; ; attempt++) {
                var failure = Update(livePath, change);
                if (failure == null) {
                    return;
                }
                if (attempt >= WriteAttempts) {
                    throw new IOException($"NightFront could not {what} in '{livePath}'.", failure);
                }
                token.ThrowIfCancellationRequested();
                token.WaitHandle.WaitOne(RetryDelay);
                token.ThrowIfCancellationRequested();
            }
        }

        // Re-reads the file (held outcomes applied), applies the change, and writes the result
        // when the change says so or outcomes are held. Null on success or when nothing needed
        // writing, else the failure, which is also kept for FlatsHaltedByWriteFailure. A file
        // that could not be read is never written.
        private static Exception Update(string livePath, Func<LiveMetadata, bool> change) {
            lock (gate) {
                try {
                    var key = Key(livePath);
                    var metadata = Load(livePath);
                    if (!change(metadata) && !pendingOutcomes.ContainsKey(key)) {
                        return null;
                    }
                    var failure = NightFrontAtomicWrite.TryWriteText(livePath, JsonConvert.SerializeObject(metadata, Formatting.Indented, JsonSettings));
                    if (failure != null) {
                        NoteFailure(livePath, failure);
                        return failure;
                    }
                    pendingOutcomes.Remove(key);
                    writeFailures.Remove(key);
                } catch (Exception ex) {
                    NoteFailure(livePath, ex);
                    return ex;
                }
            }
            Changed?.Invoke(livePath);
            return null;
        }

        // Keeps the first failure of the night, so it is reported once.
        private static void NoteFailure(string livePath, Exception failure) {
            var now = DateTime.Now;
            var night = NightFrontMetadataPaths.ObservingNight(now).Token;
            var key = Key(livePath);
            if (!writeFailures.TryGetValue(key, out var standing) || standing.NightToken != night) {
                writeFailures[key] = new WriteFailure(now, NightFrontAtomicWrite.Describe(failure).TrimEnd('.') + ".", night);
            }
        }

        private static string Key(string livePath) => Path.GetFullPath(livePath);

        /// <summary>
        /// The live metadata file's content. Keys this class does not name are kept and written
        /// back unchanged.
        /// </summary>
        public sealed class LiveMetadata {
            /// <summary>Per-target metadata (targetName, measuredRotationAngle, filters).</summary>
            public List<NightFrontTargetMetadata> TargetMetadata { get; set; } = new List<NightFrontTargetMetadata>();

            /// <summary>The flats queue: outstanding, claimed and completed requirements.</summary>
            public List<NightFrontCalibrationRequirement> CalibrationRequirements { get; set; } = new List<NightFrontCalibrationRequirement>();

            /// <summary>The frames collected per run, target, filter, exposure time and night.</summary>
            public List<NightFrontCollectedRecord> CollectedFrames { get; set; } = new List<NightFrontCollectedRecord>();

            /// <summary>The accepted count per target and filter the collected frames were last reconciled against.</summary>
            public List<NightFrontAcceptedBaseline> AcceptedBaseline { get; set; } = new List<NightFrontAcceptedBaseline>();

            /// <summary>Set by <see cref="PeekQuietly"/> when the file could not be read; never written.</summary>
            [JsonIgnore]
            public bool LoadFailed { get; set; }

            /// <summary>Keys this class does not name, written back as read.</summary>
            [JsonExtensionData]
            public IDictionary<string, JToken> UnknownFields { get; set; } = new Dictionary<string, JToken>();
        }

        /// <summary>A failed write to the live metadata file that halts flats runs.</summary>
        public sealed class WriteFailure {
            private int reported;

            internal WriteFailure(DateTime atLocal, string reason, string nightToken) {
                AtLocal = atLocal;
                Reason = reason;
                NightToken = nightToken;
            }

            /// <summary>When the write failed, on this computer's clock.</summary>
            public DateTime AtLocal { get; }

            /// <summary>What the failure was, as a sentence.</summary>
            public string Reason { get; }

            internal string NightToken { get; }

            /// <summary>True for the first caller only, which then reports the failure.</summary>
            public bool TryMarkReported() => Interlocked.Exchange(ref reported, 1) == 0;
        }

        /// <summary>Holds the id of the claim being shot, readable from any thread.</summary>
        public sealed class InFlight {
            private object boxed;

            /// <summary>The claimed requirement's id, or null between sets.</summary>
            public Guid? Value {
                get => (Guid?)Volatile.Read(ref boxed);
                set => Volatile.Write(ref boxed, value);
            }
        }
    }
}
