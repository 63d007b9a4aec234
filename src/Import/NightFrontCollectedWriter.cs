using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NINA.Core.Utility;

namespace RenvaLix.NINA.Nightfront.Import
{
    // In a leaf module (not in the plan bundle) so the registered collector can latch
    // "tonight's ledger is unreadable" for the rest of the night, and the planner's
    // route handler can fail closed instead of recomputing from the umbrella's older,
    // larger live metadata (NightFrontLedgerIntegrity.FromNight). The static Shared
    // instance is what the bundle's service host hands the route handler, so the
    // collector and the handler latch and read the same set.
    public sealed class NightFrontLedgerFlushFailures
    {
        // Condition-synchronized (the FailedOn check-then-revoke idiom): every read
        // and write holds a lock so the set never mutates during enumeration.
        private readonly HashSet<string> nights = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// One process-wide latch, so a collector that records a failure and a handler that reads
        /// FailedOn see the same set of nights.
        /// </summary>
        public static readonly NightFrontLedgerFlushFailures Shared = new NightFrontLedgerFlushFailures();

        // A write failed for this observing night: latch it for the rest of the night.
        // The recorder returns true only on that night's first failure, so the per-night
        // warning rate stays once per night no matter how many frames follow. A null or
        // blank night (the clock could not be read) is not latched — planning falls back
        // to the previous night's file, the existing degraded behavior.
        //
        // The latch holds for the rest of the night even after a later write succeeds:
        // tonight's on-disk file is the one the planner reads all night, and it may have
        // been produced across the failure window, so it cannot be trusted until noon.
        public bool Record(string nightToken)
        {
            // A blank token is never latched, so FailedOn cannot fail closed on a night whose
            // token was never known.
            if (string.IsNullOrWhiteSpace(nightToken))
            {
                return false;
            }
            bool first;
            lock (nights)
            {
                // HashSet.Add returns false for a night already latched, so only the first failure
                // per night gets true and a warning; repeats are silent.
                first = nights.Add(nightToken);
            }
            if (first)
            {
                Logger.Warning(
                    "NightFront: a collected-frames write failed for the night of " + nightToken
                    + "; for the rest of that night Replan and Nightly Update read tonight's"
                    + " progress from the running plan, not from the ledger.");
            }
            return first;
        }

        // True once a write has failed on this observing night (latched by Record), so the
        // handler fails closed instead of recomputing from the umbrella's stale file.
        public bool FailedOn(string nightToken)
        {
            lock (nights)
            {
                // Null is checked inside the lock because the ordinal set would throw on a null
                // lookup; a null night reads as not failed.
                return nightToken != null && nights.Contains(nightToken);
            }
        }
    }

    // Writes NightFront's collected_frames.json: the frames this plugin has saved, in a
    // shape the umbrella's planner reads so finished exposure time is not planned twice.
    // Advisory by design: a failure is logged and otherwise ignored, and the planner
    // recomputal path treats a missing ledger as "nothing collected" rather than an error.
    public static class NightFrontCollectedWriter
    {
        // Rebuilds and writes the collected ledger, stamping it with the optional
        // night-in-progress token. Returns the written path, or "none" when nothing was
        // written.
        public static string WriteOrNone(
            string folder, string configPath, string livePath, DateTime now,
            string nightInProgress = null)
        {
            try
            {
                // All three reads go through TryParseConfig; a missing or unparseable config gives
                // empty maps and an empty target list, not an exception.
                Dictionary<(string, string), int> accepted = ReadAcceptedCounts(configPath);
                Dictionary<string, DateTime> reviewStamps = ReadReviewStamps(configPath);
                NightFrontLedgerTargets ledgerTargets = ReadLedgerTargets(configPath);
                List<NightFrontCollectedRecord> records = NightFrontMetadataStore.ReconcileAgainstAccepted(
                    livePath, accepted, reviewStamps, now, ledgerTargets);
                // An empty reconciliation leaves any earlier ledger file in place rather than
                // overwriting it with an empty one.
                if (records.Count == 0)
                {
                    // A prior ledger on disk is not cleared here — see the advisory note on
                    // WriteOrNone. Clearing needs an unambiguous "the sequence was cancelled"
                    // signal, not "the handler ran with nothing to plan".
                    return "none";
                }

                // Runs only after records exist, so the template warning names just the targets
                // that actually have collected frames.
                WarnAboutUnreconcilableTargets(configPath, records);

                string path = NightFrontMetadataPaths.GetCollectedFramesPath(folder);
                // Write errors come back as a value, not a throw, so this path can log with the
                // target path and still return "none".
                Exception failure = NightFrontAtomicWrite.TryWriteText(
                    path, BuildPayload(configPath, records, nightInProgress).ToString(Formatting.Indented));
                if (failure != null)
                {
                    Logger.Warning(
                        $"NightFront: could not write the collected-frames ledger to " +
                        $"'{path}' ({failure.Message}); planning without it, which may " +
                        $"re-shoot frames already collected.");
                    return "none";
                }

                return path;
            }
            catch (Exception ex)
            {
                // Any other failure, including from reconciliation, is logged and collapses to
                // "none", so callers never see an exception from here.
                Logger.Warning("NightFront: could not write the collected-frames ledger: " + ex.Message);
                return "none";
            }
        }

