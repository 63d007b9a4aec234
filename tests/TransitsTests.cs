/*
 * Tests the transit workflow. The first part runs the planner through PlannerStandIn.Path to list
 * a night's candidates and reserve one, then imports the reservation as a transit container.
 * Further tests cover the picker standing aside for a transit already in the sequence, and cooling
 * setpoints put back after a restart. The rest covers the exposure ladder on synthetic star
 * frames, the ExoPlanets exposure and sensor checks, and the per-host exposure memory. The static
 * rule classes are called directly with injected clocks, sensor readers and delay functions, so no
 * test waits in real time. Each test instance owns a temp folder, which Dispose deletes.
 */
using NINA.Core.Enum;
using NINA.Core.Model;
using NINA.Equipment.Mediator;
using NINA.Equipment.Model;
using NINA.Image.Interfaces;
using NINA.Profile;
using NINA.Sequencer.Container;
using NINA.Sequencer.SequenceItem.Camera;
using NINA.Sequencer.SequenceItem.Imaging;
using NINA.Sequencer.SequenceItem;
using NINA.Sequencer.Utility.DateTimeProvider;
using Newtonsoft.Json.Linq;
using RenvaLix.NINA.Nightfront.Import;
using RenvaLix.NINA.Nightfront.Sequencer;
using Xunit;

namespace RenvaLix.NINA.Nightfront.Tests {
    public class TransitsTests : IDisposable {
        private readonly string folder = Directory.CreateTempSubdirectory("nightfront-transits-").FullName;

        public void Dispose() => Directory.Delete(folder, true);

        // ---- NightFront Transit: the night's candidates and a reserved pick ------------------------

        private const string Config = """
            {
              "location": { "latitude": 48.2, "longitude": 16.4 },
              "targets": [ { "name": "HAT-P-32", "targetId": "t-hatp32", "raDeg": 31.0428, "decDeg": 46.6878,
                "transit": { "planetName": "HAT-P-32 b", "periodDays": 2.15000825, "epochUtc": "2026-01-10T20:00:00Z",
                             "durationMinutes": 186, "depthMmag": 24, "hostVMag": 11.3 } } ],
              "transit": { "defaultFilter": "V", "filters": [ { "name": "V", "listedExposures": [ 10, 30, 60 ] } ] }
            }
            """;

        /// <summary>
        /// The asserted window runs from 17:57 to 22:03. The config's transit is centred at the
        /// 20:00 epoch and lasts 186 minutes, so it runs from 18:27 to 21:33. The window therefore
        /// adds 30 minutes on each side.
        /// </summary>
        [Fact]
        public async Task TheNightsTransitsAreListedAndAPickIsReservedInTheConfig() {
            var config = Path.Combine(folder, "config.json");
            File.WriteAllText(config, Config);
            var (report, failure) = await NightFrontTransitCandidates.FetchAsync(
                PlannerStandIn.Path, config, new DateTime(2026, 1, 10), false, null, CancellationToken.None);

            Assert.Null(failure);
            Assert.Equal("2026-01-10", report.NightDate);
            var candidate = Assert.Single(report.Candidates);
            Assert.True(candidate.Feasible);
            Assert.Equal("2026-01-10T17:57:00Z", candidate.WindowStartUtcText);
            Assert.Equal(new[] { 10, 30, 60 }, Assert.Single(report.Filters).ListedExposures);

            // The filter argument is null here, and the reservation gets "V", the config's
            // transit.defaultFilter. The reservation id joins the target id with the window start
            // in UTC, 20260110T1757.
            var reserved = await NightFrontTransitCandidates.ReserveAsync(PlannerStandIn.Path, config, report.NightDate,
                candidate, null, null, null, null, CancellationToken.None, report.BaselineMinutes);
            Assert.Null(reserved.Failure);
            Assert.True(reserved.Wrote);
            Assert.Contains("transit-t-hatp32-20260110T1757", reserved.SequenceJson);
            var reservation = Assert.Single((JArray)JObject.Parse(File.ReadAllText(config))["reservations"]);
            Assert.Equal("V", (string)reservation["filter"]);

            // The picker imports the reserved window as a transit container it then runs.
            var importer = new NightFrontJsonImporter(new ProfileService { ActiveProfile = new Profile { FilterWheelSettings = { Id = "Wheel" } } }, new CameraMediator(), new ImagingMediator(),
                null, null, new FilterWheelMediator(), null, null, null, null, null, null, null, null, null, null, null, null, null,
                new List<IDateTimeProvider>(), null, null);
            // The reservation JSON imports to exactly one item, and that item must be the transit
            // container type.
            var transit = Assert.IsType<NightFrontTransitContainer>(Assert.Single(importer.Import(reserved.SequenceJson)));
            Assert.Equal("transit-t-hatp32-20260110T1757", transit.ReservationId);
            // 22:03 UTC is the window end traced above, carried through the reservation JSON.
            Assert.Equal(new DateTime(2026, 1, 10, 22, 3, 0, DateTimeKind.Utc), transit.WindowEndUtc);
            Assert.Equal("V", NightFrontTransitPicker.FilterOf(transit));
            // The listed exposures from the config's V filter reach the pick item inside the
            // imported container.
            Assert.Equal(new[] { 10, 30, 60 }, transit.GetItemsSnapshot().OfType<NightFrontPickTransitExposure>().Single().ListedExposures);
        }

