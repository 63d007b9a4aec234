/*
 * Drives plan import and execution end to end. A fixed evening clock feeds an external planner
 * run, and NightFrontJsonImporter turns the planner's JSON output into NINA containers, triggers
 * and conditions. Running those containers feeds a recorder, whose ledger goes into the next
 * planner run. Other tests pin how the importer converts special item types, the rules for
 * refilling a finished night, the dated wait with mount idling, the continuation of the last
 * target, and the rule that the ledger ignores frames shot before its recorder exists. Each test
 * keeps its config, plan output and live metadata in its own temporary folder.
 */
using Newtonsoft.Json.Linq;
using NINA.Core.Enum;
using NINA.Core.Model;
using NINA.Equipment.Mediator;
using NINA.Profile;
using NINA.Sequencer.Conditions;
using NINA.Sequencer.Container;
using NINA.Sequencer.SequenceItem;
using NINA.Sequencer.SequenceItem.Imaging;
using NINA.Sequencer.Utility.DateTimeProvider;
using RenvaLix.NINA.Nightfront.Import;
using RenvaLix.NINA.Nightfront.Sequencer;
using Xunit;

namespace RenvaLix.NINA.Nightfront.Tests {
    public class NightFrontContainerTests {
        /// <summary>
        /// One fixed UTC instant serves as the planner's clock, the recorder's night and the base
        /// for every time-based decision below, so expected cutoffs such as Evening.AddHours(4)
        /// stay exact.
        /// </summary>
        private static readonly DateTime Evening = new DateTime(2026, 12, 14, 19, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Builds an importer whose profile names the filter wheel and which gets camera and
        /// filter-wheel mediators. The imaging mediator is optional because only tests that run
        /// exposures need one. Every other dependency is passed as null, with an empty date-time
        /// provider list.
        /// </summary>
        private static NightFrontJsonImporter Importer(ImagingMediator imaging = null) =>
            new NightFrontJsonImporter(new ProfileService { ActiveProfile = new Profile { FilterWheelSettings = { Id = "Wheel" } } }, new CameraMediator(), imaging, null, null, new FilterWheelMediator(), null, null, null,
                null, null, null, null, null, null, null, null, null, null, new List<IDateTimeProvider>(), null, null);

        /// <summary>
        /// Runs the planner program once and returns its plan JSON. NIGHTFRONT_CLI_NOW pins the
        /// planner's notion of now to Evening in round-trip format, and it is cleared afterwards
        /// because environment variables are process-wide. A non-zero exit fails with the planner's
        /// error text. NightFrontPlanOutcome.Decide must judge the written result as Import before
        /// its text is handed back. The collected argument is a ledger path or "none".
        /// </summary>
        private static async Task<string> Replan(string folder, string config, string collected) {
            Environment.SetEnvironmentVariable("NIGHTFRONT_CLI_NOW", Evening.ToString("o"));
            // The output path is derived from the folder and a dated targets file name, through
            // the same helper the replan instruction uses.
            var output = NightFrontReplanInstruction.BuildCliOutputPath(folder, Path.Combine(folder, "TargetsForTonight_2026-12-14.json"));
            var arguments = NightFrontReplanInstruction.BuildReplanArguments("Fast", config, Path.Combine(folder, "p.json"), "none", output,
                collected, null, null, null);
            var (exit, _, error) = await NightFrontCliRunner.RunAsync(PlannerStandIn.Path, arguments, 60, CancellationToken.None);
            Environment.SetEnvironmentVariable("NIGHTFRONT_CLI_NOW", null);
            Assert.True(exit == 0, error);
            var result = NightFrontPlanResult.TryRead(output, out _);
            // Decide receives the parsed result and whether the output file exists, and anything
            // other than Import fails the test here.
            Assert.Equal(NightFrontPlanDisposition.Import, NightFrontPlanOutcome.Decide(result, File.Exists(output), true, false));
            return File.ReadAllText(output);
        }

        [Fact]
        public async Task ReplanImportsBothTargetsAndTheirFramesReachTheLedger() {
            var folder = Directory.CreateTempSubdirectory().FullName;
            var config = Path.Combine(folder, "config.json");
            // M 31 asks for 10 L frames with 2 already accepted, plus 4 R frames. NGC 7000 has no
            // targetId and a single Ha filter.
            File.WriteAllText(config, """
                {"location": {"longitude": 0},
                 "targets": [
                  {"name": "M 31", "targetId": "t-m31", "raDeg": 10.68, "decDeg": 41.27, "filters": [
                    {"type": "L", "exposureSeconds": 300, "planned": 10, "accepted": 2}, {"type": "R", "exposureSeconds": 300, "planned": 4}]},
                  {"name": "NGC 7000", "raDeg": 314.7, "decDeg": 44.3, "filters": [{"type": "Ha", "exposureSeconds": 600, "planned": 6}]}]}
                """);
            var imaging = new ImagingMediator();
            var importer = Importer(imaging);

            // With no ledger ("none"), the plan holds both targets in config order.
            var items = importer.Import(await Replan(folder, config, "none"));

            var targets = items.Cast<DeepSkyObjectContainer>().ToList();
            Assert.Equal(new[] { "M 31", "NGC 7000" }, targets.Select(t => t.Target.TargetName));
            // TargetIds maps each imported container back to its config targetId, which is how the
            // recorder can credit frames to t-m31.
            Assert.Equal("t-m31", importer.TargetIds[targets[0]]);
            // Exposures lists the two TakeExposure items in M 31's body, one per filter, both at
            // 300 s.
            Assert.Equal(new[] { 300.0, 300.0 }, NightFrontFailingPassTrigger.Exposures(targets[0]).Select(e => e.ExposureTime));
            // NGC 7000's planned window arrives as a dated time condition ending four hours after
            // Evening.
            Assert.Single(targets[1].Conditions.OfType<NightFrontDatedTimeCondition>(), c => c.UntilUtc == Evening.AddHours(4));
            Assert.Single(targets[0].Triggers.OfType<NightFrontFailingPassTrigger>());
            // Items[1] is the L container. Its loop count is 8 because planned 10 minus accepted 2
            // leaves 8 frames to shoot.
            var lights = (SequentialContainer)targets[0].Items[1];
            Assert.Equal(8, lights.Conditions.OfType<LoopCondition>().Single().Iterations);
            Assert.Single(lights.Triggers.OfType<NightFrontFailingSegmentTrigger>());

            // The stand-in's exposures shoot; the recorder credits them and the ledger hands them to the next replan.
            var live = NightFrontMetadataPaths.GetLiveMetadataPath(folder);
            // The recorder gets the imported items, the live metadata path, the night and the
            // target id map. The using declaration disposes it when the test ends.
            using var recorder = new NightFrontCollectedRecorder(items, live, Evening, importer.TargetIds);
            // Running only the L container shoots its 8 loop iterations, and the imaging mediator
            // records each one.
            await lights.Run(new Progress<ApplicationStatus>(), CancellationToken.None);
            Assert.Equal(8, imaging.Taken.Count);
            // Flush writes the counted frames to the live metadata file.
            Assert.True(recorder.Flush());
            // WriteOrNone turns the live metadata into a ledger file. Its single entry credits all
            // eight frames to M 31's L filter under its targetId.
            var ledger = NightFrontCollectedWriter.WriteOrNone(folder, config, live, Evening);
            var entry = (JObject)JObject.Parse(File.ReadAllText(ledger))["entries"].Single();
            Assert.Equal(("M 31", "L", 8, "t-m31"), ((string)entry["target"], (string)entry["filter"], (int)entry["count"], (string)entry["targetId"]));

            // With that ledger, 2 accepted plus 8 collected reaches the 10 planned L frames, so M
            // 31 keeps only its R container.
            var next = Importer().Import(await Replan(folder, config, ledger)).Cast<DeepSkyObjectContainer>().First();
            Assert.Equal(new[] { "R 300s" }, next.Items.OfType<SequentialContainer>().Select(c => c.Name));
        }

        [Fact]
        public void ImportConvertsDatedWaitsCyclesTransitsAndRefusesUnknownTypes() {
            // Each top-level entry exercises one importer conversion: a WaitForTime carrying
            // NightFrontTimeUtc, a bare SetReadoutMode, a SequentialContainer carrying
            // NightFrontExposureCycle, and a DeepSkyObjectContainer with a ReservationId and a
            // window.
            var plan = """
                {"$type": "NINA.Sequencer.Container.SequenceRootContainer, NINA.Sequencer", "Items": {"$values": [
                  {"$type": "NINA.Sequencer.SequenceItem.Utility.WaitForTime, NINA.Sequencer", "NightFrontTimeUtc": "2026-12-14T22:00:00Z"},
                  {"$type": "NINA.Sequencer.SequenceItem.Camera.SetReadoutMode, NINA.Sequencer"},
                  {"$type": "NINA.Sequencer.Container.SequentialContainer, NINA.Sequencer",
                   "NightFrontExposureCycle": {"TargetName": "C/2025 A1", "StartPhase": 0, "Pairs": [0, 1],
                     "Units": [{"Filter": "L", "ExposureSeconds": 60, "Gain": 0, "Offset": 0, "CountPerCycle": 1, "Planned": 4},
                               {"Filter": "R", "ExposureSeconds": 60, "Gain": 0, "Offset": 0, "CountPerCycle": 1, "Planned": 4}]},
                   "Items": [{"$type": "NINA.Sequencer.SequenceItem.FilterWheel.SwitchFilter, NINA.Sequencer", "Filter": {"Name": "L"}},
                             {"$type": "NINA.Sequencer.SequenceItem.Imaging.TakeExposure, NINA.Sequencer", "ExposureTime": 60},
                             {"$type": "NINA.Sequencer.SequenceItem.FilterWheel.SwitchFilter, NINA.Sequencer", "Filter": {"Name": "R"}},
                             {"$type": "NINA.Sequencer.SequenceItem.Imaging.TakeExposure, NINA.Sequencer", "ExposureTime": 60}]},
                  {"$type": "NINA.Sequencer.Container.DeepSkyObjectContainer, NINA.Sequencer", "ReservationId": "r-1",
                   "NightFrontWindowStartUtc": "2026-12-14T22:00:00Z", "NightFrontWindowEndUtc": "2026-12-15T01:00:00Z", "Items": [
                    {"$type": "NINA.Sequencer.SequenceItem.Utility.WaitForTime, NINA.Sequencer", "NightFrontTimeUtc": "2026-12-14T22:00:00Z"},
                    {"$type": "NINA.Sequencer.SequenceItem.Focuser.MoveFocuserRelative, NINA.Sequencer", "RelativePosition": 50},
                    {"$type": "NINA.Sequencer.SequenceItem.Imaging.TakeExposure, NINA.Sequencer", "ExposureTime": 30},
                    {"$type": "NINA.Sequencer.SequenceItem.Focuser.MoveFocuserRelative, NINA.Sequencer", "RelativePosition": -50}]}]}}
                """;
            var items = Importer().Import(plan);

            // A WaitForTime with NightFrontTimeUtc becomes a NightFrontDatedWaitForTime fixed to
            // that UTC instant.
            Assert.Equal(new DateTime(2026, 12, 14, 22, 0, 0, DateTimeKind.Utc), ((NightFrontDatedWaitForTime)items[0]).UntilUtc);
            // A SetReadoutMode with no settings of its own is recognised as the step that restores
            // the default readout mode.
            Assert.True(NightFrontJsonImporter.IsDefaultReadoutRestore((global::NINA.Sequencer.SequenceItem.Camera.SetReadoutMode)items[1]));
            var body = (SequentialContainer)items[2];
            // CheckBody returns null when the body's filter and exposure pairs agree with the
            // cycle's units, here L and R at 60 s each.
            var cycle = NightFrontExposureCycleTrigger.CycleOf(body);
            Assert.Null(cycle.CheckBody(NightFrontJsonImporter.BodyPairs(body)));
            // The reservation turns the target container into a transit container that keeps the
            // reservation id and the window's end.
            var transit = (NightFrontTransitContainer)items[3];
            Assert.Equal(("r-1", new DateTime(2026, 12, 15, 1, 0, 0, DateTimeKind.Utc)), (transit.ReservationId, transit.WindowEndUtc));
            // Among its four items, the indices locate the wait (0), the +50 defocus (1) and the
            // -50 restore (3). ExportedRestoreSteps keeps the restore's relative move.
            Assert.Equal((0, 1, 3, -50), (transit.WaitItemIndex, transit.DefocusItemIndex, transit.RestoreItemIndex, transit.ExportedRestoreSteps));
            // An unrecognised $type aborts the whole import, and the exception names the type
            // without its assembly part.
            var unknown = Assert.Throws<NightFrontImportException>(() => Importer().Import("""{"Items": [{"$type": "Some.Plugin.Item, Some.Plugin"}]}"""));
            Assert.Equal("Some.Plugin.Item", unknown.UnknownTypeName);

            // The default a restore sets is the camera's mode captured once a night; a later change by hand does not move it.
            var folder = Directory.CreateTempSubdirectory("nf-readout-").FullName;
            // The camera reports mode 0 when the defaults are first resolved.
            var camera = new CameraMediator { Info = { Connected = true, ReadoutModeForNormalImages = 0 } };
            var defaults = new NightFrontReadoutModeDefaults(camera, null, () => folder, () => DateTime.Now);
            // Resolve is handed an array holding 1 yet returns the captured mode 0.
            Assert.Equal(0, defaults.Resolve(new short[] { 1 }));
            camera.Info.ReadoutModeForNormalImages = 2;
            Assert.Equal(0, defaults.Resolve(new short[] { 1 }));
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ReplanDeclinesAHandBuiltPlanUnlessTheInstructionIsTicked() {
            // AuthoredBy is set to the manual marker, while an authorship of "GA" is shown below
            // not to be declined.
            var handBuilt = new NightFrontPlanAuthorship { AuthoredBy = NightFrontPlanAuthorship.AuthorManual };
            // Only the date-time provider list is non-null; the instruction is used here for its
            // ReplanNonGaPlans flag.
            var replan = new NightFrontReplanInstruction(null, null, null, null, null, null, null, null, null, null, null,
                null, null, null, null, null, null, null, null, new List<IDateTimeProvider>(), null, null);
            var plan = new SequentialContainer();
            var sequence = new SequentialContainer();
            // The instruction and the plan container are siblings in one sequence. AnyReplanOptsIn
            // is handed the plan, and the decision changes once the flag is ticked, so the
            // instruction is found from there.
            sequence.Add(replan);
            sequence.Add(plan);
            var finished = new DeepSkyObjectContainer(null, null, null, null, null, null, null) { Status = SequenceEntityStatus.FINISHED };
            // Builds fresh inputs on each call: filling is enabled with a filler, the only child
            // is finished, and six hours remain. Authorship and the opt-in are read through
            // functions at decision time, so ticking the flag changes the next decision.
            NightFrontFillNightDecision Decide() => NightFrontFillNight.Decide(new NightFrontFillNightInputs {
                Enabled = true, HasFiller = true, Children = new[] { finished }, Now = Evening, NightEnd = Evening.AddHours(6),
                Authorship = () => handBuilt, ReplanNonGaPlans = () => NightFrontFillNight.AnyReplanOptsIn(plan),
            }, new NightFrontFillNightState());

            // Without the opt-in, a manual plan is declined and a GA plan is not.
            Assert.True(NightFrontReplanInstruction.ShouldDeclineReplan(handBuilt, false));
            Assert.False(NightFrontReplanInstruction.ShouldDeclineReplan(new NightFrontPlanAuthorship { AuthoredBy = "GA" }, false));
            // A hand-built plan blocks an otherwise valid refill until the instruction is ticked.
            Assert.Equal(NightFrontFillNightReason.HandBuilt, Decide().Reason);
            replan.ReplanNonGaPlans = true;
            Assert.Equal(NightFrontFillNightReason.Refill, Decide().Reason);
        }

        [Fact]
        public async Task DatedWaitHoldsTheMountUntilItsInstantAndNotAfter() {
            // now is a local that the Delay hook advances, so the wait sees time pass without
            // sleeping.
            var now = Evening;
            var telescope = new TelescopeMediator();
            // The mount is connected, can change tracking and is tracking, which is the state
            // StopTracking mode acts on.
            telescope.Info.Connected = telescope.Info.CanSetTrackingEnabled = telescope.Info.TrackingEnabled = true;
            var delays = new List<TimeSpan>();
            // The wait targets two hours ahead, the idle mode is StopTracking with a 30-minute
            // minimum, and every clock reads the same local now.
            var wait = new NightFrontDatedWaitForTime(new List<IDateTimeProvider>()) {
                UntilUtc = now.AddHours(2),
                UtcNow = () => now,
                IdleMount = new NightFrontIdleMount(),
                IdleMountServices = new NightFrontIdleMountServices {
                    Telescope = telescope, Mode = () => NightFrontIdleMountMode.StopTracking, MinimumMinutes = () => 30, UtcNow = () => now
                },
                Delay = (span, progress, token) => { delays.Add(span); now += span; return Task.CompletedTask; },
            };

            await wait.Execute(null, CancellationToken.None);
            // The two-hour wait is split into two sleeps: first until ReleaseLead before the
            // instant, then the lead itself. The mount is held once and is tracking at the end.
            Assert.Equal(new[] { TimeSpan.FromHours(2) - NightFrontIdleMountMode.ReleaseLead, NightFrontIdleMountMode.ReleaseLead }, delays);
            Assert.Equal(1, wait.IdleMount.Holds);
            Assert.True(telescope.Info.TrackingEnabled);

            delays.Clear();
            // A second run after the instant has passed sleeps zero and counts no new hold, so the
            // wait never lingers past its instant.
            await wait.Execute(null, CancellationToken.None);
            Assert.Equal(new[] { TimeSpan.Zero }, delays);
            Assert.Equal(1, wait.IdleMount.Holds);
        }

        [Fact]
        public void FillTheNightRefillsOnlyAFinishedPlanWithTimeLeftAndWithinItsLimits() {
            var finished = new DeepSkyObjectContainer(null, null, null, null, null, null, null) { Status = SequenceEntityStatus.FINISHED };
            // Returns only the reason. Each call supplies one child, the night's end, a completed
            // frame count and a 65-minute threshold for the time left.
            NightFrontFillNightReason Decide(NightFrontFillNightState state, ISequenceItem child, DateTime nightEnd, int frames = 0) =>
                NightFrontFillNight.Decide(new NightFrontFillNightInputs {
                    Enabled = true, HasFiller = true, Children = new[] { child }, Now = Evening, NightEnd = nightEnd, CompletedFrames = frames,
                    Threshold = () => TimeSpan.FromMinutes(65),
                }, state).Reason;
            var fresh = new NightFrontFillNightState();
            var running = new SequentialContainer { Status = SequenceEntityStatus.RUNNING };

            // Two hours left exceeds the 65-minute threshold, so a finished plan is refilled; 60
            // minutes does not exceed it.
            Assert.Equal(NightFrontFillNightReason.Refill, Decide(fresh, finished, Evening.AddHours(2)));
            Assert.Equal(NightFrontFillNightReason.TooLittleTimeLeft, Decide(fresh, finished, Evening.AddMinutes(60)));
            // A child still RUNNING means the plan stopped early, so it is not refilled.
            Assert.Equal(NightFrontFillNightReason.StoppedBeforeFinishing, Decide(fresh, running, Evening.AddHours(2)));
            // After one refill with no frames completed since, a further refill is refused.
            Assert.Equal(NightFrontFillNightReason.NoExposureSinceLastRefill, Decide(new NightFrontFillNightState { Refills = 1 }, finished, Evening.AddHours(2)));
            // With five frames done, a refill two minutes after the last one is too soon.
            Assert.Equal(NightFrontFillNightReason.TooSoon,
                Decide(new NightFrontFillNightState { Refills = 1, LastRefillAt = Evening.AddMinutes(-2) }, finished, Evening.AddHours(2), 5));
            // With three refills already counted, the limit is reached even though frames were
            // taken.
            Assert.Equal(NightFrontFillNightReason.LimitReached, Decide(new NightFrontFillNightState { Refills = 3 }, finished, Evening.AddHours(2), 5));
        }

        [Fact]
        public void LastTargetContinuesInRotationUntilTheNightEnds() {
            // The imported target has id t-1 and a time condition ending one hour after Evening.
            // It holds two loops of 120 s frames: L three times, then R once.
            var target = (DeepSkyObjectContainer)Importer().Import(
                """
                {"$type": "NINA.Sequencer.Container.DeepSkyObjectContainer, NINA.Sequencer", "NightFrontTargetId": "t-1",
                 "Target": {"TargetName": "M 42"},
                 "Conditions": [{"$type": "NINA.Sequencer.Conditions.TimeCondition, NINA.Sequencer", "NightFrontUntilUtc": "2026-12-14T20:00:00Z"}],
                 "Items": [
                  {"$type": "NINA.Sequencer.Container.SequentialContainer, NINA.Sequencer",
                   "Conditions": [{"$type": "NINA.Sequencer.Conditions.LoopCondition, NINA.Sequencer", "Iterations": 3}],
                   "Items": [{"$type": "NINA.Sequencer.SequenceItem.FilterWheel.SwitchFilter, NINA.Sequencer", "Filter": {"Name": "L"}},
                             {"$type": "NINA.Sequencer.SequenceItem.Imaging.TakeExposure, NINA.Sequencer", "ExposureTime": 120}]},
                  {"$type": "NINA.Sequencer.Container.SequentialContainer, NINA.Sequencer",
                   "Conditions": [{"$type": "NINA.Sequencer.Conditions.LoopCondition, NINA.Sequencer", "Iterations": 1}],
                   "Items": [{"$type": "NINA.Sequencer.SequenceItem.FilterWheel.SwitchFilter, NINA.Sequencer", "Filter": {"Name": "R"}},
                             {"$type": "NINA.Sequencer.SequenceItem.Imaging.TakeExposure, NINA.Sequencer", "ExposureTime": 120}]}]}
                """).Single();
            var nightEnd = Evening.AddHours(3);

            // Prepare refuses while the target is not finished, giving WhyNotFinished.
            Assert.Equal(NightFrontLastTargetContinuation.WhyNotFinished,
                NightFrontLastTargetContinuation.Prepare(new[] { target }, Evening, nightEnd, () => Evening).Why);
            target.Status = SequenceEntityStatus.FINISHED;
            // Once the target is finished and three hours remain, Prepare builds a continuation.
            var attempt = NightFrontLastTargetContinuation.Prepare(new[] { target }, Evening, nightEnd, () => Evening);

            var continuation = (DeepSkyObjectContainer)attempt.Continuation;
            // The continuation keeps the target's id, so its frames are credited to the same
            // target.
            Assert.Equal("t-1", NightFrontJsonImporter.TargetIdOf(continuation));
            // Its dated time condition ends at the night's end instead of the original one-hour
            // cutoff.
            Assert.Equal(nightEnd, continuation.Conditions.OfType<NightFrontDatedTimeCondition>().Single().UntilUtc);
            var cycle = continuation.Items.OfType<SequentialContainer>().Single();
            // The two loops become a single cycle of four pairs, L R L L, keeping the three L
            // frames and the one R frame.
            Assert.Equal("L R L L", string.Join(" ", NightFrontJsonImporter.BodyPairs(cycle).Select(p => p.Filter)));
            Assert.Single(cycle.Triggers.OfType<NightFrontFailingPassTrigger>());
            // One minute before the night ends there is no room for a 120 s sub, so Prepare gives
            // WhyNoTimeForASub.
            Assert.Equal(NightFrontLastTargetContinuation.WhyNoTimeForASub,
                NightFrontLastTargetContinuation.Prepare(new[] { target }, nightEnd.AddMinutes(-1), nightEnd, () => Evening).Why);
        }

        [Fact]
        public async Task LedgerCountsOnlyFramesShotAfterItsPlanIsAttached() {
            var folder = Directory.CreateTempSubdirectory().FullName;
            var live = NightFrontMetadataPaths.GetLiveMetadataPath(folder);
            // A single Ha 600 s exposure under M 1, imported without a target id map.
            var plan = """
                {"$type": "NINA.Sequencer.Container.DeepSkyObjectContainer, NINA.Sequencer", "Target": {"TargetName": "M 1"}, "Items": [
                  {"$type": "NINA.Sequencer.SequenceItem.FilterWheel.SwitchFilter, NINA.Sequencer", "Filter": {"Name": "Ha"}},
                  {"$type": "NINA.Sequencer.SequenceItem.Imaging.TakeExposure, NINA.Sequencer", "ExposureTime": 600}]}
                """;
            var items = Importer(new ImagingMediator()).Import(plan);
            var exposure = NightFrontFailingPassTrigger.Exposures((ISequenceContainer)items[0]).Single();
            // Counting starts on the items before the first exposure runs, but that exposure is
            // shot before any recorder exists.
            NightFrontCollectedRecorder.StartCounting(items);
            await exposure.Run(null, CancellationToken.None);

            // The recorder attaches after that frame, so its first Flush has nothing to credit and
            // WriteOrNone returns "none".
            using var recorder = new NightFrontCollectedRecorder(items, live, Evening);
            Assert.True(recorder.Flush());
            Assert.Equal("none", NightFrontCollectedWriter.WriteOrNone(folder, null, live, Evening));
            // ResetProgress lets the same exposure item run again.
            exposure.ResetProgress();
            await exposure.Run(null, CancellationToken.None);
            Assert.True(recorder.Flush());
            // Only the frame shot while the recorder was attached reaches the live metadata,
            // counted once.
            Assert.Equal(1, NightFrontMetadataStore.Load(live).CollectedFrames.Single().Count);
            // With the given function returning false and no recorded flush failures,
            // NightInProgressAfterFlush returns null.
            Assert.Null(NightFrontCollectedWriter.NightInProgressAfterFlush(() => false, Evening, new NightFrontLedgerFlushFailures()));
        }
    }
}
