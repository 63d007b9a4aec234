/*
 * Exercises the shared data layer against a fresh temp folder per test. It writes calibration
 * metadata by hand, then checks the store's claim, completion, stale claim, held write and
 * collected frame rules, and how config, planner and plan file paths resolve. It also covers the
 * checks asked before the data folder moves, the planner lock shared through the temp folder, the
 * planner runner's exit, timeout and cancellation, and which conditions are written to the live
 * conditions file.
 */
using NINA.Equipment.Equipment.MyWeatherData;
using NINA.Equipment.Interfaces.Mediator;
using NINA.Equipment.Mediator;
using Newtonsoft.Json.Linq;
using RenvaLix.NINA.Nightfront.Import;
using RenvaLix.NINA.Nightfront.Sequencer;
using Xunit;

namespace RenvaLix.NINA.Nightfront.Tests {
    /// <summary>The shared data layer: metadata paths and store, the data folder, the planner lock and runner, the conditions file.</summary>
    public sealed class DataLayerTests : IDisposable {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder and Dispose
        /// removes it.
        /// </summary>
        private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "nf-data-" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose() => Directory.Delete(folder, true);

        private string Live => NightFrontMetadataPaths.GetLiveMetadataPath(folder);

        /// <summary>
        /// The claimed flag is true exactly when a claim time is given, so a claimed requirement
        /// always has a time to judge staleness against.
        /// </summary>
        private static JObject Requirement(Guid id, string filter, DateTime? claimedAtUtc = null) => new JObject {
            ["id"] = id, ["filter"] = filter, ["rotationAngle"] = 0.0, ["dateAdded"] = "2026-01-01T00:00:00Z",
            ["claimed"] = claimedAtUtc.HasValue, ["claimedAtUtc"] = claimedAtUtc,
        };

        /// <summary>
        /// The "appVersion" key is one the store has no field for; one test checks that it survives
        /// a save.
        /// </summary>
        private void WriteLive(params JObject[] requirements) =>
            File.WriteAllText(Live, new JObject { ["appVersion"] = "7", ["calibrationRequirements"] = new JArray(requirements) }.ToString());

        [Fact]
        public void FlatClaimAndItsCompletionSurviveAReload() {
            Guid luminance = Guid.NewGuid(), red = Guid.NewGuid();
            WriteLive(Requirement(luminance, "L"), Requirement(red, "R"));
            var order = new[] { "R", "L" };

            // The file lists L first, but R is claimed because the order argument puts R ahead of
            // L.
            var claimed = NightFrontMetadataStore.ClaimNext(Live, order, 0.0, 360, CancellationToken.None);
            Assert.Equal(red, claimed.Id);
            var reloaded = NightFrontMetadataStore.Load(Live).CalibrationRequirements.Single(r => r.Id == red);
            Assert.True(reloaded.Claimed);
            Assert.NotNull(reloaded.ClaimOwner);
            // A live claim is not offered again.
            Assert.Equal(luminance, NightFrontMetadataStore.PeekNext(Live, order, null, 360).Id);

            // Completion sets the date and also clears the claim.
            NightFrontMetadataStore.MarkCompleted(Live, red, CancellationToken.None);
            var done = NightFrontMetadataStore.Load(Live).CalibrationRequirements.Single(r => r.Id == red);
            Assert.NotNull(done.FlatsCompletedDate);
            Assert.False(done.Claimed);
            // Keys the store does not name are written back.
            Assert.Equal("7", (string)JObject.Parse(File.ReadAllText(Live))["appVersion"]);
        }