        [Fact]
        public async Task APartlyUnobservableTransitIsNotReserved() {
            var config = Path.Combine(folder, "config.json");
            File.WriteAllText(config, Config);
            var (report, _) = await NightFrontTransitCandidates.FetchAsync(
                PlannerStandIn.Path, config, new DateTime(2026, 1, 12), false, null, CancellationToken.None);
            var candidate = Assert.Single(report.Candidates);
            Assert.False(candidate.Feasible);

            var refused = await NightFrontTransitCandidates.ReserveAsync(PlannerStandIn.Path, config, report.NightDate,
                candidate, "V", null, null, null, CancellationToken.None);
            // The planner's own "Nothing was reserved" line passes through as it is.
            Assert.StartsWith("Nothing was reserved: HAT-P-32 b: only 56 % of its window is dark", refused.Failure);
            Assert.Null(JObject.Parse(File.ReadAllText(config))["reservations"]);
        }

        [Fact]
        public async Task ThePickerStandsAsideWhenTheNightsPlanAlreadyCarriesTheTransit() {
            var now = new DateTime(2026, 12, 14, 21, 0, 0, DateTimeKind.Utc);
            var picker = new NightFrontTransitPicker { UtcNow = () => now };
            var root = new SequentialContainer();
            root.Add(picker);
            // Before anything is picked, RunDecision returns a warning.
            Assert.True(picker.RunDecision(now).Warn);

            picker.PickedReservationId = "transit-t-hatp32-20261214T2000";
            picker.PickedPlanetName = "HAT-P-32 b";
            picker.PickedWindowEndUtc = now.AddHours(3);
            // With a picked reservation whose window ends three hours after now, RunDecision
            // returns null.
            Assert.Null(picker.RunDecision(now));
            // A container carrying the same ReservationId is added to the same root as the picker,
            // which is how Execute finds the transit already planned and names that container in
            // PickStatus.
            root.Add(new NightFrontTransitContainer(null, null, null, null, null, null, null, null) {
                Name = "HAT-P-32 b transit", ReservationId = "transit-t-hatp32-20261214T2000",
            });
            await picker.Execute(new Progress<ApplicationStatus>(), CancellationToken.None);
            Assert.StartsWith("NightFront Transit: HAT-P-32 b is already in this sequence (\"HAT-P-32 b transit\"", picker.PickStatus);
        }

        // ---- the transit container: the cooling decision, and its restore after a restart ----------