        public static string WriteReadOnlySnapshotOrNone(
            string outputPath, string configPath, string livePath, DateTime now)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(outputPath)
                    || string.IsNullOrWhiteSpace(livePath)
                    || !File.Exists(livePath))
                {
                    return "none";
                }
                // Token of the night in progress; entries from tonight or later are dropped below
                // so the snapshot holds only finished nights.
                string tonight = NightFrontMetadataPaths.ObservingNight(now).Token;
                JObject root = TryParseConfig(configPath);
                // The config is parsed once here and shared by all three readers, unlike
                // WriteOrNone, which rereads the file for each.
                List<NightFrontCollectedRecord> records = NightFrontMetadataStore.PreviewReconcile(
                        NightFrontMetadataStore.Load(livePath),
                        ReadAcceptedCounts(root),
                        ReadReviewStamps(root),
                        now,
                        ReadLedgerTargets(root))
                    .Where(r => !string.IsNullOrWhiteSpace(r.TargetName)
                        && !string.IsNullOrWhiteSpace(r.Filter)
                        && !string.IsNullOrWhiteSpace(r.NightDate)
                        && StringComparer.Ordinal.Compare(r.NightDate, tonight) < 0)
                    .ToList();
                // An empty filtered set writes no file at all, so an existing file at outputPath
                // is left untouched.
                if (records.Count == 0)
                {
                    return "none";
                }
                // A plain write, not the atomic one; the snapshot carries no nightInProgress
                // stamp.
                File.WriteAllText(outputPath, BuildPayload(configPath, records).ToString(Formatting.Indented));
                return outputPath;
            }
            catch (Exception ex)
            {
                Logger.Warning("NightFront: could not write a collected-frames snapshot: " + ex.Message);
                return "none";
            }
        }

        private static JObject BuildPayload(
            string configPath, IEnumerable<NightFrontCollectedRecord> records,
            string nightInProgress = null)
        {
            JArray entries = new JArray();
            foreach (NightFrontCollectedRecord record in records)
            {
                JObject entry = new JObject
                {
                    ["target"] = record.TargetName,
                    ["filter"] = record.Filter,
                    ["nightDate"] = record.NightDate,
                    ["count"] = record.Count,
                    ["exposureSeconds"] = record.ExposureSeconds
                };
                // carry the target identity so the planner bridges a
                // renamed target via the fingerprint instead of reading its rows as orphans.
                if (!string.IsNullOrWhiteSpace(record.TargetId))
                {
                    // Only written when present, so entries without an id keep the shape the
                    // reader already expects.
                    entry["targetId"] = record.TargetId;
                }
                entries.Add(entry);
            }
            JObject root = new JObject
            {
                ["version"] = 1,
                ["generatedAtUtc"] = DateTime.UtcNow.ToString("o"),
                ["configIdentity"] = CanonicalPath(configPath),
                ["entries"] = entries
            };
            // The key is left out entirely, not written as null, when no night token is given; a
            // null from NightInProgressAfterFlush therefore removes it.
            if (!string.IsNullOrWhiteSpace(nightInProgress))
            {
                root["nightInProgress"] = nightInProgress;
            }
            return root;
        }

        // Tonight's observing-night token AFTER the end-of-wave flush.
        //  - flush null = nothing to flush: return the tonight token unless the night is latched.
        //  - flush() true (wrote or nothing collected): the ledger is current → tonight token,
        //    unless an earlier write already failed on this night.
        //  - flush() false (an actual write failure): DELIBERATELY no token — recovery must NOT
        //    trust a possibly-stale on-disk ledger.
        // If the night token cannot be computed — the clock read throws — the whole call
        // degrades to null rather than throwing, so a caller in a plan-resolution path is not
        // failed by it.
        public static string NightInProgressAfterFlush(
            Func<bool> flush, DateTime now, NightFrontLedgerFlushFailures flushFailures = null)
        {
            // A test passes its own latch so tests stay isolated from Shared; production
            // callers pass null and record into the shared instance a campaign's producer
            // and reader both see.
            NightFrontLedgerFlushFailures failures = flushFailures ?? NightFrontLedgerFlushFailures.Shared;
            string tonight = null;
            try
            {
                tonight = NightFrontMetadataPaths.ObservingNight(now).Token;
                // A null flush is treated as "nothing to flush"; only an explicit false counts as
                // a failed write.
                if (flush != null && !flush.Invoke())
                {
                    // Latch before returning null so every later call for this night also returns
                    // null, even after a good flush.
                    failures.Record(tonight);
                    return null;
                }
                // A latched night has a stale on-disk ledger: routing this to the caller's
                // singles gate is the fail-closed answer moving when the clock does, so a
                // later success cannot resume this night's recovery path.
                return failures.FailedOn(tonight) ? null : tonight;
            }
            catch (Exception ex)
            {
                Logger.Warning(
                    "NightFront: could not flush tonight's collected frames before planning (" +
                    ex.Message + "); tonight's progress is read from the running plan alone.");
                // Latch whatever night is known, including null when even the clock
                // read threw: the next producer flush cannot restore THIS night's
                // completed-target proof.
                failures.Record(tonight);
                return null;
            }
        }

        // ── NightFront config parsing (merged accepted/reviewedAtUtc pair) ──────

        internal static Dictionary<(string, string), int> ReadAcceptedCounts(string configPath)
        {
            return ReadAcceptedCounts(TryParseConfig(configPath));
        }

        internal static Dictionary<(string, string), int> ReadAcceptedCounts(JObject root)
        {
            // Keys are (normalized target name, filter type); the filter type is used as written,
            // not normalized.
            Dictionary<(string, string), int> result = new Dictionary<(string, string), int>();
            if (root?["targets"] is not JArray targets)
            {
                return result;
            }

            foreach (JObject target in targets.OfType<JObject>())
            {
                string name = target["name"]?.Value<string>();
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                if (target["filters"] is not JArray filters)
                {
                    continue;
                }

                foreach (JObject filter in filters.OfType<JObject>())
                {
                    string type = filter["type"]?.Value<string>();
                    if (string.IsNullOrWhiteSpace(type))
                    {
                        continue;
                    }

                    // A missing, null or unreadable accepted reads as 0, and negatives are clamped to 0 before
                    // summing.
                    int accepted = NightFrontConfigTargetReader.ReadValue<int>(filter["accepted"]) ?? 0;
                    (string, string) key = (NightFrontTargetNames.Normalize(name), type);
                    result.TryGetValue(key, out int previous);
                    // Duplicate target or filter rows that normalize to the same key add together
                    // rather than overwrite. Example: accepted 5 and 3 give 8.
                    result[key] = previous + Math.Max(0, accepted);
                }
            }

            return result;
        }

        // Each target's reviewedAtUtc stamp, keyed with the same normalization the
        // accepted-count keys use. An unparseable stamp is warned about and skipped.
        internal static Dictionary<string, DateTime> ReadReviewStamps(string configPath)
        {
            return ReadReviewStamps(TryParseConfig(configPath));
        }

        internal static Dictionary<string, DateTime> ReadReviewStamps(JObject root)
        {
            Dictionary<string, DateTime> result = new Dictionary<string, DateTime>(StringComparer.Ordinal);
            if (root?["targets"] is not JArray targets)
            {
                return result;
            }

            foreach (JObject target in targets.OfType<JObject>())
            {
                string name = target["name"]?.Value<string>();
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                string reviewed = target["reviewedAtUtc"]?.Value<string>();
                if (string.IsNullOrWhiteSpace(reviewed))
                {
                    continue;
                }

                // RoundtripKind keeps the Z or offset kind of the stamp. If two targets normalize
                // to the same name, the later stamp wins.
                if (DateTime.TryParse(reviewed, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime stamp))
                {
                    result[NightFrontTargetNames.Normalize(name)] = stamp;
                }
                else
                {
                    Logger.Warning(
                        $"NightFront: target '{name}' has an unparseable reviewedAtUtc '{reviewed}' — " +
                        "ignoring it. Its collected frames will only clear when an accepted count changes.");
                }
            }

            return result;
        }

        // Targets whose ledger identity is a preset template, keyed with the same
        // normalization the accepted-count and review-stamp keys use.
        //
        // A target with no template name keeps worklist identity and reconciles
        // exactly as before. A template-driven target has no accepted count;
        // WarnAboutUnreconcilableTargets names it.
        internal static HashSet<string> ReadTemplateDrivenTargets(string configPath)
        {
            HashSet<string> set = new HashSet<string>(StringComparer.Ordinal);
            if (TryParseConfig(configPath)?["targets"] is not JArray targets)
            {
                return set;
            }
            foreach (JObject target in targets.OfType<JObject>())
            {
                string name = target["name"]?.Value<string>();
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }
                string template = target["templateName"]?.Value<string>();
                if (!string.IsNullOrWhiteSpace(template))
                {
                    // Stored normalized so it can be tested against the owner names
                    // WarnAboutUnreconcilableTargets computes from the records.
                    set.Add(NightFrontTargetNames.Normalize(name));
                }
            }
            return set;
        }

        // Each target's configured name paired with its targetId — the name↔identity
        // bridge SubstituteForRenames uses to match a renamed target's collected frames
        // by id. The config name is the plan row name, so a collected entry's carried id
        // finds its row here.
        internal static NightFrontLedgerTargets ReadLedgerTargets(string configPath)
        {
            return ReadLedgerTargets(TryParseConfig(configPath));
        }

        internal static NightFrontLedgerTargets ReadLedgerTargets(JObject root)
        {
            List<NightFrontLedgerTarget> list = new List<NightFrontLedgerTarget>();
            if (root?["targets"] is not JArray targets)
            {
                return new NightFrontLedgerTargets(list);
            }
            foreach (JObject target in targets.OfType<JObject>())
            {
                string name = target["name"]?.Value<string>();
                if (!string.IsNullOrWhiteSpace(name))
                {
                    // The configured name is stored un-normalized; targetId may be null when the
                    // config has none.
                    list.Add(new NightFrontLedgerTarget(name, target["targetId"]?.Value<string>()));
                }
            }
            return new NightFrontLedgerTargets(list);
        }

        // Names the collected targets driven by an exposure template: they carry no
        // accepted count, so their frames never clear on a count change.
        private static void WarnAboutUnreconcilableTargets(string configPath, List<NightFrontCollectedRecord> records)
        {
            HashSet<string> templateDriven = ReadTemplateDrivenTargets(configPath);
            if (templateDriven.Count == 0)
            {
                return;
            }

            // The config is read again here, separate from WriteOrNone's read, so a file changed
            // in between could give different targets.
            NightFrontLedgerTargets ledgerTargets = ReadLedgerTargets(configPath);
            List<string> names = records
                .Select(r => NightFrontLedgerTargets.OwnerNameOf(ledgerTargets, r))
                .Distinct(StringComparer.Ordinal)
                .Where(templateDriven.Contains)
                .OrderBy(n => n, StringComparer.Ordinal)
                .ToList();
            if (names.Count == 0)
            {
                return;
            }

            Logger.Warning(
                "NightFront: " + string.Join(", ", names)
                + " use an exposure template, which has no 'accepted' count, so their collected frames"
                + " will not clear automatically when a count changes — use the Reviewed control to clear"
                + " them. Open and re-save the config in NightFront to convert the template into per-filter"
                + " Planned/Accepted rows, which restores the automatic path too.");
        }

        private static JObject TryParseConfig(string configPath)
        {
            if (string.IsNullOrWhiteSpace(configPath) || !File.Exists(configPath))
            {
                return null;
            }

            try
            {
                return JObject.Parse(File.ReadAllText(configPath));
            }
            catch (Exception ex)
            {
                Logger.Warning("NightFront: could not parse '" + configPath + "': " + ex.Message);
                return null;
            }
        }

        private static string CanonicalPath(string path)
        {
            try
            {
                // GetFullPath throws on a null or malformed path; the raw string is then used as
                // the identity instead.
                return Path.GetFullPath(path);
            }
            catch (Exception)
            {
                return path;
            }
        }
    }
}
