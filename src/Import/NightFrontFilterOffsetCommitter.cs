using RenvaLix.NINA.Nightfront.Sequencer;
using NINA.Core.Utility;
using Ookii.Dialogs.Wpf;
using NINA.Core.Model.Equipment;
using NINA.Equipment.Equipment.MyFilterWheel;
using NINA.Equipment.Interfaces.Mediator;
using NINA.Profile.Interfaces;

namespace RenvaLix.NINA.Nightfront.Import {
    /// <summary>
    /// Only Disabled is documented as saying nothing to the operator; the other outcomes describe
    /// what a commit attempt found or did.
    /// </summary>
    public enum NightFrontFilterOffsetCommitOutcome {
        /// <summary>The feature is off. Nothing happened and nothing is said about it.</summary>
        Disabled,

        /// <summary>
        /// No filter is recorded as the profile's reference, so there is no default
        /// to compare against.
        /// </summary>
        NoReferenceFilter,

        /// <summary>The reference does not resolve in the live profile.</summary>
        ReferenceNotInProfile,

        /// <summary>
        /// The offsets cannot be read, so nothing is compared or written.
        /// </summary>
        SidecarUnavailable,

        /// <summary>No settled filter read differently from its current offset.</summary>
        NothingToCommit,

        /// <summary>Retried on a later touch rather than written now.</summary>
        Deferred,

        /// <summary>The device refused or did not accept the value.</summary>
        WriteFailed,

        /// <summary>One or more offsets were written.</summary>
        Committed,

        /// <summary>
        /// Every committed offset was put back to the value it held before.
        /// </summary>
        Restored,
        /// <summary>
        /// Sits after Restored; appending keeps the numeric values of the earlier members fixed.
        /// </summary>
        NotFound,
    }

    /// <summary>
    /// Reasons a reading is marked doubtful without being refused outright.
    /// </summary>
    public enum NightFrontFilterOffsetFlag {
        Spread,
        Magnitude,
        UnconfirmedStep,
        ExceedsMaxIncrement,
        StepSizeUnknown,
    }

    /// <summary>
    /// Reasons a reading is refused and not used at all.
    /// </summary>
    public enum NightFrontFilterOffsetRefusal {
        SpanTooLong,
        TemperatureChanged,
        ReferenceDisagrees,
    }

    /// <summary>
    /// Insufficient means too little to judge; Flagged means enough to judge but carrying at least
    /// one flag.
    /// </summary>
    public enum NightFrontFilterOffsetStatus {
        Insufficient,
        Ready,
        Flagged,
    }

    public enum NightFrontFilterOffsetTriggerKind {
        AfterAutoFocus,
        OnReference,
    }
}

namespace RenvaLix.NINA.Nightfront.Import {
    /// <summary>
    /// Writes the measured filter offsets into the active profile's filter list, and puts a commit
    /// back on request. It evaluates after every recorded autofocus run, whenever the wheel arrives
    /// on the reference filter, and when asked. Each evaluation also stores every filter's status
    /// and each parfocal group's verdict, and reconciles earlier commits with what the profile reads
    /// now. Evaluations and restores run one at a time.
    /// </summary>
    public class NightFrontFilterOffsetsCommitter : IFilterWheelConsumer {
        private readonly IProfileService profileService;
        private readonly IFilterWheelMediator filterWheelMediator;
        private readonly Func<string> sidecarPath;
        private readonly Func<bool> enabled;
        private readonly Func<string> referenceFilter;
        private readonly Func<string> parfocalGroups;
        private readonly SemaphoreSlim gate = new SemaphoreSlim(1, 1);
        private readonly object stateGate = new object();
        private volatile NightFrontFilterOffsetTrigger lastAutoFocus;
        private string lastWheelFilter;
        private bool started;
        private volatile bool disposed;

        /// <param name="sidecarPath">Where the offsets file lives, read fresh on every evaluation.</param>
        /// <param name="enabled">Whether the offsets are managed at all; off, nothing is evaluated.</param>
        /// <param name="referenceFilter">The reference filter's name, which every offset is relative to.</param>
        /// <param name="parfocalGroups">The parfocal groups setting (profile-keyed JSON).</param>
        public NightFrontFilterOffsetsCommitter(IProfileService profileService, IFilterWheelMediator filterWheelMediator, Func<string> sidecarPath,
            Func<bool> enabled, Func<string> referenceFilter, Func<string> parfocalGroups = null) {
            this.profileService = profileService;
            this.filterWheelMediator = filterWheelMediator;
            this.sidecarPath = sidecarPath;
            this.enabled = enabled;
            this.referenceFilter = referenceFilter;
            this.parfocalGroups = parfocalGroups ?? (() => null);
        }