        [Fact]
        public async Task ASetpointLeftPendingByARestartIsPutBackAfterTheWindow() {
            // Both scopes are disposed at the end of the test. They put UTC in as both zones and
            // point the transit night store at this test's folder.
            using var zones = NightFrontSiteNight.UseZonesForThisFlow(TimeZoneInfo.Utc, TimeZoneInfo.Utc);
            using var store = NightFrontTransitNightStore.UseForThisFlow(folder);
            var now = DateTime.UtcNow.Date.AddHours(20);
            // The cooler is on at a 0 °C setpoint, the value the restore is expected to go back
            // to.
            var camera = new CameraMediator { Info = { Connected = true, CanSetTemperature = true, CoolerOn = true, TemperatureSetPoint = 0 } };
            var transit = new NightFrontTransitContainer(null, null, null, null, null, camera, null, null) {
                Name = "HAT-P-32 b", ReservationId = "transit-restart", WindowEndUtc = now.AddHours(1), UtcNow = () => now,
            };
            var cool = new CoolCamera(camera) { Temperature = -10 };
            var restore = new CoolCamera(camera) { Temperature = 5 };
            transit.Add(cool);
            transit.Add(restore);
            // AttachCooling pairs the cool and restore items inside the container, so
            // PrepareCooling can rewrite the restore's temperature.
            transit.AttachCooling(cool, restore);

            // The camera was at 0 °C, so the window's restore goes back there rather than to the plan's 5 °C.
            Assert.Null(transit.PrepareCooling());
            Assert.Equal(0, transit.RecordedSetpoint);
            Assert.Equal(0, restore.Temperature);
            await cool.Run(new Progress<ApplicationStatus>(), CancellationToken.None);
            Assert.Equal(-10, camera.Info.TemperatureSetPoint);

            // NINA restarts mid-transit: only the store remembers the setpoint to put back.
            NightFrontTransitContainer.ForgetInMemory("transit-restart");
            var later = now.AddMinutes(30);
            var recovery = new NightFrontTransitCoolingRecovery(camera, () => later, () => false);
            Assert.True(recovery.Load());
            // At 30 minutes the window, which ends an hour after now, is still open. The check
            // returns false and leaves -10 in place.
            Assert.False(await recovery.CheckOnceAsync());
            Assert.Equal(-10, camera.Info.TemperatureSetPoint);

            later = now.AddHours(2);
            // Two hours in, the window has ended. The check restores 0 °C and removes the pending
            // restore from the store.
            Assert.True(await recovery.CheckOnceAsync());
            Assert.Equal(0, camera.Info.TemperatureSetPoint);
            Assert.Empty(NightFrontTransitNightStore.LoadPendingRestores(later));
        }

        // ---- Pick transit exposure: the ladder on the stand-in camera's frames ----------------------

        private static (NightFrontPickTransitExposure Pick, TakeExposure Take, ImagingMediator Imaging) Window(string folder, double peakPerSecond) {
            // One synthetic star at (100, 100), whose peak grows by peakPerSecond ADU for each
            // second of exposure.
            var imaging = new ImagingMediator();
            imaging.Stars.Add(new ImagingMediator.Star(100, 100, peakPerSecond));
            var camera = new CameraMediator { Info = { Connected = true, ExposureMin = 0.001 } };
            // The data folder and clock are overridden so exposure memory is written to the test's
            // folder with a fixed time.
            var pick = new NightFrontPickTransitExposure(null, camera, imaging) {
                HostName = "HAT-P-32", HostTargetId = "t-hatp32", FilterName = "V", ListedExposures = new List<int> { 10, 20, 30, 60, 120 },
                DataFolderOverride = () => folder, UtcNowOverride = () => new DateTime(2026, 12, 14, 21, 0, 0, DateTimeKind.Utc),
            };
            var take = new TakeExposure(null, camera, imaging, null, null) { ExposureTime = 1 };
            var loop = new SequentialContainer();
            loop.Add(take);
            // The pick sits before a sibling loop holding the TakeExposure, which is where it
            // writes the chosen exposure. The take starts at 1 s, so an unchanged value shows
            // nothing was handed on.
            var window = new SequentialContainer();
            window.Add(pick);
            window.Add(loop);
            return (pick, take, imaging);
        }