        [Fact]
        public void ClaimFromBeforeTonightIsStaleAndOfferedAgain() {
            // This uses the real clock, because staleness is judged against the start of the
            // observing night that contains now.
            var now = DateTime.Now;
            var nightStart = NightFrontMetadataPaths.ObservingNight(now).StartUtc;
            Guid stale = Guid.NewGuid(), live = Guid.NewGuid();
            WriteLive(Requirement(stale, "L", nightStart.AddHours(-1)), Requirement(live, "R", nightStart.AddMinutes(1)));

            var requirements = NightFrontMetadataStore.Load(Live).CalibrationRequirements;
            Assert.True(NightFrontMetadataStore.IsStaleClaim(requirements.Single(r => r.Id == stale), now));
            Assert.False(NightFrontMetadataStore.IsStaleClaim(requirements.Single(r => r.Id == live), now));
            // R is first in the order but holds a live claim, so the stale L claim is the one
            // offered.
            Assert.Equal(stale, NightFrontMetadataStore.PeekNext(Live, new[] { "R", "L" }, null, 360).Id);
        }

        [Fact]
        public void MissingOrCorruptMetadataFileAndAHeldCompletion() {
            // With no file, path resolution gives null plus a problem naming the expected file,
            // while Load gives an empty list rather than throwing.
            Assert.Null(NightFrontMetadataPaths.ResolveExistingMetadataPath(folder, out var problem));
            Assert.Contains("calibration.metadata.json", problem);
            Assert.Empty(NightFrontMetadataStore.Load(Live).CalibrationRequirements);

            File.WriteAllText(Live, "{ not json");
            Assert.ThrowsAny<Exception>(() => NightFrontMetadataStore.Load(Live));
            // The same corrupt file that makes Load throw is reported by PeekQuietly as LoadFailed
            // instead.
            Assert.True(NightFrontMetadataStore.PeekQuietly(Live).LoadFailed);

            // The completion cannot be written; it is held, and the flats halt until a write succeeds.
            var id = Guid.NewGuid();
            Assert.Throws<OperationCanceledException>(() => NightFrontMetadataStore.MarkCompleted(Live, id, new CancellationToken(true)));
            Assert.NotNull(NightFrontMetadataStore.FlatsHaltedByWriteFailure(Live, DateTime.Now));

            // A valid file that holds the same id lets the held completion be written; once
            // flushed, the halt clears.
            WriteLive(Requirement(id, "L", DateTime.UtcNow));
            NightFrontMetadataStore.FlushPendingOutcomes(Live);
            Assert.Null(NightFrontMetadataStore.FlatsHaltedByWriteFailure(Live, DateTime.Now));
            Assert.NotNull(NightFrontMetadataStore.Load(Live).CalibrationRequirements.Single().FlatsCompletedDate);
        }

        [Fact]
        public void CollectedFramesAreHeldAgainstTheConfigUntilTheAcceptedCountMoves() {
            var config = Path.Combine(folder, "config.json");
            File.WriteAllText(config, """{ "targets": [ { "name": "M 31", "filters": [ { "type": "L", "exposureSeconds": 300, "planned": 36000 } ] } ] }""");
            Guid runA = Guid.NewGuid(), runB = Guid.NewGuid();
            NightFrontCollectedRecord Frames(int count) => new NightFrontCollectedRecord { Filter = "L", ExposureSeconds = 300, Count = count };
            // A run's later count replaces its earlier one; another run's count stands beside it.
            Assert.True(NightFrontMetadataStore.UpsertCollectedFrames(Live, runA, "M 31", "2020-01-01", new[] { Frames(3) }, null));
            Assert.True(NightFrontMetadataStore.UpsertCollectedFrames(Live, runA, "M 31", "2020-01-01", new[] { Frames(5) }, null));
            Assert.True(NightFrontMetadataStore.UpsertCollectedFrames(Live, runB, "M 31", "2020-01-01", new[] { Frames(2) }, null));
            Assert.Equal(7 * 300, NightFrontConfigTargetReader.TryRead(config, Live).Single().Filters.Single().CollectedSeconds);

            var targets = new NightFrontLedgerTargets(new[] { new NightFrontLedgerTarget("M 31", null) });
            var reviewed = new Dictionary<string, DateTime>();
            // The first accepted count seen becomes the baseline; a changed one clears the frames it took in.
            Assert.Equal(2, NightFrontMetadataStore.ReconcileAgainstAccepted(Live, new Dictionary<(string, string), int> { [("M 31", "L")] = 0 }, reviewed, DateTime.Now, targets).Count);
            // The accepted count moves from 0 to 7, so the collected records are cleared, nothing
            // is returned and the baseline becomes 7.
            Assert.Empty(NightFrontMetadataStore.ReconcileAgainstAccepted(Live, new Dictionary<(string, string), int> { [("M 31", "L")] = 7 }, reviewed, DateTime.Now, targets));
            var ledger = NightFrontMetadataStore.Load(Live);
            Assert.Empty(ledger.CollectedFrames);
            Assert.Equal(7, ledger.AcceptedBaseline.Single().Accepted);
        }

