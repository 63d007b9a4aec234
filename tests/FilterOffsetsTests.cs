/*
 * Tests the filter offsets chain end to end and then rule by rule. A rig joins a focuser consumer
 * to a committer through the consumer's AutoFocusCompleted and RunRecorded events, and keeps their
 * sidecar file in a temporary folder. It drives the wheel and autofocus so that runs land in the
 * file and commits reach the profile's FocusOffset. The later tests call the estimator, the
 * parfocal judge and the commit rules directly on hand-built runs timed from T0, each case tracing
 * one number or one refusal.
 */
using Newtonsoft.Json.Linq;
using NINA.Core.Model.Equipment;
using NINA.Equipment.Equipment.MyFocuser;
using NINA.Equipment.Mediator;
using NINA.Profile;
using NINA.WPF.Base.ViewModel.AutoFocus;
using RenvaLix.NINA.Nightfront.Import;
using Xunit;

namespace RenvaLix.NINA.Nightfront.Tests {
    public partial class FilterOffsetsTests {
        /// <summary>
        /// The focuser consumer and the committer joined as Nightfront.cs joins them, over a stand-in
        /// profile (reference L, Ha and O3 at offset 0, step size 100), focuser, wheel and autofocus.
        /// </summary>
        private sealed partial class Rig : IDisposable {
            /// <summary>
            /// Each rig gets its own temporary folder, so every test writes a separate sidecar
            /// file; Dispose deletes it with its contents.
            /// </summary>
            public readonly string Folder = Directory.CreateTempSubdirectory("nightfront-offsets").FullName;
            public readonly ProfileService Profiles = new ProfileService();
            public readonly FocuserMediator Focuser = new FocuserMediator();
            public readonly FilterWheelMediator Wheel = new FilterWheelMediator();
            public readonly AutoFocusVM AutoFocus;
            public readonly NightFrontFocuserConsumer Consumer;
            public readonly NightFrontFilterOffsetsCommitter Committer;
            /// <summary>
            /// Consumer and committer read this through a lambda, so a change on a live rig is seen
            /// on their next evaluation, as the deferred-commit test relies on.
            /// </summary>
            public bool Manage = true;

            public Rig() {
                var profile = (Profile)Profiles.ActiveProfile;
                profile.FocuserSettings.AutoFocusStepSize = 100;
                foreach (var name in new[] { "L", "Ha", "O3" }) profile.FilterWheelSettings.FilterWheelFilters.Add(new FilterInfo(name, 0, 0));
                Focuser.Info.Connected = true;
                AutoFocus = new AutoFocusVM { Focuser = Focuser };
                // Ha's best focus sits 40 steps above L's, which is the offset the commit tests
                // expect; O3 has no entry.
                AutoFocus.BestFocus["L"] = 1000;
                AutoFocus.BestFocus["Ha"] = 1040;
                Consumer = new NightFrontFocuserConsumer(Focuser, Profiles, () => Path, () => Manage, reportFolderProvider: () => null);
                Committer = new NightFrontFilterOffsetsCommitter(Profiles, Wheel, () => Path, () => Manage, () => "L", parfocalGroups: () => null);
                Consumer.AutoFocusCompleted += Committer.OnAutoFocusCompleted;
                Consumer.RunRecorded += Committer.OnRunRecorded;
                Committer.Start();
                Consumer.Start();
            }

            public string Path => System.IO.Path.Combine(Folder, "filter-offsets.json");
            public string ProfileId => Profiles.ActiveProfile.Id.ToString();
            public FilterInfo Filter(string name) => Profiles.ActiveProfile.FilterWheelSettings.FilterWheelFilters.First(f => f.Name == name);
            /// <summary>
            /// Reads the sidecar file back from disk on each call, so the result reflects every
            /// write made so far, and picks the active profile's entry by its id.
            /// </summary>
            public NightFrontFilterOffsetsProfile Stored() => NightFrontFilterOffsetsStore.TryLoad(Path, out _).Profiles[ProfileId];