        [Fact]
        public async Task TheLongestListedExposureUnderTheCeilingGoesToTheWindowsTakeExposure() {
            // 600 ADU a second over a 500 ADU sky: 60 s peaks at 0.56 of full scale, 120 s would clip.
            var (pick, take, imaging) = Window(folder, 600);
            await pick.Execute(new Progress<ApplicationStatus>(), CancellationToken.None);

            Assert.Equal(60, pick.ChosenExposureSeconds);
            Assert.Equal(60, take.ExposureTime);
            // Using the same sky-plus-star sum as the scaling test below, 10 s peaks at (500 +
            // 6000) / 65535 ≈ 0.10. The ladder then goes straight to 60 s, the longest listed rung
            // it judges under the ceiling. Only two frames are taken.
            Assert.Equal(new[] { 10.0, 60.0 }, imaging.Taken.Select(c => c.ExposureTime));
            // Recall uses an empty profile key and binning 1, and finds the 60 s the pick stored
            // in the folder.
            Assert.Equal(60, NightFrontTransitExposureMemory.Recall(folder, "", "t-hatp32", "V", 1));
        }

        [Fact]
        public async Task AHostSaturatedAtTheShortestExposureSkipsTheWindow() {
            // At 100000 ADU a second the 10 s frame is far past 65535. Execute throws, the take
            // keeps 1 s, and nothing is remembered.
            var (pick, take, _) = Window(folder, 100000);
            var stop = await Assert.ThrowsAsync<InvalidOperationException>(() => pick.Execute(new Progress<ApplicationStatus>(), CancellationToken.None));

            Assert.StartsWith("the shortest listed exposure (10 s) already peaks over the ceiling", stop.Message);
            Assert.Null(pick.ChosenExposureSeconds);
            Assert.Equal(1, take.ExposureTime);
            Assert.Null(NightFrontTransitExposureMemory.Recall(folder, "", "t-hatp32", "V", 1));
        }

        // ---- Check ExoPlanets' exposure --------------------------------------------------------------

        private sealed class Calculation : SequenceItem {
            public override Task Execute(IProgress<ApplicationStatus> progress, CancellationToken token) => Task.CompletedTask;
            public override object Clone() => new Calculation();
        }

        [Fact]
        public async Task TheCheckRefusesAnExposureThisRigHasNoDarkFor() {
            var check = new NightFrontExoPlanetsCheck(null) {
                Stage = NightFrontExoPlanetsCheck.AfterHandOff, ListedExposures = new List<int> { 30, 60 }, FilterName = "V", HostName = "HAT-P-32",
            };
            // 45 s is not in the listed 30 and 60, so the check refuses it; after the take is set
            // to 60 the same check passes.
            var take = new TakeExposure(null, null, null, null, null) { ExposureTime = 45 };
            var loop = new SequentialContainer();
            loop.Add(take);
            var window = new SequentialContainer();
            window.Add(new Calculation { Status = SequenceEntityStatus.FINISHED });
            window.Add(check);
            window.Add(loop);

            var refusal = await Assert.ThrowsAsync<InvalidOperationException>(() => check.Execute(null, CancellationToken.None));
            Assert.Equal("ExoPlanets handed the loop 45 s, which this rig does not list for V (it lists 30 s, 60 s), so it has no dark", refusal.Message);
            Assert.False(check.LastRunSucceeded);

            take.ExposureTime = 60;
            await check.Execute(null, CancellationToken.None);
            Assert.True(check.LastRunSucceeded);
        }

