/*
 * Runs one pass that measures filter focus offsets by timing autofocus runs on a reference filter
 * and on each due filter, inside a time budget. RunAsync marks the run as active around Run. Run
 * warms up the committer, loads the sidecar file and plans the due filters and the typical
 * autofocus duration (P75). It returns early when the file is unreadable, nothing is due or the
 * budget cannot cover an opening bracket. Otherwise the nested Pass calls Focus for each filter,
 * sharing failure counters and a write-failure flag that stop the loop. Afterwards the runner
 * moves to the end filter and reads back the commits made since the start. The clock, waits,
 * budget timer and equipment calls all come in as delegates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NINA.Core.Model.Equipment;
using NINA.WPF.Base.Utility.AutoFocus;
using RenvaLix.NINA.Nightfront.Import;

namespace RenvaLix.NINA.Nightfront.Sequencer;

/// <summary>
/// One filter-offsets refresh pass: brackets every due filter, least measured first, between two
/// autofocus runs on the reference filter (reference, filter, reference, filter, reference, …; a
/// closing reference run opens the next bracket) until every due filter is visited, the budget runs
/// out or autofocus keeps failing. The runs themselves are recorded and committed by the focuser
/// consumer and the committer; the pass records each autofocus attempt and reports what was done.
/// </summary>
public sealed class NightFrontFilterOffsetsRunner {
    /// <summary>Failed autofocus runs in a row after which the pass stops.</summary>
    internal const int MaxConsecutiveFailures = 2;

    /// <summary>The wait after a failed autofocus before the next, so passing cloud can clear.</summary>
    internal static readonly TimeSpan FailurePause = TimeSpan.FromMinutes(1);

    private readonly Func<FilterInfo, CancellationToken, Task<AutoFocusReport>> autoFocus;
    private readonly Func<FilterInfo, CancellationToken, Task<FilterInfo>> moveToFilter;
    /// <summary>
    /// Read before every move, and compared with SameFilter, so that a move is skipped when the
    /// wheel already holds the filter.
    /// </summary>
    private readonly Func<string> currentFilter;
    private readonly Action<AutoFocusReport> appendHistory;
    private readonly Func<CancellationToken, Task<NightFrontFilterOffsetCommitResult>> warmUp;
    private readonly Action<bool> setActiveRun;
    private readonly Func<DateTime> utcNow;
    private readonly Func<TimeSpan, Task> delay;
    /// <summary>
    /// The source it returns is linked with the caller's token; its cancellation is how a spent
    /// budget interrupts an autofocus or a move in progress.
    /// </summary>
    private readonly Func<TimeSpan, CancellationTokenSource> startBudgetTimer;
    private readonly Action<string> log;

    /// <param name="autoFocus">Runs one autofocus through a filter; a null report or a throw is a failed run.</param>
    /// <param name="warmUp">Evaluates the recorded runs before the pass plans, so the statuses it plans from are current; null when no committer is available.</param>
    /// <param name="setActiveRun">Marks the runs recorded meanwhile as deliberately started.</param>
    /// <param name="delay">The wait after a failed autofocus; null waits on the clock.</param>
    /// <param name="startBudgetTimer">A source cancelled when the budget is spent; null starts a timer.</param>
    public NightFrontFilterOffsetsRunner(
        Func<FilterInfo, CancellationToken, Task<AutoFocusReport>> autoFocus,
        Func<FilterInfo, CancellationToken, Task<FilterInfo>> moveToFilter,
        Func<string> currentFilter,
        Action<AutoFocusReport> appendHistory,
        Func<CancellationToken, Task<NightFrontFilterOffsetCommitResult>> warmUp,
        Action<bool> setActiveRun,
        Func<DateTime> utcNow,
        Func<TimeSpan, Task> delay,
        Func<TimeSpan, CancellationTokenSource> startBudgetTimer,
        Action<string> log) {
        this.autoFocus = autoFocus;
        this.moveToFilter = moveToFilter;
        this.currentFilter = currentFilter;
        this.appendHistory = appendHistory;
        this.warmUp = warmUp;
        this.setActiveRun = setActiveRun;
        // Only the clock, the failure wait, the budget timer and the log get defaults; autoFocus,
        // moveToFilter and currentFilter are called without null checks, so they are required.
        this.utcNow = utcNow ?? (() => DateTime.UtcNow);
        this.delay = delay ?? (span => Task.Delay(span));
        this.startBudgetTimer = startBudgetTimer ?? (span => new CancellationTokenSource(span));
        this.log = log ?? (_ => { });
    }

    public async Task<NightFrontFilterOffsetsRunResult> RunAsync(NightFrontFilterOffsetsRunRequest request, CancellationToken token) {
        // The flag is cleared in the finally block, so it resets even when Run throws or is
        // cancelled.
        setActiveRun?.Invoke(true);
        try {
            return await Run(request, token).ConfigureAwait(false);
        } finally {
            setActiveRun?.Invoke(false);
        }
    }

    private async Task<NightFrontFilterOffsetsRunResult> Run(NightFrontFilterOffsetsRunRequest request, CancellationToken token) {
        // Taken before warm-up, so commits the warm-up makes at or after this instant are also
        // counted in the final commit list, and the budget is measured from here.
        var startUtc = utcNow();
        if (warmUp != null) {
            await warmUp(token).ConfigureAwait(false);
        }
        // A null document means the file could not be read; error carries the reason into the
        // message.
        var document = NightFrontFilterOffsetsStore.TryLoad(request.SidecarPath, out var error);
        if (document == null) {
            return new NightFrontFilterOffsetsRunResult { StopReason = NightFrontFilterOffsetsStopReason.SidecarUnavailable, EndedOn = currentFilter(), Message = $"The filter-offsets file {request.SidecarPath} could not be read ({error?.Message}), so nothing was measured." };
        }
        // A null ProfileId looks up the empty-string key; a missing or null profile becomes an
        // empty one, so planning works from no history.
        var stored = document.Profiles.TryGetValue(request.ProfileId ?? string.Empty, out var found) && found != null ? found : new NightFrontFilterOffsetsProfile();
        var thresholds = NightFrontFilterOffsetThresholds.FromRecorded(request.AutoFocusStepSize, stored.Sessions);
        var confirmed = NightFrontFilterOffsetsPlanning.ConfirmedGroups(stored.Groups, request.ParfocalGroups, request.ReferenceFilter);
        var due = NightFrontFilterOffsetsPlanning.DueFilters(request.InUseFilters, stored.Runs, stored.Commits, stored.Status, request.ReferenceFilter, startUtc, thresholds, confirmed, request.RefreshDays);
        // The P75 here is the autofocus duration that budget checks multiply by a run count.
        var p75 = NightFrontFilterOffsetsPlanning.AutoFocusP75(stored.Attempts, startUtc, thresholds.Window);
        // NextDueNight is only mentioned when planning produced one.
        if (due.Order.Count == 0) {
            return new NightFrontFilterOffsetsRunResult {
                StopReason = NightFrontFilterOffsetsStopReason.NothingDue, AutoFocusP75 = p75, EndedOn = currentFilter(),
                Message = $"Nothing is due: every filter in use is settled and measured within the last {request.RefreshDays} days"
                    + (due.NextDueNight is { } next ? $"; the next falls due on the night of {next:yyyy-MM-dd}." : "."),
            };
        }
        var left = request.DeadlineUtc - startUtc;
        // The multiple counts autofocus runs. For example, with a P75 of 4 min and a multiple of
        // 3, a 10-minute budget needs 12 minutes and ends with BudgetTooShort.
        if (left < p75 * NightFrontFilterOffsetsPlanning.OpeningBracketP75Multiple) {
            return new NightFrontFilterOffsetsRunResult {
                StopReason = NightFrontFilterOffsetsStopReason.BudgetTooShort, AutoFocusP75 = p75, EndedOn = currentFilter(),
                Message = $"The budget of {left.TotalMinutes:0} min is shorter than one bracket ({NightFrontFilterOffsetsPlanning.OpeningBracketP75Multiple} autofocus runs of {p75.TotalMinutes:0.#} min), so nothing was measured.",
            };
        }

        var pass = new Pass(this, request, p75);
        // Left unchanged only when Measure itself never sets it, which does not happen; it is
        // overwritten by Measure's result or by the catch.
        var stop = NightFrontFilterOffsetsStopReason.AllFiltersVisited;
        using (var budget = startBudgetTimer(left))
        using (var linked = CancellationTokenSource.CreateLinkedTokenSource(token, budget.Token)) {
            try {
                // A cancellation that comes from the budget timer becomes BudgetSpent. One from
                // the caller's token fails the filter and propagates after both sources are
                // disposed, which skips the end-filter move and the commit read-back.
                stop = await pass.Measure(due.Order, linked.Token).ConfigureAwait(false);
            } catch (OperationCanceledException) when (!token.IsCancellationRequested) {
                stop = NightFrontFilterOffsetsStopReason.BudgetSpent;
            }
        }
        // No move is made when no profile filter matches EndFilter.
        var end = request.ProfileFilters.FirstOrDefault(f => f != null && NightFrontFilterOffsetsCommitRules.SameFilter(f.Name, request.EndFilter));
        if (end != null && !NightFrontFilterOffsetsCommitRules.SameFilter(currentFilter(), end.Name)) {
            // Uses the caller's token rather than the linked one, so the move still happens after
            // the budget has been spent.
            await moveToFilter(end, token).ConfigureAwait(false);
        }

        // The commits made meanwhile, by whichever path, are read back from the file.
        var committed = (NightFrontFilterOffsetsStore.TryLoad(request.SidecarPath, out _)?.Profiles.GetValueOrDefault(request.ProfileId ?? string.Empty)?.Commits ?? new List<NightFrontFilterOffsetCommit>())
            .Where(c => c.Kind == NightFrontFilterOffsetsStore.KindCommit && c.TimestampUtc >= startUtc && NightFrontFilterOffsetsStore.Landed(c))
            .SelectMany(c => c.Entries).Select(e => e.Filter).Distinct(StringComparer.Ordinal).ToList();
        // Read after the move, so the report shows the filter actually left in the wheel.
        var endedOn = currentFilter();
        return new NightFrontFilterOffsetsRunResult {
            StopReason = stop, FailedRuns = pass.Failed, AutoFocusRuns = pass.Runs, AutoFocusP75 = p75, EndedOn = endedOn,
            CompletedBrackets = pass.Completed, VoidedBrackets = pass.Voided, Committed = committed,
            Message = $"{Describe(stop)}: {pass.Completed.Count} bracket(s) completed{List(pass.Completed)}, {pass.Voided.Count} voided{List(pass.Voided)}, "
                + $"{pass.Runs} autofocus runs ({pass.Failed} failed); committed {(committed.Count == 0 ? "nothing" : string.Join(", ", committed))}; ended on {endedOn ?? "no filter"}.",
        };
    }

    /// <summary>
    /// NothingDue and BudgetTooShort never reach here because those paths return their own
    /// messages. SidecarUnavailable here means an attempt could not be written during the pass.
    /// </summary>
    private static string Describe(NightFrontFilterOffsetsStopReason stop) => stop switch {
        NightFrontFilterOffsetsStopReason.BudgetSpent => "The budget ran out",
        NightFrontFilterOffsetsStopReason.RepeatedFailures => $"Stopped after {MaxConsecutiveFailures} failed autofocus runs in a row",
        NightFrontFilterOffsetsStopReason.SidecarUnavailable => "Stopped because the filter-offsets file could not be written",
        _ => "Every due filter was visited",
    };

    /// <summary>
    /// An empty list adds nothing, so no empty parentheses appear.
    /// </summary>
    private static string List(List<string> filters) => filters.Count == 0 ? string.Empty : $" ({string.Join(", ", filters)})";

    /// <summary>The bracketing itself, with its tallies.</summary>
    private sealed class Pass(NightFrontFilterOffsetsRunner runner, NightFrontFilterOffsetsRunRequest request, TimeSpan p75) {
        /// <summary>
        /// Completed holds filters whose bracket closed with a successful reference run; Voided
        /// holds every other visited filter.
        /// </summary>
        public List<string> Completed { get; } = new();
        public List<string> Voided { get; } = new();
        public int Runs { get; private set; }
        public int Failed { get; private set; }
        /// <summary>
        /// Reset by any successful run, so only back-to-back failures count toward the stop.
        /// </summary>
        private int failedInARow;
        /// <summary>
        /// Once set, it stays set for the rest of the pass: Focus refuses further runs and Measure
        /// stops after the current filter.
        /// </summary>
        private bool writeFailed;

        /// <summary>
        /// Trace for order [A, B] with every run succeeding: reference, A, reference (opens the
        /// next bracket), B, reference. That makes 5 runs, 2n+1 for n filters, and both filters are
        /// completed.
        /// </summary>
        public async Task<NightFrontFilterOffsetsStopReason> Measure(IReadOnlyList<string> order, CancellationToken token) {
            var reference = Named(request.ReferenceFilter);
            // Whether the last reference run can open the next bracket.
            var opened = false;
            foreach (var name in order) {
                // A bracket that is already open needs only the filter run and the closing
                // reference run, so it asks for the smaller multiple.
                var needed = opened ? NightFrontFilterOffsetsPlanning.NextFilterP75Multiple : NightFrontFilterOffsetsPlanning.OpeningBracketP75Multiple;
                // Checked against the wall clock before each filter, so a filter is not started
                // when its bracket cannot fit, even if the budget timer has not fired.
                if (request.DeadlineUtc - runner.utcNow() < p75 * needed) {
                    return NightFrontFilterOffsetsStopReason.BudgetSpent;
                }
                // The && operators short-circuit, so a failed opening reference skips the filter
                // run and leaves the filter voided.
                var measured = (opened || await Focus(reference, token).ConfigureAwait(false))
                    && await Focus(Named(name), token).ConfigureAwait(false);
                // A failed filter run also skips the closing reference, so the next filter must
                // open a fresh bracket.
                opened = measured && await Focus(reference, token).ConfigureAwait(false);
                (opened ? Completed : Voided).Add(name);
                // Checked after the filter is tallied, so the filter being worked on still appears
                // as completed or voided.
                if (writeFailed) {
                    return NightFrontFilterOffsetsStopReason.SidecarUnavailable;
                }
                if (failedInARow >= MaxConsecutiveFailures) {
                    return NightFrontFilterOffsetsStopReason.RepeatedFailures;
                }
            }
            return NightFrontFilterOffsetsStopReason.AllFiltersVisited;
        }

        /// <summary>One autofocus through <paramref name="filter"/>, recorded as an attempt; false when it failed.</summary>
        private async Task<bool> Focus(FilterInfo filter, CancellationToken token) {
            // Stops any further runs within the current iteration once the pass is going to stop
            // anyway.
            if (writeFailed || failedInARow >= MaxConsecutiveFailures) {
                return false;
            }
            if (!NightFrontFilterOffsetsCommitRules.SameFilter(runner.currentFilter(), filter.Name)) {
                await runner.moveToFilter(filter, token).ConfigureAwait(false);
            }
            // Taken after the move, so the recorded duration covers the autofocus alone.
            var started = runner.utcNow();
            AutoFocusReport report = null;
            var why = string.Empty;
            try {
                report = await runner.autoFocus(filter, token).ConfigureAwait(false);
            } catch (Exception ex) when (ex is not OperationCanceledException) {
                why = ": " + ex.Message;
            }
            // Counts every attempt, failed or not.
            Runs++;
            var attempt = new NightFrontAutoFocusAttempt {
                TimestampUtc = started, Filter = filter.Name, DurationSeconds = (runner.utcNow() - started).TotalSeconds,
                Outcome = report == null ? NightFrontFilterOffsetsStore.AttemptFailed : NightFrontFilterOffsetsStore.AttemptCompleted,
            };
            // Each attempt is written to the file as it happens, whatever the outcome; a non-null
            // failure means the write did not land.
            var failure = NightFrontFilterOffsetsStore.TryApply(request.SidecarPath, new Action<NightFrontFilterOffsetsDocument>[] {
                doc => NightFrontFilterOffsetsStore.ProfileFor(doc, request.ProfileId).Attempts.Add(attempt) }, runner.utcNow());
            if (failure != null) {
                runner.log($"could not write {request.SidecarPath}: {NightFrontAtomicWrite.Describe(failure)}");
                // A run that succeeded but could not be recorded still returns true; the flag is
                // what ends the pass.
                writeFailed = true;
            }
            if (report == null) {
                Failed++;
                failedInARow++;
                runner.log($"the autofocus through {filter.Name} failed{why}.");
                // The pause is skipped when this failure ends the pass. The first failure waits
                // one minute; the second in a row stops without waiting.
                if (failedInARow < MaxConsecutiveFailures) {
                    await runner.delay(FailurePause).ConfigureAwait(false);
                }
                return false;
            }
            failedInARow = 0;
            // Only successful reports go to the history.
            runner.appendHistory?.Invoke(report);
            runner.log($"autofocus through {filter.Name} done.");
            return true;
        }

        /// <summary>
        /// First throws when no profile filter matches the name.
        /// </summary>
        private FilterInfo Named(string name) =>
            request.ProfileFilters.First(f => f != null && NightFrontFilterOffsetsCommitRules.SameFilter(f.Name, name));
    }
}