        [Fact]
        public void ConfigIsTheSettingOrTheExportSnapshotAndTheStrictFormRefuses() {
            var snapshot = Path.Combine(folder, "session-config.json");
            File.WriteAllText(snapshot, """{ "targets": [ { "name": "M 42" } ] }""");
            var missing = Path.Combine(folder, "gone.json");

            // The named config is missing, so the lenient form falls back to session-config.json
            // in the data folder. The strict form gives null for a missing named path. An empty
            // setting still falls back to the snapshot even in strict form.
            Assert.Equal(snapshot, NightFrontMetadataPaths.ResolveConfigPath(missing, folder));
            Assert.Null(NightFrontMetadataPaths.ResolveConfigPath(missing, folder, true));
            var configPath = NightFrontMetadataPaths.ResolveConfigPath("", folder, true);
            Assert.Equal(snapshot, configPath);
            // The callers read the resolved config's targets without a ledger.
            Assert.Equal("M 42", NightFrontConfigTargetReader.TryRead(configPath).Single().Name);
            // A hand-edited number or flag that is not one reads as absent, not as a failed read.
            File.WriteAllText(snapshot, """{ "targets": [ { "name": "M 42", "enabled": "yes", "filters": [ { "type": "L", "gain": "high", "accepted": "many" } ] } ] }""");
            // "yes" is not a JSON boolean, so enabled counts as absent and reads as true; "high"
            // is not a number, so gain reads as 0.
            var edited = NightFrontConfigTargetReader.TryRead(snapshot).Single();
            Assert.True(edited.Enabled);
            Assert.Equal(0, edited.Filters.Single().Gain);

            // The planner: the setting when it names one, else the one beside the plug-in assembly.
            Assert.Equal(PlannerStandIn.Path, NightFrontMetadataPaths.ResolveCliPath(PlannerStandIn.Path, Path.Combine(folder, "plugin.dll")));
            Assert.Null(NightFrontMetadataPaths.ResolveCliPath("", Path.Combine(folder, "plugin.dll")));
            File.WriteAllText(NightFrontMetadataPaths.CoLocatedCliPath(Path.Combine(folder, "plugin.dll")), "");
            Assert.Equal(folder, Path.GetDirectoryName(NightFrontMetadataPaths.ResolveCliPath(missing, Path.Combine(folder, "plugin.dll"))));
        }