        [Fact]
        public async Task BeforeTheCalculationTheSensorAndThePluginsOwnListAreChecked() {
            // Touching the settings loads the ExoPlanets assembly, as the host has an installed plug-in loaded;
            // the check finds the settings by its own lookup.
            var settings = global::NINA.Plugin.ExoPlanets.Properties.Settings.Default;
            // These writes go to the ExoPlanets plug-in's own settings. The "30,45" list is what
            // CheckLiveList compares against the rig's 30 and 60.
            settings["UseExposureTimes"] = true;
            settings["ExposureTimes"] = "30,45";
            var now = new DateTime(2026, 12, 14, 21, 0, 0, DateTimeKind.Utc);
            // The deadline is the settle anchor plus the cooling budget: 21:00 minus 20 minutes
            // plus 600 s gives 20:50. A sensor at -10.2 counts as at the -10 °C dark temperature,
            // while -4 does not.
            var check = new NightFrontExoPlanetsCheck(null) {
                Stage = NightFrontExoPlanetsCheck.BeforeCalculation, ListedExposures = new List<int> { 30, 60 }, FilterName = "V",
                DarkSetTemperatureC = -10, SettleAnchorOverride = () => now.AddMinutes(-20), CoolingBudgetSeconds = 600,
                SensorTemperatureOverride = () => -10.2, UtcNowOverride = () => now,
            };

            Assert.Equal("before ExoPlanets' Calculate exposure time ran, ExoPlanets' predefined exposure times include 45 s, "
                         + "which this rig does not list for V (it lists 30 s, 60 s)", check.CheckLiveList());
            Assert.Null(await check.CheckTemperatureAsync(CancellationToken.None));
            check.SensorTemperatureOverride = () => -4;
            Assert.Equal("before ExoPlanets' Calculate exposure time ran, the camera's sensor was at -4 °C by the cooling deadline "
                         + "(20:50 UTC), not at the dark set's -10 °C", await check.CheckTemperatureAsync(CancellationToken.None));
        }

        // ---- the cooling rules the container and the checks rest on ------------------------------

        [Fact]
        public void CoolingDecisionRestoresOnlyAReadSetpointThatIsNotTheDarks() {
            // A setpoint of 0 is read and differs from the dark's -10, so the restore goes back to
            // 0. A reading of -10.02 counts as already at -10, so no restore is set. A false first
            // argument gives no restore. An unread NaN reading gives a reason instead.
            Assert.Equal(0, NightFrontTransitCooling.Decide(true, 0, -10).RestoreTo);
            var there = NightFrontTransitCooling.Decide(true, -10.02, -10);
            Assert.True(there.AlreadyThere);
            Assert.Null(there.RestoreTo);
            Assert.Null(NightFrontTransitCooling.Decide(false, 5, -10).RestoreTo);
            Assert.Contains("could not be read", NightFrontTransitCooling.Decide(null, double.NaN, -10).NoRestoreReason);
        }

        [Fact]
        public void ALaggingCameraStatusIsReadThroughTheNotedSetpoint() {
            var camera = new CameraMediator();
            var now = new DateTime(2026, 12, 14, 21, 0, 0, DateTimeKind.Utc);
            var status = new NightFrontTransitCooling.SetpointReading(true, -10, "status");
            var lifetime = NightFrontTransitCooling.SetpointNoteLifetime(2);
            // The status reading already shows the dark's -10 and there is no note, so Resolve
            // returns null.
            Assert.Null(NightFrontTransitCooling.Resolve(null, status, camera, now, lifetime, -10));

            NightFrontTransitCooling.NoteSetpoint(camera, 0, now, -10);
            // After NoteSetpoint records 0, a second later Resolve answers with the noted 0 in
            // place of the status value.
            Assert.Equal(0, NightFrontTransitCooling.Resolve(null, status, camera, now.AddSeconds(1), lifetime, -10)?.SetPoint);
            // The driver's own reading wins, and a note outlives the command only a few polls.
            var driver = new NightFrontTransitCooling.SetpointReading(true, -10, "driver");
            Assert.Equal(driver, NightFrontTransitCooling.Resolve(driver, status, camera, now.AddSeconds(1), lifetime, -10));
            // At now plus the lifetime the note no longer applies, and Resolve falls back to null.
            Assert.Null(NightFrontTransitCooling.Resolve(null, status, camera, now + lifetime, lifetime, -10));
        }