        /// <summary>Listens to the filter wheel, so a move to the reference filter commits.</summary>
        public void Start() {
            lock (stateGate) {
                if (started || disposed) return;
                started = true;
            }
            filterWheelMediator?.RegisterConsumer(this);
        }

        /// <summary>An autofocus just finished in <paramref name="filter"/>: for a while, the wheel on that filter may commit.</summary>
        public void OnAutoFocusCompleted(string filter) {
            lastAutoFocus = NightFrontFilterOffsetTrigger.AfterAutoFocus(filter, DateTime.UtcNow);
        }

        /// <summary>A run has been written to the offsets file, so the estimates may have moved.</summary>
        public void OnRunRecorded(NightFrontAutoFocusRun run) {
            _ = EvaluateAndLogAsync();
        }

        public void UpdateDeviceInfo(FilterWheelInfo deviceInfo) {
            var filter = deviceInfo?.IsMoving == false ? deviceInfo.SelectedFilter?.Name : null;
            bool arrived;
            lock (stateGate) {
                arrived = filter != null && !NightFrontFilterOffsetsCommitRules.SameFilter(filter, lastWheelFilter)
                    && NightFrontFilterOffsetsCommitRules.SameFilter(filter, referenceFilter()?.Trim());
                lastWheelFilter = filter;
            }
            if (arrived) _ = EvaluateAndLogAsync();
        }

        /// <summary>
        /// Estimates every filter from the recorded runs, stores the statuses, and commits the
        /// offsets that pass the gates when the wheel allows it now.
        /// </summary>
        public async Task<NightFrontFilterOffsetCommitResult> EvaluateAsync(CancellationToken token = default) {
            await gate.WaitAsync(token).ConfigureAwait(false);
            try { return Evaluate(DateTime.UtcNow); } finally { gate.Release(); }
        }

        /// <summary>Puts back the offsets the commit <paramref name="id"/> replaced, as a restore commit of its own.</summary>
        public async Task<NightFrontFilterOffsetCommitResult> RestoreAsync(string id) {
            await gate.WaitAsync().ConfigureAwait(false);
            try {
                var now = DateTime.UtcNow;
                var profile = profileService?.ActiveProfile;
                var filters = Filters(profile);
                var path = sidecarPath();
                var document = Load(path, out var unavailable);
                if (document == null) return unavailable;
                var profileId = profile?.Id.ToString();
                var target = NightFrontFilterOffsetsStore.ProfileFor(document, profileId).Commits.FirstOrDefault(c => c?.Id != null && c.Id == id);
                if (target == null) return new NightFrontFilterOffsetCommitResult(NightFrontFilterOffsetCommitOutcome.NotFound, "That commit is no longer stored for this profile.");
                var live = Live(filters);
                var entries = NightFrontFilterOffsetsCommitRules.PlanRestore(target, live);
                if (entries == null) return new NightFrontFilterOffsetCommitResult(NightFrontFilterOffsetCommitOutcome.ReferenceNotInProfile, $"The reference filter {target.ReferenceFilter} is not in this profile's filter list, so nothing was restored.");
                if (entries.Count == 0) return new NightFrontFilterOffsetCommitResult(NightFrontFilterOffsetCommitOutcome.NothingToCommit, "Every filter already reads the offset it had before that commit.");
                var restore = new NightFrontFilterOffsetCommit {
                    Id = Guid.NewGuid().ToString("N"), TimestampUtc = now, Kind = NightFrontFilterOffsetsStore.KindRestore, Entries = entries,
                    State = NightFrontFilterOffsetsStore.StatePending, ReferenceFilter = target.ReferenceFilter,
                    ReferenceFocusOffset = NightFrontFilterOffsetsCommitRules.Find(live, target.ReferenceFilter).FocusOffset, RestoredFromId = target.Id,
                };
                var failure = NightFrontFilterOffsetsStore.TryApply(path, new Action<NightFrontFilterOffsetsDocument>[] { doc => NightFrontFilterOffsetsStore.ProfileFor(doc, profileId).Commits.Add(restore) }, now);
                if (failure != null) return Unwritable(path, failure);
                return Write(path, profileId, filters, restore, NightFrontFilterOffsetCommitOutcome.Restored, "Restored");
            } finally {
                gate.Release();
            }
        }