            /// <summary>
            /// The wheel is moved before autofocus starts, so the wheel rests on the same filter
            /// the run is for.
            /// </summary>
            public async Task Focus(string name) {
                await Wheel.ChangeFilter(Filter(name));
                await AutoFocus.StartAutoFocus(Filter(name), CancellationToken.None, null);
            }

            /// <summary>L, Ha, L, Ha, L, Ha, L: three brackets of Ha, each 40 steps off L.</summary>
            public async Task ThreeBrackets() {
                for (var i = 0; i < 3; i++) {
                    await Focus("L");
                    await Focus("Ha");
                }
                // Without this closing L run the last Ha run would have no reference run after it.
                await Focus("L");
            }

            public void Dispose() {
                // Consumer and committer are disposed before their folder is deleted.
                Consumer.Dispose();
                Committer.Dispose();
                Directory.Delete(Folder, true);
            }
        }

        [Fact]
        public void CompletedAutofocusRunLandsInTheOffsetsFile() {
            using var rig = new Rig();
            // A run broadcast directly, without the wheel or autofocus, is expected to be stored
            // as a passive run with its temperature, under a single session.
            rig.Focuser.BroadcastAutoFocusRun(new AutoFocusInfo(5.5, 1234, "L", DateTime.UtcNow));

            var stored = rig.Stored();
            var run = Assert.Single(stored.Runs);
            Assert.Equal(("L", 1234d, (double?)5.5, "passive"), (run.Filter, run.Position, run.TemperatureC, run.Source));
            Assert.Equal(run.SessionId, Assert.Single(stored.Sessions).Id);
        }

        [Fact]
        public async Task ThreeBracketsCommitTheOffsetToTheProfile() {
            using var rig = new Rig();
            await rig.ThreeBrackets();

            Assert.Equal(40, rig.Filter("Ha").FocusOffset);
            var commit = Assert.Single(rig.Stored().Commits);
            // The commit is recorded as on-reference; ThreeBrackets ends with the wheel on L.
            Assert.Equal((NightFrontFilterOffsetsStore.StateApplied, "on-reference", 40), (commit.State, commit.Trigger, Assert.Single(commit.Entries).NewFocusOffset));
            Assert.Equal("ready", rig.Stored().Status.Single(s => s.Filter == "Ha").Status);
        }

        [Fact]
        public async Task CommitWaitsWhileTheWheelIsElsewhereAndAMoveToTheReferenceCommits() {
            using var rig = new Rig();
            // An empty sidecar path, a reference missing from the profile and a blank reference
            // each give their own outcome.
            Assert.Equal(NightFrontFilterOffsetCommitOutcome.SidecarUnavailable, (await new NightFrontFilterOffsetsCommitter(rig.Profiles, rig.Wheel, () => "", () => true, () => "L").EvaluateAsync()).Outcome);
            Assert.Equal(NightFrontFilterOffsetCommitOutcome.ReferenceNotInProfile, (await new NightFrontFilterOffsetsCommitter(rig.Profiles, rig.Wheel, () => rig.Path, () => true, () => "R").EvaluateAsync()).Outcome);
            Assert.Equal(NightFrontFilterOffsetCommitOutcome.NoReferenceFilter, (await new NightFrontFilterOffsetsCommitter(rig.Profiles, rig.Wheel, () => rig.Path, () => true, () => " ").EvaluateAsync()).Outcome);
            // Parking the wheel on O3, which is neither the reference nor a freshly focused
            // filter, is what defers the commit below.
            await rig.Wheel.ChangeFilter(rig.Filter("O3"));
            var start = DateTime.UtcNow;
            // Ha sits 40, 41 and 39 steps from L in turn, giving three agreeing brackets; the runs
            // are dated ten to four minutes ago and carry no temperature.
            foreach (var (filter, position, minute) in new[] { ("L", 1000, 0), ("Ha", 1040, 1), ("L", 1000, 2), ("Ha", 1041, 3), ("L", 1000, 4), ("Ha", 1039, 5), ("L", 1000, 6) })
                rig.Focuser.BroadcastAutoFocusRun(new AutoFocusInfo(double.NaN, position, filter, start.AddMinutes(minute - 10)));

            Assert.Equal(NightFrontFilterOffsetCommitOutcome.Deferred, (await rig.Committer.EvaluateAsync()).Outcome);
            rig.Manage = false;
            var disabled = await rig.Committer.EvaluateAsync();
            Assert.Equal((NightFrontFilterOffsetCommitOutcome.Disabled, (string)null), (disabled.Outcome, disabled.Message));
            Assert.Equal(0, rig.Filter("Ha").FocusOffset);

            rig.Manage = true;
            // No evaluation is called here: moving the wheel onto the reference is expected to
            // commit the deferred 40 by itself.
            await rig.Wheel.ChangeFilter(rig.Filter("L"));
            Assert.Equal(40, rig.Filter("Ha").FocusOffset);
        }