        [Fact]
        public async Task TheSensorWaitEndsAtTheSetPointOrAtTheDeadline() {
            var now = new DateTime(2026, 12, 14, 21, 0, 0, DateTimeKind.Utc);
            // The first argument anchors the deadline when present: now plus a 60 s budget gives
            // 21:01. When it is null, the third argument plus DefaultCoolingBudget is used.
            var deadline = NightFrontTransitCooling.SettleDeadline(now, NightFrontTransitCooling.CoolingBudget(60), now.AddHours(-1));
            Assert.Equal(now.AddMinutes(1), deadline);
            Assert.Equal(now.AddHours(-1) + NightFrontTransitCooling.DefaultCoolingBudget,
                NightFrontTransitCooling.SettleDeadline(null, NightFrontTransitCooling.CoolingBudget(null), now.AddHours(-1)));

            // The sensor cools a degree per poll: from -7 it is at -10 after three polls.
            double sensor = -7;
            Task Delay(TimeSpan wait, CancellationToken token) {
                now += wait;
                sensor -= 1;
                return Task.CompletedTask;
            }
            Assert.Null(await NightFrontTransitCooling.AwaitSensorAsync(() => sensor, -10, deadline, () => now, Delay, CancellationToken.None));
            // Three polls cool the sensor from -7 to -10, and the injected clock shows the three
            // waits add up to 15 s.
            Assert.Equal(new DateTime(2026, 12, 14, 21, 0, 15, DateTimeKind.Utc), now);

            sensor = 0;
            // From 0, polling runs from 21:00:15 to the 21:01 deadline, and the sensor only
            // reaches -9, so the text reports a miss rather than null.
            var late = await NightFrontTransitCooling.AwaitSensorAsync(() => sensor, -10, deadline, () => now, Delay, CancellationToken.None);
            Assert.Equal("the camera's sensor was at -9 °C by the cooling deadline (21:01 UTC), not at the dark set's -10 °C", late);
            // A reader that returns null gives the could-not-be-read message even with no
            // deadline.
            Assert.Contains("could not be read", await NightFrontTransitCooling.AwaitSensorAsync(() => null, -10, null, () => now, Delay, CancellationToken.None));
        }

        // ---- the exposure ladder's rules ----------------------------------------------------------

        [Fact]
        public void TheLadderStartsAtTheSeedThenTheMemoryThenTheShortestListed() {
            var ladder = new[] { 10, 20, 60 };
            // The seed 20 is a listed rung, so it is the start.
            Assert.Equal(20, NightFrontTransitLadder.ChooseStart(ladder, true, 60, 20, 0.001, 3600).Seconds);
            // The seed 25 is not listed, so the start falls back to the remembered 60 and the
            // reason explains why.
            var (seconds, reason) = NightFrontTransitLadder.ChooseStart(ladder, true, 60, 25, 0.001, 3600);
            Assert.Equal(60, seconds);
            Assert.StartsWith("the reservation's start 25 s is not one of the exposures this rig lists", reason);
            // With no seed and a 30 s maximum, the remembered 60 is over the limit, so the start
            // is the shortest listed 10.
            Assert.Equal(10, NightFrontTransitLadder.ChooseStart(ladder, true, 60, null, 0.001, 3600, maxExposureSeconds: 30).Seconds);
        }