        private NightFrontFilterOffsetCommitResult Evaluate(DateTime nowUtc) {
            if (!enabled()) return new NightFrontFilterOffsetCommitResult(NightFrontFilterOffsetCommitOutcome.Disabled, null);
            var reference = referenceFilter()?.Trim();
            if (string.IsNullOrEmpty(reference)) return new NightFrontFilterOffsetCommitResult(NightFrontFilterOffsetCommitOutcome.NoReferenceFilter, "No reference filter is set (NightFront Options), so nothing is committed.");
            var profile = profileService?.ActiveProfile;
            var filters = Filters(profile);
            var live = Live(filters);
            if (NightFrontFilterOffsetsCommitRules.Find(live, reference) == null) return new NightFrontFilterOffsetCommitResult(NightFrontFilterOffsetCommitOutcome.ReferenceNotInProfile, $"The reference filter {reference} is not in this profile's filter list, so nothing is committed.");
            var path = sidecarPath();
            var document = Load(path, out var unavailable);
            if (document == null) return unavailable;

            var profileId = profile.Id.ToString();
            var stored = NightFrontFilterOffsetsStore.ProfileFor(document, profileId);
            var thresholds = NightFrontFilterOffsetThresholds.FromRecorded(profile.FocuserSettings?.AutoFocusStepSize ?? 0, stored.Sessions);
            var groups = NightFrontParfocalGroupsSetting.ForFilters(NightFrontParfocalGroupsSetting.Parse(parfocalGroups(), profileId), live.Select(f => f.Name));
            var plan = NightFrontFilterOffsetsCommitRules.PlanCommit(stored.Runs, stored.Commits, live, reference, nowUtc, thresholds, groups);
            var verdicts = NightFrontFilterOffsetsCommitRules.Reconcile(stored.Commits, live);

            var wheel = filterWheelMediator?.GetInfo();
            var wheelFilter = wheel?.SelectedFilter?.Name;
            var trigger = lastAutoFocus ?? NightFrontFilterOffsetTrigger.OnReference;
            var anchor = filters.FirstOrDefault(f => f.AutoFocusFilter)?.Name;
            var entries = plan.Entries.Where(e => !NightFrontFilterOffsetsCommitRules.HeldByAnchor(e.Filter, anchor, plan.ReferenceFilter, wheelFilter, trigger)).ToList();
            var refusal = entries.Count == 0 ? null : NightFrontFilterOffsetsCommitRules.TimingRefusal(plan.ReferenceFilter, wheelFilter, wheel?.IsMoving == true, trigger, nowUtc);
            var commit = entries.Count == 0 || refusal != null ? null : new NightFrontFilterOffsetCommit {
                Id = Guid.NewGuid().ToString("N"), TimestampUtc = nowUtc, Kind = NightFrontFilterOffsetsStore.KindCommit, Entries = entries,
                State = NightFrontFilterOffsetsStore.StatePending, ReferenceFilter = plan.ReferenceFilter, ReferenceFocusOffset = plan.ReferenceFocusOffset,
                Trigger = NightFrontFilterOffsetsCommitRules.TriggerName(plan.ReferenceFilter, wheelFilter),
            };

            var failure = NightFrontFilterOffsetsStore.TryApply(path, new Action<NightFrontFilterOffsetsDocument>[] { doc => {
                var target = NightFrontFilterOffsetsStore.ProfileFor(doc, profileId);
                target.Status = plan.Estimates.Values.Select(e => NightFrontFilterOffsetsCommitRules.StatusRow(e, plan.ReferenceFilter, nowUtc)).ToList();
                target.Groups = plan.Groups.Count == 0 ? null : plan.Groups.Select(g => NightFrontFilterOffsetsCommitRules.GroupStatusRow(g, nowUtc)).ToList();
                foreach (var earlier in target.Commits.Where(c => c?.Id != null && verdicts.ContainsKey(c.Id))) {
                    earlier.State = verdicts[earlier.Id];
                    earlier.ReconciledUtc = nowUtc;
                }
                if (commit != null) target.Commits.Add(commit);
            } }, nowUtc);
            if (failure != null) return Unwritable(path, failure);
            if (refusal != null) return new NightFrontFilterOffsetCommitResult(NightFrontFilterOffsetCommitOutcome.Deferred, $"Offsets wait for a later moment: {refusal}.");
            if (commit == null) return new NightFrontFilterOffsetCommitResult(NightFrontFilterOffsetCommitOutcome.NothingToCommit, "No settled filter reads differently from its current offset.");
            return Write(path, profileId, filters, commit, NightFrontFilterOffsetCommitOutcome.Committed, "Committed");
        }