        [Fact]
        public void AutofocusReportWithAVCurveFitAnnotatesTheRun() {
            var folder = Directory.CreateTempSubdirectory("nightfront-af").FullName;
            // A run time with extra ticks checks that the report's Timestamp must match exactly:
            // one tick later finds nothing.
            var run = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc).AddTicks(1234);
            // The file name is two seconds after the run, and the report is still expected to be
            // found.
            File.WriteAllText(Path.Combine(folder, "2026-01-02--03-04-07.json"), new JObject {
                ["Timestamp"] = run.ToString("o"), ["AcceptedStarCountMin"] = 41.6, ["Duration"] = "00:02:30",
                ["VCurveFit"] = new JObject { ["Kind"] = "Hyperbolic", ["A"] = 1, ["B"] = 100, ["C"] = 5000, ["D"] = 1, ["RSquared"] = "0.98" },
            }.ToString());

            var summary = NightFrontAutoFocusReports.TryRead(folder, run, TimeZoneInfo.Utc);
            var elsewhere = NightFrontAutoFocusReports.TryRead(folder, run.AddTicks(1), TimeZoneInfo.Utc);
            Directory.Delete(folder, true);

            // 41.6 stars rounds to 42, the 00:02:30 duration becomes 150 seconds, and the RSquared
            // string is read as 0.98.
            Assert.Equal(((int?)42, (double?)150, "Hyperbolic", (double?)5000, (double?)0.98), (summary.StarCountMin, summary.DurationSec, summary.FitKind, summary.FitC, summary.FitRSquared));
            Assert.Null(elsewhere);
            // A fit holding only A is expected to give no fit at all.
            Assert.Null(NightFrontVCurveFit.TryRead(new JObject { ["VCurveFit"] = new JObject { ["A"] = 1 } }));
        }

        // --- the rules the jobs rest on ---------------------------------------------------

