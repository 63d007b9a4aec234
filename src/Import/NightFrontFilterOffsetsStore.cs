using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace RenvaLix.NINA.Nightfront.Import {
    /// <summary>
    /// Integration point for the Filter Offset Manager plugin
    /// (<c>filter-offsets.json</c>). Holds the focuser <b>sessions</b>, AF
    /// <b>runs</b>, offset <b>commits</b> (or <b>restores</b>) and start
    /// attempts per profile, and updates them through a single-lock
    /// read-modify-write with an atomic write.
    /// </summary>
    public static class NightFrontFilterOffsetsStore {
        /// <summary>The schema version this build writes.</summary>
        public const int CurrentSchemaVersion = 1;

        /// <summary>Naturally started run — passive data.</summary>
        public const string PassiveSource = "passive";

        /// <summary>Deliberately started run.</summary>
        public const string ActiveSource = "active";

        // Outcomes of a start attempt; AttemptCompleted means the AF ran,
        // not that its data was valid.
        public const string AttemptCompleted = "completed";
        /// <summary>
        /// Together with AttemptCompleted, the only values Outcome is expected to hold.
        /// </summary>
        public const string AttemptFailed = "failed";

        /// <summary>Rolling attempt-history cap.</summary>
        public const int MaxAttempts = 200;

        // Commit kinds.
        public const string KindCommit = "commit";
        /// <summary>
        /// A restore is recorded as a commit row with this Kind and RestoredFromId set.
        /// </summary>
        public const string KindRestore = "restore";

        // Commit lifecycle states.
        public const string StatePending = "pending";
        /// <summary>
        /// Applied, verified, superseded and changed-externally all count as landed in Landed;
        /// pending, not-persisted and abandoned do not.
        /// </summary>
        public const string StateApplied = "applied";
        public const string StateVerified = "verified";
        public const string StateNotPersisted = "not-persisted";
        public const string StateChangedExternally = "changed-externally";
        public const string StateSuperseded = "superseded";
        public const string StateAbandoned = "abandoned";

        /// <summary>The commit history cap per profile.</summary>
        public const int MaxHistoryEntries = 200;

        /// <summary>How long runs, sessions and attempts are kept.</summary>
        public static readonly TimeSpan Retention = TimeSpan.FromDays(365d);

        /// <summary>
        /// Serializes read-modify-write only within this process; separate processes are not
        /// covered by it.
        /// </summary>
        private static readonly object gate = new object();

        /// <summary>
        /// True when the commit landed in the focuser: applied, verified,
        /// superseded, or since changed externally.
        /// </summary>
        public static bool Landed(NightFrontFilterOffsetCommit commit) =>
            commit != null
            && (commit.State == StateApplied || commit.State == StateVerified
                || commit.State == StateSuperseded
                || commit.State == StateChangedExternally);

        /// <summary>
        /// Reads the focus profile store, distinguishing "no file" (empty
        /// store, no error) from "file exists but is unreadable" (error
        /// populated) so callers can surface a usable diagnostic instead of
        /// silently seeing no data.
        /// </summary>
        public static NightFrontFilterOffsetsDocument TryLoad(string path, out Exception error) {
            // Cleared up front so every successful return leaves error null.
            error = null;
            try {
                if (!File.Exists(path)) {
                    // A missing file is a normal first run: an empty document and no error.
                    return new NightFrontFilterOffsetsDocument();
                }
                var doc = JsonConvert.DeserializeObject<NightFrontFilterOffsetsDocument>(File.ReadAllText(path));
                // JSON text such as "null" or whitespace deserializes to null and is reported as
                // an error, not treated as empty.
                if (doc == null) {
                    error = new InvalidDataException("The filter-offsets file is empty.");
                    return null;
                }
                // Normalizing nulls here lets mutations and Prune index the lists without null
                // checks.
                doc.Profiles ??= new Dictionary<string, NightFrontFilterOffsetsProfile>();
                // Null profile values are skipped here and left in place; ProfileFor replaces them
                // on demand.
                foreach (var profile in doc.Profiles.Values.Where(p => p != null)) {
                    profile.Sessions ??= new List<NightFrontFocuserSession>();
                    profile.Runs ??= new List<NightFrontAutoFocusRun>();
                    profile.Commits ??= new List<NightFrontFilterOffsetCommit>();
                    profile.Status ??= new List<NightFrontFilterOffsetFilterStatus>();
                    profile.Attempts ??= new List<NightFrontAutoFocusAttempt>();
                    // commit rows without Entries read as empty commits
                    // rather than malformed
                    foreach (var commit in profile.Commits.Where(c => c != null)) {
                        commit.Entries ??= new List<NightFrontFilterOffsetCommitEntry>();
                    }
                }
                return doc;
            } catch (Exception ex) {
                // Read and parse failures are returned, not thrown; a null return always comes
                // with error set.
                error = ex;
                return null;
            }
        }

        /// <summary>
        /// Applies <paramref name="mutations"/> inside the shared
        /// mutate-under-lock + atomic-write path. Reads are not cached
        /// across calls — every mutation re-reads the file, so concurrent
        /// writers merge rather than clobber. A failure is returned rather
        /// than thrown.
        /// </summary>
        public static Exception TryApply(
            string path,
            IReadOnlyList<Action<NightFrontFilterOffsetsDocument>> mutations,
            DateTime nowUtc) {
            // Rejected before taking the lock, so a bad path never touches the file.
            if (string.IsNullOrWhiteSpace(path)) {
                return new ArgumentException("No filter-offsets path.", nameof(path));
            }
            lock (gate) {
                // Re-read inside the lock on every call so changes written since the last call are
                // merged, not overwritten.
                var doc = TryLoad(path, out var loadError);
                if (doc == null) {
                    // An unreadable file is never overwritten: nothing is written when the load
                    // fails.
                    return loadError;
                }
                try {
                    // Mutations run in list order on one document, and a throw in any of them
                    // abandons all of them.
                    foreach (var mutation in mutations) {
                        mutation(doc);
                    }
                    // Pruning follows the mutations so anything just added is measured against the
                    // same cutoff; e.g. now 2024 minus 365 days.
                    Prune(doc, nowUtc - Retention);
                    // Never lowers the version, so a file written by a newer schema keeps its
                    // higher number.
                    doc.SchemaVersion = Math.Max(doc.SchemaVersion, CurrentSchemaVersion);
                    return NightFrontAtomicWrite.TryWriteText(
                        path, JsonConvert.SerializeObject(doc, Formatting.Indented));
                } catch (Exception ex) {
                    return ex; // mutation failed: no write attempted
                }
            }
        }

        /// <summary>Resolves (creating an empty profile if needed) one profile node.</summary>
        public static NightFrontFilterOffsetsProfile ProfileFor(NightFrontFilterOffsetsDocument doc, string profileId) {
            // A null profile id maps to the empty-string key, matching AnnotateRun's lookup.
            var key = profileId ?? string.Empty;
            // A key present with a null value is replaced as if missing.
            if (!doc.Profiles.TryGetValue(key, out var profile) || profile == null) {
                profile = new NightFrontFilterOffsetsProfile();
                doc.Profiles[key] = profile;
            }
            return profile;
        }

        /// <summary>
        /// Add-if-new by Id; an existing session only gets its end once
        /// (when it had none) and any metadata it is still missing.
        /// </summary>
        public static void UpsertSession(
            NightFrontFilterOffsetsDocument doc, string profileId, NightFrontFocuserSession session) {
            var profile = ProfileFor(doc, profileId);
            // Null rows in the list are skipped, not removed.
            var existing = profile.Sessions.FirstOrDefault(s => s != null && s.Id == session.Id);
            if (existing == null) {
                // A copy is stored so later changes to the caller's object do not alter the
                // document.
                profile.Sessions.Add(Copy(session));
                return;
            }
            // The first recorded end wins; a later end never overwrites it, and EndReason moves
            // only with EndUtc.
            if (existing.EndUtc == null && session.EndUtc != null) {
                existing.EndUtc = session.EndUtc;
                existing.EndReason = session.EndReason;
            }
            // Metadata is only filled in where missing, never replaced.
            existing.FocuserName ??= session.FocuserName;
            existing.FocuserDeviceId ??= session.FocuserDeviceId;
            existing.AutoFocusStepSize ??= session.AutoFocusStepSize;
            existing.MaxIncrement ??= session.MaxIncrement;
        }

        /// <summary>
        /// Archives one run. The run's session is upserted in the same
        /// mutation so a declared <c>SessionId</c> never dangles.
        /// </summary>
        public static void AddRun(
            NightFrontFilterOffsetsDocument doc, string profileId,
            NightFrontFocuserSession session, NightFrontAutoFocusRun run) {
            // Upserted first so the run's session exists before the run refers to it.
            if (session != null) {
                UpsertSession(doc, profileId, session);
            }
            var profile = ProfileFor(doc, profileId);
            // idempotent by (session, timestamp, filter)
            if (!profile.Runs.Any(r => r != null
                    && r.SessionId == run.SessionId
                    && r.TimestampUtc == run.TimestampUtc
                    && string.Equals(r.Filter, run.Filter, StringComparison.Ordinal))) {
                // The run object itself is stored, unlike sessions, which are copied.
                profile.Runs.Add(run);
            }
        }

        /// <summary>
        /// Enriches an archived run with the completed report's numbers:
        /// star counts, the two scatter estimates, the final HFR, the
        /// duration and the curve fit. Idempotent — present fields are
        /// never overwritten.
        /// </summary>
        public static void AnnotateRun(
            NightFrontFilterOffsetsDocument doc, string profileId,
            string sessionId, string filter, DateTime timestampUtc,
            NightFrontAutoFocusReportSummary summary) {
            // A missing profile is not created here; annotating an unknown run is a silent no-op.
            if (summary == null || !doc.Profiles.TryGetValue(profileId ?? string.Empty, out var profile) || profile == null) {
                return;
            }
            // Same key and comparison as AddRun; any difference, even in tick precision, finds no
            // run.
            var run = profile.Runs.FirstOrDefault(r => r != null
                && r.SessionId == sessionId
                && r.TimestampUtc == timestampUtc
                && string.Equals(r.Filter, filter, StringComparison.Ordinal));
            if (run == null) {
                return;
            }
            run.StarCountMin ??= summary.StarCountMin;
            run.StarCountMax ??= summary.StarCountMax;
            run.FitStdError ??= summary.FitStdError;
            run.LooStdError ??= summary.LooStdError;
            run.FinalHfr ??= summary.FinalHfr;
            run.DurationSec ??= summary.DurationSec;
            // FitKind gates the whole fit, so the coefficients are taken only alongside a kind and
            // only once.
            if (run.FitKind is null && summary.FitKind != null) {
                run.FitKind = summary.FitKind;
                run.FitA = summary.FitA;
                run.FitB = summary.FitB;
                run.FitC = summary.FitC;
                run.FitD = summary.FitD;
                run.FitRSquared = summary.FitRSquared;
            }
        }

        /// <summary>
        /// Removes nulls and data older than cutoffUtc, then caps the commit and attempt lists;
        /// lists are assumed non-null as TryLoad leaves them.
        /// </summary>
        internal static void Prune(NightFrontFilterOffsetsDocument doc, DateTime cutoffUtc) {
            foreach (var profile in doc.Profiles.Values.Where(p => p != null)) {
                profile.Runs.RemoveAll(r => r == null || r.TimestampUtc < cutoffUtc);
                // a session a surviving run still cites is kept even past the
                // cutoff
                var referenced = new HashSet<string>(
                    profile.Runs.Select(r => r.SessionId).Where(id => id != null));
                profile.Sessions.RemoveAll(s => s == null
                    || ((s.EndUtc ?? s.StartUtc) < cutoffUtc
                        && !referenced.Contains(s.Id)));
                // Commits are capped by count, not age, so old commits survive any cutoff.
                profile.Commits.RemoveAll(c => c == null);
                if (profile.Commits.Count > MaxHistoryEntries) {
                    // Removes from the front, assuming oldest first: 250 rows keep the last 200.
                    profile.Commits.RemoveRange(
                        0, profile.Commits.Count - MaxHistoryEntries);
                }
                profile.Attempts.RemoveAll(a => a == null || a.TimestampUtc < cutoffUtc);
                if (profile.Attempts.Count > MaxAttempts) {
                    // Same count cap as commits: 230 attempts drop the first 30.
                    profile.Attempts.RemoveRange(
                        0, profile.Attempts.Count - MaxAttempts);
                }
            }
        }

        /// <summary>
        /// Field-by-field copy; ExtensionData is not carried into the copy.
        /// </summary>
        private static NightFrontFocuserSession Copy(NightFrontFocuserSession s) =>
            new NightFrontFocuserSession {
                Id = s.Id, StartUtc = s.StartUtc, EndUtc = s.EndUtc, EndReason = s.EndReason,
                FocuserName = s.FocuserName, FocuserDeviceId = s.FocuserDeviceId,
                AutoFocusStepSize = s.AutoFocusStepSize, MaxIncrement = s.MaxIncrement,
            };
    }
}