        [Fact]
        public void TonightsPlanFileIsFoundAmongItsSideFiles() {
            // At 22:00 UTC on 10 March the folder holds tonight's plan, its authorship and result
            // side files, and the previous night's plan. Only the dated plan for tonight is
            // picked.
            var nowUtc = new DateTime(2026, 3, 10, 22, 0, 0, DateTimeKind.Utc);
            var tonight = NightFrontSiteNight.At(nowUtc, TimeZoneInfo.Utc);
            var zone = new NightFrontSiteNight.Zone(TimeZoneInfo.Utc, "UTC", FromSite: true);
            var plan = Path.Combine(folder, "TargetsForTonight_2026-03-10.json");
            File.WriteAllText(plan, """{ "items": [ { "NightFrontTimeUtc": "2026-03-10T20:00:00Z", "NightFrontUntilUtc": "2026-03-11T04:00:00Z" } ] }""");
            File.WriteAllText(NightFrontMetadataPaths.GetPlanAuthorshipPath(plan), "{}");
            File.WriteAllText(NightFrontMetadataPaths.GetCliResultPath(plan), "{}");
            File.WriteAllText(Path.Combine(folder, "TargetsForTonight_2026-03-09.json"), "{}");

            Assert.Equal(plan, NightFrontMetadataPaths.FindTonightsPlanFile(folder, tonight, zone, nowUtc));
            // The plan's items cover 20:00 to 04:00 UTC. 22:00 is inside that span, so the
            // distance is zero; 05:00 is one hour past its end.
            Assert.Equal(TimeSpan.Zero, NightFrontMetadataPaths.DistanceFromNow(plan, nowUtc));
            Assert.Equal(TimeSpan.FromHours(1), NightFrontMetadataPaths.DistanceFromNow(plan, nowUtc.AddHours(7)));
            // A plan named for the night before gets a reason string, and tonight's own name gets
            // null.
            Assert.NotNull(NightFrontMetadataPaths.WhyNotTonightsPlanName(folder, "TargetsForTonight_2026-03-09.json", tonight, zone));
            Assert.Null(NightFrontMetadataPaths.WhyNotTonightsPlanName(folder, Path.GetFileName(plan), tonight, zone));
        }

        [Fact]
        public void MovingTheDataFolderAwayFromItsLedgerIsAsked() {
            string withLedger = Directory.CreateDirectory(Path.Combine(folder, "a")).FullName, empty = Directory.CreateDirectory(Path.Combine(folder, "b")).FullName;
            File.WriteAllText(NightFrontMetadataPaths.GetLiveMetadataPath(withLedger), "{}");
            var config = Path.Combine(withLedger, "night.json");
            File.WriteAllText(config, """{ "targets": [] }""");
            File.WriteAllText(Path.Combine(withLedger, "session-config.json"), """{ "targets": [] }""");

            // An empty folder setting resolves to the config's own folder; a setting that names a
            // folder is kept.
            Assert.Equal(withLedger, NightFrontDataFolderConsistency.EffectiveDataFolder("", config));
            Assert.Equal(empty, NightFrontDataFolderConsistency.EffectiveDataFolder(empty, config));
            // Leaving a folder that holds a ledger is asked, even when the new setting is null.
            // Leaving the empty folder is not asked, and a trailing separator counts as the same
            // folder.
            Assert.NotNull(NightFrontDataFolderConsistency.FolderChangeQuestion(withLedger, empty));
            Assert.NotNull(NightFrontDataFolderConsistency.FolderChangeQuestion(withLedger, null));
            Assert.Null(NightFrontDataFolderConsistency.FolderChangeQuestion(empty, withLedger));
            Assert.Null(NightFrontDataFolderConsistency.FolderChangeQuestion(withLedger, withLedger + Path.DirectorySeparatorChar));

            // Choosing a config in another folder while the ledger lives elsewhere is asked, with
            // No as the default answer.
            Assert.NotNull(NightFrontDataFolderConsistency.ConfigPickQuestion(Path.Combine(empty, "x.json"), withLedger, out var defaultNo));
            Assert.True(defaultNo);
            // Only night.json is offered. The ledger file and session-config.json in the same
            // folder are left out.
            var configs = NightFrontDataFolderConsistency.FindConfigsIn(withLedger);
            Assert.Equal(new[] { config }, configs);
            var offer = NightFrontDataFolderConsistency.FolderPickConfigOffer(withLedger, null, configs);
            Assert.Equal(config, offer.OfferedConfig);
            Assert.True(offer.DefaultYes);
        }

        [Fact]
        public void PlannerLockIsRefusedWhileAnotherHolderHasIt() {
            // The lock file lives in the temp folder, shared with every other run: waits are generous.
            using (var first = NightFrontCliLock.TryAcquire(TimeSpan.FromSeconds(10), CancellationToken.None)) {
                Assert.True(first.Acquired);
                // A second holder cannot get the lock within 300 ms while the first still holds
                // it.
                using var second = NightFrontCliLock.TryAcquire(TimeSpan.FromMilliseconds(300), CancellationToken.None);
                Assert.False(second.Acquired);
                // An already-canceled token makes TryAcquire throw rather than return a result
                // that was not acquired.
                Assert.Throws<OperationCanceledException>(() => NightFrontCliLock.TryAcquire(TimeSpan.FromSeconds(5), new CancellationToken(true)));
            }
            // Disposing the first holder at the end of the using block releases the lock again.
            using var afterRelease = NightFrontCliLock.TryAcquire(TimeSpan.FromSeconds(10), CancellationToken.None);
            Assert.True(afterRelease.Acquired);
        }

