using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using RenvaLix.NINA.Nightfront.Import;
using NINA.Core.Utility;
using NINA.Sequencer.Conditions;
using NINA.Sequencer.SequenceItem;
using NINA.Sequencer.Validations;
using Newtonsoft.Json;

namespace RenvaLix.NINA.Nightfront.Sequencer {

    /// <summary>
    /// Loop condition over the NightFront config: enabled Active targets only, filtered for
    /// closed windows, template-driven targets surfaced as informational rather than counted.
    ///
    /// Unknown means not done — a loop guarded by this condition keeps going in every case
    /// where the condition cannot be sure.
    /// </summary>
    [ExportMetadata("Name", "While Work Remains")]
    [ExportMetadata("Description", "Loops while any enabled Active target in the NightFront config still needs integration time, and stops once they are all complete. Anything it cannot determine — a missing or unreadable config, a template-driven target — keeps the loop running.")]
    [ExportMetadata("Icon", "LoopSVG")]
    [ExportMetadata("Category", "NightFront")]
    [Export(typeof(ISequenceCondition))]
    [JsonObject(MemberSerialization.OptIn)]
    public class NightFrontWhileWorkRemainsCondition : SequenceCondition, IValidatable {
        [ImportingConstructor]
        public NightFrontWhileWorkRemainsCondition() {
        }

        private NightFrontWhileWorkRemainsCondition(NightFrontWhileWorkRemainsCondition copyMe) : this() {
            CopyMetaData(copyMe);
        }

        public override object Clone() => new NightFrontWhileWorkRemainsCondition(this);

        /// <summary>
        /// This text shows until the first Check or Validate.
        /// </summary>
        private string statusMessage = "Not yet checked";
        public string StatusMessage {
            get => statusMessage;
            private set {
                // Skipping unchanged values avoids posting a UI update after every sequence item.
                if (statusMessage == value) return;
                statusMessage = value;
                RaisePropertyChangedOnUIThread(nameof(StatusMessage));
            }
        }

        private void RaisePropertyChangedOnUIThread(string propertyName) {
            // Check may run off the UI thread, so change notices are posted to it for WPF
            // bindings.
            NightFrontUiThread.Post(() => RaisePropertyChanged(propertyName));
        }

        /// <summary>
        /// The status is refreshed on every check, so the displayed reason always matches the last
        /// decision.
        /// </summary>
        public override bool Check(ISequenceItem previousItem, ISequenceItem nextItem) {
            var verdict = Evaluate(DateTime.Now);
            StatusMessage = verdict.Message;
            return verdict.KeepGoing;
        }

        private IList<string> issues = new List<string>();
        public IList<string> Issues {
            get => issues;
            set => issues = value;
        }

        private string validationMessage = string.Empty;

        /// Backs HasWarningLine and HasInformationLine.
        private bool validationIsInformational;

        public string ValidationMessage {
            get => validationMessage;
            private set {
                if (validationMessage == value) return;
                validationMessage = value;
                RaisePropertyChangedOnUIThread(nameof(ValidationMessage));
                // The three derived flags depend on validationMessage, so each gets its own change
                // notice.
                RaisePropertyChangedOnUIThread(nameof(HasValidationMessage));
                RaisePropertyChangedOnUIThread(nameof(HasWarningLine));
                RaisePropertyChangedOnUIThread(nameof(HasInformationLine));
            }
        }

        public bool ValidationIsInformational {
            get => validationIsInformational;
            private set {
                if (validationIsInformational == value) return;
                validationIsInformational = value;
                RaisePropertyChangedOnUIThread(nameof(ValidationIsInformational));
                // The warning and information lines both depend on this flag too, so both get a
                // change notice.
                RaisePropertyChangedOnUIThread(nameof(HasWarningLine));
                RaisePropertyChangedOnUIThread(nameof(HasInformationLine));
            }
        }

        /// A red issue line and a blue informational line, nothing between.
        public bool HasWarningLine => HasValidationMessage && !validationIsInformational;

        public bool HasInformationLine => HasValidationMessage && validationIsInformational;

        public bool HasValidationMessage => !string.IsNullOrWhiteSpace(validationMessage);

        /// <summary>
        /// This always returns true, so problems never block the sequence. An issue shows as a
        /// warning line. A note shows as an informational line only when there is no issue.
        /// </summary>
        public bool Validate() {
            var verdict = Evaluate(DateTime.Now);
            string issue = verdict.Issue;
            Issues = issue == null ? new List<string>() : new List<string> { issue };
            ValidationIsInformational = issue == null && verdict.Note != null;
            ValidationMessage = issue ?? verdict.Note ?? string.Empty;
            return true;
        }

