/*
 * Exercises the filter offsets work from two entry points over the shared rig: the Options panel's
 * Restore command undoing a commit, and the refresh pass that autofocuses the reference and each
 * due filter. Runner joins the pass to the rig's wheel, autofocus and committer. Request builds
 * the pass's input with a deadline a given number of minutes from now. The tests then read the
 * stop reason, the run counts and what was stored in the sidecar file.
 */
using CommunityToolkit.Mvvm.Input;
using RenvaLix.NINA.Nightfront.Import;
using RenvaLix.NINA.Nightfront.Sequencer;
using Xunit;

namespace RenvaLix.NINA.Nightfront.Tests {
    /// <summary>The Options panel's Restore and the refresh pass, over the same rig.</summary>
    public partial class FilterOffsetsTests {
        private sealed partial class Rig {
            /// <summary>
            /// Each autofocus call first records the filter name in the caller's list, which is how
            /// the tests see the order of runs. The delay returns at once so the pass never waits,
            /// and the active-run flag is passed on to the consumer.
            /// </summary>
            public NightFrontFilterOffsetsRunner Runner(List<string> focused) => new NightFrontFilterOffsetsRunner(
                autoFocus: (filter, ct) => { focused.Add(filter.Name); return AutoFocus.StartAutoFocus(filter, ct, null); },
                moveToFilter: (filter, ct) => Wheel.ChangeFilter(filter, ct),
                currentFilter: () => Wheel.GetInfo()?.SelectedFilter?.Name,
                appendHistory: null, warmUp: Committer.EvaluateAsync, setActiveRun: active => Consumer.ActiveRunInProgress = active,
                utcNow: () => DateTime.UtcNow, delay: _ => Task.CompletedTask, startBudgetTimer: null, log: null);

            /// <summary>
            /// The budget is the gap between now and the deadline: 60 minutes is expected to fit a
            /// pass, and 10 minutes to stop it as too short. inUse names the filters the tests
            /// expect the pass to consider.
            /// </summary>
            public NightFrontFilterOffsetsRunRequest Request(int minutes, params string[] inUse) => new NightFrontFilterOffsetsRunRequest {
                SidecarPath = Path, ProfileId = ProfileId, ReferenceFilter = "L", DeadlineUtc = DateTime.UtcNow.AddMinutes(minutes), EndFilter = "Ha",
                AutoFocusStepSize = 100, RefreshDays = 7, ProfileFilters = Profiles.ActiveProfile.FilterWheelSettings.FilterWheelFilters.ToList(), InUseFilters = inUse,
            };
        }

        [Fact]
        public async Task RestoreFromThePanelPutsTheCommitBack() {
            using var rig = new Rig();
            await rig.ThreeBrackets();
            // scheduleRefresh runs the refresh inline, so History and Status are current as soon
            // as each call returns.
            var panel = new NightFrontFilterOffsetsOptions(rig.Profiles, () => rig.Path, () => true, () => "L", () => rig.Committer, scheduleRefresh: refresh => refresh());
            panel.Refresh();

            await ((IAsyncRelayCommand)panel.RestoreCommand).ExecuteAsync(Assert.Single(panel.History));

            Assert.Equal(0, rig.Filter("Ha").FocusOffset);
            Assert.Equal("Restored Ha 0 (was 40).", panel.Status);
            Assert.Equal(new[] { "restore", "commit" }, panel.History.Select(h => h.Kind));
            // A later evaluation does not commit the restored offset again from the same runs.
            Assert.Equal(NightFrontFilterOffsetCommitOutcome.NothingToCommit, (await rig.Committer.EvaluateAsync()).Outcome);
        }

        [Fact]
        public async Task PassWithNothingDueFinishesAtOnce() {
            using var rig = new Rig();
            await rig.ThreeBrackets();
            var focused = new List<string>();

            // After three fresh Ha brackets the test expects nothing to be due within the
            // seven-day refresh window, so no autofocus runs.
            var result = await rig.Runner(focused).RunAsync(rig.Request(60, "Ha"), CancellationToken.None);

            Assert.Equal((NightFrontFilterOffsetsStopReason.NothingDue, 0), (result.StopReason, result.AutoFocusRuns));
            Assert.Empty(focused);
        }

        [Fact]
        public async Task PassBracketsEachDueFilterAndVoidsAFailedOne() {
            using var rig = new Rig();
            var focused = new List<string>();

            var result = await rig.Runner(focused).RunAsync(rig.Request(60, "Ha", "O3"), CancellationToken.None);

            // Each due filter is preceded by a run on the reference L. The rig has no best-focus
            // position for O3, and the test expects that run to fail, voiding the O3 bracket while
            // Ha's completes.
            Assert.Equal(new[] { "L", "Ha", "L", "O3" }, focused);
            Assert.Equal((NightFrontFilterOffsetsStopReason.AllFiltersVisited, 4, 1, "Ha"), (result.StopReason, result.AutoFocusRuns, result.FailedRuns, result.EndedOn));
            Assert.Equal(new[] { "Ha" }, result.CompletedBrackets);
            Assert.Equal(new[] { "O3" }, result.VoidedBrackets);
            Assert.Equal(new[] { "completed", "completed", "completed", "failed" }, rig.Stored().Attempts.Select(a => a.Outcome));
            Assert.All(rig.Stored().Runs, r => Assert.Equal("active", r.Source));
        }

        [Fact]
        public async Task PassStopsOnRepeatedFailuresOrATooShortBudget() {
            using var rig = new Rig();
            // With no best-focus positions every autofocus run is expected to fail, so the first
            // pass stops after two failures.
            rig.AutoFocus.BestFocus.Clear();

            var failing = await rig.Runner(new List<string>()).RunAsync(rig.Request(60, "Ha", "O3"), CancellationToken.None);
            var short_ = await rig.Runner(new List<string>()).RunAsync(rig.Request(10, "Ha"), CancellationToken.None);

            Assert.Equal((NightFrontFilterOffsetsStopReason.RepeatedFailures, 2), (failing.StopReason, failing.FailedRuns));
            Assert.Equal(NightFrontFilterOffsetsStopReason.BudgetTooShort, short_.StopReason);
        }
    }
}