        [Fact]
        public async Task PlannerRunReportsItsExitAndOutputAndIsStoppedAtItsTimeout() {
            var (exit, _, error) = await NightFrontCliRunner.RunAsync(PlannerStandIn.Path, new List<string> { "no-such-command" }, 30, CancellationToken.None);
            Assert.Equal(2, exit);
            Assert.Contains("usage", error);

            string shell = OperatingSystem.IsWindows() ? "powershell" : "/bin/sh";
            var sleep = new List<string> { "-c", OperatingSystem.IsWindows() ? "Start-Sleep 20" : "sleep 20" };
            var started = DateTime.UtcNow;
            (exit, _, error) = await NightFrontCliRunner.RunAsync(shell, sleep, 1, CancellationToken.None);
            // A timeout gives exit code −1 and an error naming the limit in seconds, rather than
            // throwing.
            Assert.Equal(-1, exit);
            Assert.Contains("did not finish within 1s", error);
            using var cancel = new CancellationTokenSource(TimeSpan.FromMilliseconds(200));
            // Cancellation throws instead. The elapsed time check shows that neither the timed-out
            // run nor the canceled 20 s sleep ran to its end.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => NightFrontCliRunner.RunAsync(shell, sleep, 30, cancel.Token));
            Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(15));
        }

        [Fact]
        public void ConditionsFileHoldsOnlyConnectedReadings() {
            var weather = new WeatherDataMediator();
            var safety = new SafetyMonitorMediator();
            safety.Info.Connected = true;
            safety.Info.IsSafe = true;
            weather.Info.WindSpeed = 5;
            var now = new DateTime(2026, 3, 10, 22, 0, 0, DateTimeKind.Utc);

            // A disconnected weather device gives no readings; the safety monitor's verdict alone still counts.
            Assert.Null(NightFrontConditionsCapture.CaptureWeatherOnly((IWeatherDataMediator)weather, now).WindSpeedKmh);
            // The weather device is not connected, so its wind speed of 5 is ignored, but the
            // connected safety monitor still makes the capture worth writing.
            var conditions = NightFrontConditionsCapture.Capture(weather, safety, null, now);
            Assert.Equal(Path.Combine(folder, "live_conditions.json"), NightFrontConditionsCapture.WriteOrNone(folder, conditions));

            weather.Info.Connected = true;
            conditions = NightFrontConditionsCapture.Capture(weather, null, null, now);
            // Once the device is connected, its wind speed of 5 is written in km/h: 5 × 3.6 = 18.
            Assert.Equal(18, conditions.WindSpeedKmh);
            Assert.Equal(new DateTimeOffset(now).ToUnixTimeSeconds(), conditions.AsOfEpochSec);
            var written = JObject.Parse(File.ReadAllText(NightFrontConditionsCapture.WriteOrNone(folder, conditions)));
            // With no safety monitor, only the timestamp and wind speed are written; fields
            // without a reading are left out.
            Assert.Equal(new[] { "asOfEpochSec", "windSpeedKmh" }, written.Properties().Select(p => p.Name));

            // A capture with no readings, or a folder that does not exist, gives "none" instead of
            // a path.
            Assert.Equal("none", NightFrontConditionsCapture.WriteOrNone(folder, NightFrontConditionsCapture.CaptureWeatherOnly(new WeatherDataInfo(), now)));
            Assert.Equal("none", NightFrontConditionsCapture.WriteOrNone(Path.Combine(folder, "missing"), conditions));
        }
    }
}