        // Check runs after every item, so the read is cached on the config's and the
        // ledger's write time and length plus the observing night, and only redone when one
        // of them changes.
        private (string ConfigPath, DateTime ConfigStamp, long ConfigLength, string LedgerPath, DateTime LedgerStamp, long LedgerLength, DateTime Night) cacheKey;
        private IReadOnlyList<NightFrontConfigTarget> cachedTargets;
        private bool cacheValid;
        private readonly object cacheGate = new object();

        /// <summary>
        /// Any exception becomes an Unknown verdict, so a read failure keeps the loop running
        /// instead of stopping it.
        /// </summary>
        internal Verdict Evaluate(DateTime now) {
            try {
                string folder = NightFrontFolders.DataFolder;
                string configPath = NightFrontMetadataPaths.ResolveConfigPath(
                    Properties.Settings.Default.NightFrontConfigPath, folder);
                if (configPath == null) {
                    return Verdict.Unknown(
                        "No NightFront config found (set one on the NightFront Options tab, or export a plan so its session-config.json sidecar exists) - continuing.",
                        "While Work Remains cannot find a NightFront config, so it will never stop the loop. Set the NightFront config path on the NightFront Options tab, or export a plan so its session-config.json sidecar exists beside it.");
                }
                // The progress ledger is optional; without one the config's own counts are read.
                string ledgerPath = string.IsNullOrWhiteSpace(folder) ? null : NightFrontMetadataPaths.GetLiveMetadataPath(folder);
                return CachedVerdict(configPath, ledgerPath, now);
            } catch (Exception e) {
                Logger.Warning($"NightFront: While Work Remains could not evaluate: {e.Message}");
                return Verdict.Unknown(
                    $"Could not check remaining work ({e.Message}) - continuing.",
                    $"While Work Remains could not read what is outstanding ({e.Message}), so it will never stop the loop.");
            }
        }

        private Verdict CachedVerdict(string configPath, string ledgerPath, DateTime now) {
            var config = Stamp(configPath);
            var ledger = Stamp(ledgerPath);
            // The observing night joins the key so a loop running over a date change doesn't
            // go on deciding from targets read against the previous night.
            var night = NightFrontMetadataPaths.ObservingNight(now);
            // The key includes the path, the write time and the length. A rewrite inside the
            // clock's resolution that changes the size still misses the cache.
            var key = (configPath, config.Stamp, config.Length, ledgerPath ?? "", ledger.Stamp, ledger.Length, night.Date);
            lock (cacheGate) {
                if (cacheValid && cacheKey.Equals(key)) {
                    // Decide runs again even on a cache hit, because date windows depend on `now`,
                    // not only on the file contents.
                    return Decide(cachedTargets, now);
                }
            }
            // Outside the lock on purpose — the read can be slow on a big config. Two callers
            // reading the same new target set both decide correctly; last write wins.
            var targets = NightFrontConfigTargetReader.TryRead(configPath, ledgerPath, now);
            lock (cacheGate) {
                cacheKey = key;
                cachedTargets = targets;
                // A null from TryRead is cached as well, so an unreadable config is not read again
                // until its stamp changes.
                cacheValid = true;
            }
            return Decide(targets, now);
        }

        // A missing or unreadable file is a cacheable fact (length -1/-2 sentinels keep
        // "missing" and "unreadable" distinct), so a persistent problem doesn't re-read the
        // config on every check either.
        private static (DateTime Stamp, long Length) Stamp(string path) {
            try {
                if (string.IsNullOrWhiteSpace(path)) {
                    // A -1 length means missing or no path. A -2 length means FileInfo threw.
                    // Neither can equal a real length, so each is its own cache key.
                    return (default, -1);
                }
                var info = new System.IO.FileInfo(path);
                return info.Exists ? (info.LastWriteTimeUtc, info.Length) : (default, -1);
            } catch (Exception) {
                return (default, -2);
            }
        }

        /// <summary>
        /// The whole decision over an already-read config: <c>null</c> is "could not read"
        /// (keep looping, and say so).
        /// </summary>
        internal static Verdict Decide(IReadOnlyList<NightFrontConfigTarget> targets)
            => Decide(targets, DateTime.Now);