        [Fact]
        public async Task WithoutADarkLibraryTheLadderScalesTheHostToJustUnderTheCeiling() {
            var imaging = new ImagingMediator();
            imaging.Stars.Add(new ImagingMediator.Star(100, 100, 1000));
            // With an empty list and the false flag, rungs are not limited to listed values. The
            // ladder scales toward the 0.7 ceiling passed here, and HostPeak captures a real
            // synthetic frame for each rung.
            var pick = await NightFrontTransitLadder.RunAsync(Array.Empty<int>(), false, null, null, 0.7, 0.001, 3600,
                (seconds, token) => HostPeak(imaging, seconds), () => false, CancellationToken.None);

            // 10 s peaks at (500 + 10000) / 65535 = 0.160, scaled to 0.7 that is 43 s; the sky makes that
            // peak at 0.664, which scales to 45 s at 0.694, and 45 s scales to itself.
            Assert.Equal(45, pick.ChosenSeconds);
            Assert.Equal(new[] { 10, 43, 45 }, pick.Rungs.Select(r => r.ExposureSeconds));
        }

        [Fact]
        public async Task AComparisonSaturatedAtTheShortestExposureIsDroppedAndTheHostDecides() {
            var frames = new Dictionary<int, (double Host, double Comparison)> { [10] = (0.2, 1.0), [20] = (0.4, 1.0), [30] = (0.6, 1.0) };
            // The comparison star reads 1.0 at every rung, so it is dropped after the shortest
            // rung. The host alone then decides: 0.2 at 10 s leads straight to 30 s at 0.6, under
            // the 0.7 ceiling, and 20 s is never taken.
            var pick = await NightFrontTransitLadder.RunAsync(new[] { 10, 20, 30 }, true, null, null, 0.7, 0.001, 3600, new[] { "C1" },
                (seconds, token) => Task.FromResult(new NightFrontTransitFrame {
                    HostPeak = frames[seconds].Host,
                    ComparisonPeaks = new double?[] { frames[seconds].Comparison },
                    ComparisonFound = new[] { true },
                }), () => false, CancellationToken.None);

            Assert.Equal(30, pick.ChosenSeconds);
            Assert.Equal(new[] { 10, 30 }, pick.Rungs.Select(r => r.ExposureSeconds));
            Assert.Equal(new[] { "C1" }, pick.ComparisonsDropped);
            Assert.True(pick.ComparisonSetShort);
        }

        private static async Task<double?> HostPeak(ImagingMediator imaging, int seconds) {
            // Takes a single snapshot of the requested length through the imaging mediator and
            // measures the host star's peak as a fraction of full scale for the frame's bit depth.
            var exposure = await imaging.CaptureImage(new CaptureSequence(seconds, CaptureSequence.ImageTypes.SNAPSHOT, null, null, 1), CancellationToken.None, null);
            IImageData image = await exposure.ToImageData();
            return NightFrontStarPeak.PeakFraction(image.Data.FlatArray, image.Properties.Width, image.Properties.Height, image.Properties.BitDepth);
        }

        // ---- the exposure memory ------------------------------------------------------------------

        [Fact]
        public void TheExposureIsRememberedPerHostFilterAndBinning() {
            var now = new DateTime(2026, 12, 14, 21, 0, 0, DateTimeKind.Utc);
            // Remember returns true once the value is stored under this profile, host, filter and
            // binning.
            Assert.True(NightFrontTransitExposureMemory.Remember(folder, "profile", "host", "V", 60, now, 1));
            Assert.Equal(60, NightFrontTransitExposureMemory.Recall(folder, "profile", "host", "V", 1));
            // A different filter or a different binning is a separate key, so Recall finds nothing
            // for either.
            Assert.Null(NightFrontTransitExposureMemory.Recall(folder, "profile", "host", "R", 1));
            Assert.Null(NightFrontTransitExposureMemory.Recall(folder, "profile", "host", "V", 2));
            // With no folder, Remember stores nothing and returns false.
            Assert.False(NightFrontTransitExposureMemory.Remember(null, "profile", "host", "V", 60, now, 1));
        }
    }
}