        private static readonly DateTime T0 = new DateTime(2026, 3, 1, 20, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Thresholds derived from an autofocus step size of 100, shared by the rule tests below.
        /// </summary>
        private static readonly NightFrontFilterOffsetThresholds Step100 = NightFrontFilterOffsetThresholds.For(100);

        private static NightFrontAutoFocusRun Run(string filter, double minutes, double position, double? temperature = null) =>
            new NightFrontAutoFocusRun { SessionId = "s", Filter = filter, Position = position, TemperatureC = temperature, TimestampUtc = T0.AddMinutes(minutes) };

        /// <summary>
        /// Each bracket i is L at -2i-1, Ha at -2i and L at -2i+1 minutes, so i = 0 spans -1 to 1
        /// and i = 1 spans -3 to -1. The references sit at 0, so each bracket's offset equals its
        /// Ha position, and the first value given is the newest.
        /// </summary>
        private static List<NightFrontFilterOffsetBracket> Brackets(params double[] newestFirst) =>
            newestFirst.Select((offset, i) => new NightFrontFilterOffsetBracket(Run("L", -2 * i - 1, 0), Run("Ha", -2 * i, offset), Run("L", -2 * i + 1, 0), offset)).ToList();

        /// <summary>
        /// Ha is measured a quarter of the way through the span at 1050. In the accepted row the
        /// references read 1000 and 1040, so the reference at Ha's time is 1000 + 0.25 × 40 = 1010
        /// and the offset is 1050 − 1010 = 40. The other rows refuse for a 25-minute span, 1.5 °C
        /// of warming and closing references 60 steps apart.
        /// </summary>
        [Theory]
        [InlineData(10, 0.5, 1040, "")]
        [InlineData(25, 0, 1000, "SpanTooLong")]
        [InlineData(10, 1.5, 1000, "TemperatureChanged")]
        [InlineData(10, 0, 1060, "ReferenceDisagrees")]
        public void BracketIsTheDepartureFromItsReferencesOrIsRefused(double span, double warming, double closing, string refusal) {
            var refused = new List<(NightFrontAutoFocusRun Run, NightFrontFilterOffsetRefusal Why)>();
            var brackets = NightFrontFilterOffsetsEstimator.FindBrackets(
                new[] { Run("L", 0, 1000, 5), Run("Ha", span / 4, 1050), Run("L", span, closing, 5 + warming) }, "L", Step100, refused);

            // SingleOrDefault allows at most one refusal; an empty expected string means none.
            Assert.Equal(refusal, refused.Select(r => r.Why.ToString()).SingleOrDefault() ?? "");
            if (refusal == "") Assert.Equal(40, Assert.Single(brackets).Offset);
        }

        [Fact]
        public void EstimateSetsAnOutlierAsideAndFlagsWhatItCannotTrust() {
            var kept = NightFrontFilterOffsetsEstimator.EstimateFilter("Ha", Brackets(40, 41, 120, 39, 40), null, Step100);
            // The 120 bracket is set aside, and the remaining 40, 41, 39 and 40 give Ready at 40.
            Assert.Equal((NightFrontFilterOffsetStatus.Ready, 40d, 120d), (kept.Status, kept.Offset.Value, Assert.Single(kept.SetAside).Bracket.Offset));

            // Two brackets are too few for Ready, three identical 150-step offsets are flagged for
            // magnitude, and a step size of 0 flags the step size as unknown.
            Assert.Equal(NightFrontFilterOffsetStatus.Insufficient, NightFrontFilterOffsetsEstimator.EstimateFilter("Ha", Brackets(40, 40), null, Step100).Status);
            Assert.Equal(new[] { NightFrontFilterOffsetFlag.Magnitude }, NightFrontFilterOffsetsEstimator.EstimateFilter("Ha", Brackets(150, 150, 150), null, Step100).Flags);
            Assert.Equal(new[] { NightFrontFilterOffsetFlag.StepSizeUnknown }, NightFrontFilterOffsetsEstimator.EstimateFilter("Ha", Brackets(40, 40, 40), null, NightFrontFilterOffsetThresholds.For(0)).Flags);
            // A move of more than a quarter step from the committed offset needs three agreeing brackets in a row.
            Assert.True(NightFrontFilterOffsetsEstimator.EstimateFilter("Ha", Brackets(40, 40, 40), 0, Step100).ConfirmedChange);
            // Newest first, only two brackets agree on 40 before a 0, so the move from the
            // committed 0 is flagged as unconfirmed.
            Assert.Equal(new[] { NightFrontFilterOffsetFlag.UnconfirmedStep }, NightFrontFilterOffsetsEstimator.EstimateFilter("Ha", Brackets(40, 40, 0, 40), 0, Step100).Flags);
        }

        [Fact]
        public void DeadBandZeroesAnOffsetInsideTheToleranceAndHoldsACommittedOne() {
            // With nothing committed, 10 is zeroed and 80 gets no rule; 55 against a committed 60
            // holds the 60.
            Assert.Equal((NightFrontToleranceRule.Zeroed, (double?)0), Rule(NightFrontFilterOffsetsEstimator.DeadBand(10, 2, 9, null, 100, false, Step100)));
            Assert.Equal((NightFrontToleranceRule.Held, (double?)60), Rule(NightFrontFilterOffsetsEstimator.DeadBand(55, 2, 9, 60, 100, false, Step100)));
            Assert.Equal((NightFrontToleranceRule.None, (double?)null), Rule(NightFrontFilterOffsetsEstimator.DeadBand(80, 2, 9, null, 100, false, Step100)));
            Assert.Equal(45.8, NightFrontFilterOffsetThresholds.FocusTolerance(1, 100, 1, 0.05).Value, 1);

            // Keeps only the rule and the steps to commit from DeadBand's four-part result.
            static (NightFrontToleranceRule, double?) Rule((double?, double?, NightFrontToleranceRule Rule, double? CommitSteps) band) => (band.Rule, band.CommitSteps);
        }

        [Fact]
        public void ParfocalGroupsAreJudgedAndAConfirmedGroupWithTheReferenceCommitsZero() {
            NightFrontFilterOffsetEstimate Measured(string filter, params double[] offsets) =>
                NightFrontFilterOffsetsEstimator.EstimateFilter(filter, Brackets(offsets), null, Step100);
            // Ha lies within a few steps of the reference, S2 about 40 away, B at 0 and G at 100.
            var estimates = new[] { Measured("Ha", 2, 3, 1), Measured("S2", 40, 41, 39), Measured("B", 0, 0, 0), Measured("G", 100, 100, 100) }.ToDictionary(e => e.Filter);
            // Group 1 holds the reference with Ha, group 2 has O3 with no estimate, group 3 has R
            // alone, and group 4 pairs B at 0 with G at 100. These give the four verdicts below,
            // in group order.
            var groups = new[] { ("L", 1), ("Ha", 1), ("S2", 2), ("O3", 2), ("R", 3), ("B", 4), ("G", 4) }.Select(m => new NightFrontParfocalMember(m.Item1, m.Item2)).ToList();

            var judged = NightFrontFilterOffsetsParfocal.Judge(groups, estimates, "L", Step100);

            Assert.Equal(new[] { NightFrontParfocalVerdict.Confirmed, NightFrontParfocalVerdict.MemberWithoutBrackets, NightFrontParfocalVerdict.TooFewMembers, NightFrontParfocalVerdict.PairOutsideTolerance },
                judged.Select(j => j.Verdict));
            Assert.Equal("O3", judged[1].MissingFilter);
            // Confirmation alongside the reference replaces Ha's measured 2 with 0 and records
            // group 1.
            var ha = NightFrontFilterOffsetsParfocal.ApplyConfirmed(estimates, judged, null, Step100)["Ha"];
            Assert.Equal((NightFrontFilterOffsetStatus.Ready, 0d, (int?)1), (ha.Status, ha.Offset.Value, ha.ParfocalGroup));
            // With a step size of 0, even the reference group cannot be judged.
            Assert.Equal(NightFrontParfocalVerdict.StepSizeUnknown, NightFrontFilterOffsetsParfocal.Judge(groups, estimates, "L", NightFrontFilterOffsetThresholds.For(0))[0].Verdict);
        }

        [Theory]
        [InlineData("L", false, null, 0, true)]
        [InlineData("L", true, null, 0, false)]
        [InlineData(null, false, null, 0, false)]
        [InlineData("Ha", false, null, 0, false)]
        [InlineData("Ha", false, "Ha", 1, true)]
        [InlineData("Ha", false, "Ha", 3, false)]
        [InlineData("Ha", false, "O3", 1, false)]
        public void CommitOnlyWhenTheWheelRestsOnTheReferenceOrOnAFreshAutofocusFilter(string wheel, bool moving, string autoFocus, int minutesAgo, bool allowed) {
            // A null autofocus filter selects the on-reference trigger; otherwise the trigger
            // names the filter and an autofocus time minutesAgo before T0.
            var trigger = autoFocus == null ? NightFrontFilterOffsetTrigger.OnReference : NightFrontFilterOffsetTrigger.AfterAutoFocus(autoFocus, T0.AddMinutes(-minutesAgo));
            // TimingRefusal returns null when timing allows the commit. The rows allow L at rest,
            // and Ha focused one minute ago with the wheel on Ha. They refuse a moving or unknown
            // wheel, a non-reference wheel on the reference trigger, a three-minute-old autofocus
            // and an autofocus on another filter.
            Assert.Equal(allowed, NightFrontFilterOffsetsCommitRules.TimingRefusal("L", wheel, moving, trigger, T0) == null);
        }

        [Fact]
        public void AnchorFilterIsHeldUnlessItsOwnAutofocusJustRan() {
            // Ha as the anchor is held on a reference trigger and released when its own autofocus
            // has just run; O3, which is not the anchor, is not held.
            Assert.True(NightFrontFilterOffsetsCommitRules.HeldByAnchor("Ha", "Ha", "L", "L", NightFrontFilterOffsetTrigger.OnReference));
            Assert.False(NightFrontFilterOffsetsCommitRules.HeldByAnchor("Ha", "Ha", "L", "Ha", NightFrontFilterOffsetTrigger.AfterAutoFocus("Ha", T0)));
            Assert.False(NightFrontFilterOffsetsCommitRules.HeldByAnchor("O3", "Ha", "L", "L", NightFrontFilterOffsetTrigger.OnReference));
        }

        [Fact]
        public void RestoreFollowsTheReferenceAndReconcileJudgesEachCommitByWhatTheProfileReads() {
            NightFrontFilterOffsetCommit Commit(string id, int minute, string state, params (string Filter, int Old, int New)[] entries) => new NightFrontFilterOffsetCommit {
                Id = id, TimestampUtc = T0.AddMinutes(minute), State = state, ReferenceFilter = "L", ReferenceFocusOffset = 10,
                Entries = entries.Select(e => new NightFrontFilterOffsetCommitEntry { Filter = e.Filter, OldFocusOffset = e.Old, NewFocusOffset = e.New }).ToList(),
            };
            // Live offsets as the profile reads them; L, the reference, now reads 20 while the
            // commits record 10.
            var live = new[] { ("L", 20), ("Ha", 50), ("O3", 5), ("S2", 7) }.Select(f => new NightFrontLiveFilter(f.Item1, f.Item2)).ToList();

            // The reference moved from 10 to 20 since the commit, so Ha's old 30 is put back as 40; O3 already reads its shifted 5.
            var restore = NightFrontFilterOffsetsCommitRules.PlanRestore(Commit("c", 0, "applied", ("Ha", 30, 50), ("O3", -5, 9)), live);
            Assert.Equal(("Ha", 50, 40), (Assert.Single(restore).Filter, restore[0].OldFocusOffset, restore[0].NewFocusOffset));

            // Commits are dated at minutes 0 to 3. old is superseded because the later new also
            // sets Ha. lost is pending, and S2 still reads 7, not 9. mixed has O3 at 5 as written
            // but S2 at 7 rather than 8. new's Ha 50 matches the live 50.
            var verdicts = NightFrontFilterOffsetsCommitRules.Reconcile(new[] {
                Commit("old", 0, "applied", ("Ha", 0, 1)), Commit("lost", 1, "pending", ("S2", 7, 9)),
                Commit("mixed", 2, "applied", ("O3", 0, 5), ("S2", 7, 8)), Commit("new", 3, "applied", ("Ha", 1, 50)),
            }, live);
            Assert.Equal(("superseded", "not-persisted", "changed-externally", "verified"), (verdicts["old"], verdicts["lost"], verdicts["mixed"], verdicts["new"]));
        }
    }
}