        /// <summary>
        /// Sets each entry's new offset in the profile's filter list and marks the stored commit
        /// applied when the profile took every value; otherwise it stays pending for a later
        /// evaluation to reconcile.
        /// </summary>
        private static NightFrontFilterOffsetCommitResult Write(string path, string profileId, List<FilterInfo> filters, NightFrontFilterOffsetCommit commit, NightFrontFilterOffsetCommitOutcome outcome, string verb) {
            foreach (var entry in commit.Entries) {
                var filter = filters.FirstOrDefault(f => NightFrontFilterOffsetsCommitRules.SameFilter(f.Name, entry.Filter));
                if (filter != null) filter.FocusOffset = entry.NewFocusOffset;
            }
            var changes = string.Join(", ", commit.Entries.Select(e => $"{e.Filter} {e.NewFocusOffset} (was {e.OldFocusOffset})"));
            if (!commit.Entries.All(e => filters.Any(f => NightFrontFilterOffsetsCommitRules.SameFilter(f.Name, e.Filter) && f.FocusOffset == e.NewFocusOffset))) {
                return new NightFrontFilterOffsetCommitResult(NightFrontFilterOffsetCommitOutcome.WriteFailed, $"The profile did not take every offset of {changes}.", commit);
            }
            commit.State = NightFrontFilterOffsetsStore.StateApplied;
            NightFrontFilterOffsetsStore.TryApply(path, new Action<NightFrontFilterOffsetsDocument>[] { doc => {
                var stored = NightFrontFilterOffsetsStore.ProfileFor(doc, profileId).Commits.FirstOrDefault(c => c?.Id == commit.Id);
                if (stored != null) stored.State = NightFrontFilterOffsetsStore.StateApplied;
            } }, DateTime.UtcNow);
            return new NightFrontFilterOffsetCommitResult(outcome, $"{verb} {changes}.", commit);
        }

        private async Task EvaluateAndLogAsync() {
            if (disposed) return;
            try {
                var result = await EvaluateAsync().ConfigureAwait(false);
                if (result.Outcome != NightFrontFilterOffsetCommitOutcome.Disabled) Logger.Info("NightFront filter offsets: " + result.Message);
            } catch (Exception ex) {
                Logger.Warning("NightFront filter offsets: an evaluation failed: " + ex.Message);
            }
        }

        private static NightFrontFilterOffsetsDocument Load(string path, out NightFrontFilterOffsetCommitResult unavailable) {
            unavailable = null;
            Exception error = null;
            var document = string.IsNullOrWhiteSpace(path) ? null : NightFrontFilterOffsetsStore.TryLoad(path, out error);
            if (document == null) {
                unavailable = new NightFrontFilterOffsetCommitResult(NightFrontFilterOffsetCommitOutcome.SidecarUnavailable, error == null
                    ? "No NightFront config is set (NightFront Options), so there is no filter-offsets file."
                    : $"The filter-offsets file {path} could not be read: {error.Message}");
            }
            return document;
        }

        private static NightFrontFilterOffsetCommitResult Unwritable(string path, Exception failure) =>
            new NightFrontFilterOffsetCommitResult(NightFrontFilterOffsetCommitOutcome.SidecarUnavailable, $"Could not write {path}: {NightFrontAtomicWrite.Describe(failure)}");

        private static List<FilterInfo> Filters(IProfile profile) =>
            profile?.FilterWheelSettings?.FilterWheelFilters?.Where(f => f != null).ToList() ?? new List<FilterInfo>();

        private static List<NightFrontLiveFilter> Live(List<FilterInfo> filters) =>
            filters.Select(f => new NightFrontLiveFilter(f.Name, f.FocusOffset)).ToList();

        public void Dispose() {
            lock (stateGate) {
                if (disposed) return;
                disposed = true;
                if (!started) return;
            }
            filterWheelMediator?.RemoveConsumer(this);
        }
    }
}