        /// `now` is anchored with NightFrontUtc.AsUtc before comparing against the targets' windows.
        internal static Verdict Decide(IReadOnlyList<NightFrontConfigTarget> targets, DateTime now) {
            // Null means the read failed. This differs from an empty list, which stops the loop.
            if (targets == null) {
                return Verdict.Unknown(
                    "The NightFront config could not be read - continuing.",
                    "While Work Remains found a NightFront config but could not read it, so it will never stop the loop. Check that the configured path points at a NightFront config (one with a \"targets\" list) and that the file is valid JSON.");
            }
            // Targets already marked complete are dropped before any window or remaining-time
            // checks.
            var enabledActive = targets.Where(t => t.Enabled && t.IsActive && !t.IsComplete).ToList();
            if (enabledActive.Count == 0) {
                return Verdict.Stop(targets.Count == 0
                    ? "No targets in the NightFront config - stopping."
                    : "No enabled, incomplete Active targets in the NightFront config - stopping.");
            }

            var nowUtc = NightFrontUtc.AsUtc(now);
            // Targets with closed windows are left out. When none remain, the loop stops and the
            // message names the reason.
            var workable = enabledActive.Where(t => !t.WindowClosedAt(nowUtc)).ToList();
            if (workable.Count == 0) {
                var anyEnded = enabledActive.Any(t => t.WindowEndedAt(nowUtc));
                var anyUnreadable = enabledActive.Any(t => t.WindowUnparseable);
                var why = anyEnded && anyUnreadable ? "their date windows have ended or cannot be read"
                    : anyUnreadable ? "their date windows cannot be read or end before they start"
                    : "their date windows have ended";
                return Verdict.Stop($"No Active target can still be planned ({why}) - stopping.");
            }
            var templateDriven = workable.Where(t => t.IsTemplateDriven).ToList();
            // Any template-driven target keeps the loop running, even when every other target is
            // done, because its remaining time is unknown here.
            if (templateDriven.Count > 0) {
                return Verdict.Informational(
                    $"{Describe(templateDriven.Count, "target")} driven by an exposure template, whose remaining time cannot be read here - continuing.",
                    TemplateNote(templateDriven.Select(t => t.Name).ToList()));
            }

            // Only positive remaining seconds count. A target with no filters, or only zero or
            // negative values, counts as complete.
            var outstanding = workable.Where(t => t.Filters.Any(f => f.RemainingSeconds > 0)).ToList();
            if (outstanding.Count == 0) {
                return Verdict.Stop($"All {workable.Count} active target{(workable.Count == 1 ? " is" : "s are")} complete - stopping.");
            }

            // Seconds summed over every filter of every outstanding target. For example, 5400 s
            // plus 1800 s gives "2.0 h".
            double remainingHours = outstanding.Sum(t => t.Filters.Sum(f => f.RemainingSeconds)) / 3600.0;
            return Verdict.Continue($"{Describe(outstanding.Count, "active target")} still to shoot ({remainingHours:0.0} h remaining) - continuing.");
        }

        // Lists at most three names — "A, B, C and 6 more".
        internal static string TemplateNote(IReadOnlyList<string> names) {
            var shown = names.Take(3).ToList();
            // Exactly two names read "A and B". Four names read "A, B, C and 1 more". Duplicate
            // names are not merged.
            string listed = names.Count > 3
                ? string.Join(", ", shown) + $" and {names.Count - 3} more"
                : shown.Count == 1 ? shown[0] : string.Join(", ", shown.Take(shown.Count - 1)) + " and " + shown[shown.Count - 1];
            return names.Count == 1
                ? $"{listed} uses an exposure template, so this loop keeps going until you stop it."
                : $"{listed} use exposure templates, so this loop keeps going until you stop it.";
        }

        private static string Describe(int count, string noun) => $"{count} {noun}{(count == 1 ? "" : "s")}";

        public override string ToString() => $"Category: {Category}, Condition: {nameof(NightFrontWhileWorkRemainsCondition)}";

        internal sealed class Verdict {
            private Verdict(bool keepGoing, string message, string issue, string note = null) {
                KeepGoing = keepGoing;
                Message = message;
                Issue = issue;
                Note = note;
            }

            /// A non-blocking informational note.
            public string Note { get; }

            public static Verdict Informational(string message, string note)
                => new Verdict(true, message, null, note);

            public bool KeepGoing { get; }
            public string Message { get; }
            public string Issue { get; }

            /// <summary>
            /// Continue and Stop carry no issue, so Validate shows no warning line for them.
            /// </summary>
            public static Verdict Continue(string message) => new Verdict(true, message, null);
            /// Unknown is deliberately also "continue": stopping while work remains is worse
            /// than an over-imaged session.
            public static Verdict Unknown(string message, string issue) => new Verdict(true, message, issue);
            public static Verdict Stop(string message) => new Verdict(false, message, null);
        }
    }
}
