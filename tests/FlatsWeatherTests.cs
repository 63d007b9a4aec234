/*
 * Tests the calibration loop conditions and the weather trigger rules against files and devices
 * the test sets up. WriteRequirements rewrites the calibration metadata file in the test folder,
 * so each Check reads whatever requirements were written last. Rotator profiles and mediators
 * decide which angles can be shot. The wind tests feed readings through SustainedSide and Decide,
 * and the hold tests check which containers hold a crossing and that the Tracker logs it and
 * releases it once.
 */
using NINA.Core.Utility;
using NINA.Equipment.Mediator;
using NINA.Profile;
using NINA.Sequencer.Container;
using RenvaLix.NINA.Nightfront.Import;
using RenvaLix.NINA.Nightfront.Properties;
using RenvaLix.NINA.Nightfront.Sequencer;
using Xunit;
using Crossing = RenvaLix.NINA.Nightfront.Sequencer.NightFrontWeatherTriggerBase.CrossingDirection;

namespace RenvaLix.NINA.Nightfront.Tests {
    /// <summary>
    /// While Flats Remain and While Same Rotation over the flats queue in the data folder, and the
    /// Wind Speed Trigger's crossings and holds.
    /// </summary>
    [Collection("NightFront settings")]
    public class FlatsWeatherTests : DataFolderTests {
        public FlatsWeatherTests() : base("nightfront-flatsweather-") { }

        /// <summary>
        /// Overwrites the whole file on each call, using camelCase property names; Done sets
        /// FlatsCompletedDate, and the tests treat such a requirement as finished.
        /// </summary>
        private string WriteRequirements(params (string Filter, double Angle, bool Done)[] requirements) {
            var livePath = Path.Combine(folder, "calibration.metadata.json");
            var metadata = new NightFrontMetadataStore.LiveMetadata();
            foreach (var (filter, angle, done) in requirements) {
                metadata.CalibrationRequirements.Add(new NightFrontCalibrationRequirement {
                    Id = Guid.NewGuid(), Filter = filter, RotationAngle = angle, DateAdded = DateTime.UtcNow,
                    FlatsCompletedDate = done ? DateTime.UtcNow : null,
                });
            }
            File.WriteAllText(livePath, Newtonsoft.Json.JsonConvert.SerializeObject(metadata, new Newtonsoft.Json.JsonSerializerSettings {
                ContractResolver = new Newtonsoft.Json.Serialization.DefaultContractResolver {
                    NamingStrategy = new Newtonsoft.Json.Serialization.CamelCaseNamingStrategy(),
                },
            }));
            return livePath;
        }

        /// <summary>
        /// Only the rotator Id of a fresh profile is set; the tests vary this alone to choose
        /// between no rotator, the manual rotator and another driver.
        /// </summary>
        private static ProfileService ProfileWithRotator(string id) {
            var profile = new ProfileService();
            ((Profile)profile.ActiveProfile).RotatorSettings.Id = id;
            return profile;
        }

        [Fact]
        public void FlatsRemainWhileARequirementIsOutstanding() {
            var condition = new NightFrontWhileCalibrationRemainsCondition(ProfileWithRotator("ASCOM.Rotator"), new RotatorMediator());
            // With no metadata file written yet in this test, nothing is outstanding.
            Assert.False(condition.Check(null, null));
            WriteRequirements(("L", 90, false), ("R", 0, true));
            // One outstanding requirement at 90° is enough, even beside a finished one.
            Assert.True(condition.Check(null, null));
            WriteRequirements(("L", 90, true));
            Assert.False(condition.Check(null, null));
        }

        [Fact]
        public void AFixedRigStopsAndSaysWhyTheOtherAnglesWait() {
            WriteRequirements(("L", 137, false));
            var noRotator = new NightFrontWhileCalibrationRemainsCondition(ProfileWithRotator("No_Device"), null);
            // With no rotator only 0° can be shot, so the 137° requirement stops the loop and the
            // reason is logged.
            Assert.False(noRotator.Check(null, null));
            Assert.Contains(Logger.Lines, line => line.Contains(
                "no rotator is chosen in the active profile, so flats are shot only for requirements at 0°. Requirements recorded at 137°"));

            var rotator = new RotatorMediator();
            var manual = new NightFrontWhileCalibrationRemainsCondition(ProfileWithRotator("Manual Rotator"), rotator);
            Assert.False(manual.Check(null, null));
            Assert.Contains(Logger.Lines, line => line.Contains("NINA's Manual Rotator is chosen in the active profile but not connected"));
            rotator.Info.Connected = true;
            rotator.Info.MechanicalPosition = 12;
            Assert.False(manual.Check(null, null));
            Assert.Contains(Logger.Lines, line => line.Contains(
                "the manual rotator is at 12°, so flats are shot only for requirements at 12°. Requirements recorded at 137°"));
            // 137.4° counts as the same angle as the recorded 137°, so the manual rotator may now
            // shoot it.
            rotator.Info.MechanicalPosition = 137.4f;
            Assert.True(manual.Check(null, null));
        }

        [Fact]
        public void SameRotationLoopsUntilTheNextRequirementTurns() {
            var condition = new NightFrontWhileSameRotationCondition(ProfileWithRotator("ASCOM.Rotator"), new RotatorMediator());
            WriteRequirements(("L", 0, false), ("L", 90, false));
            // Both checks pass while the first outstanding requirement, at 0°, is unchanged.
            Assert.True(condition.Check(null, null));
            Assert.True(condition.Check(null, null));
            WriteRequirements(("L", 0, true), ("L", 90, false));
            // Once 0° is finished the next requirement turns to 90°, which ends this loop;
            // ResetProgress lets the condition start again at 90°.
            Assert.False(condition.Check(null, null));
            condition.ResetProgress();
            Assert.True(condition.Check(null, null));
        }

        [Fact]
        public void AnglesCompareOnTheRotatorsRange() {
            var profile = ProfileWithRotator("ASCOM.Rotator");
            Assert.Equal(360, NightFrontRotatorAngles.RangeSpanDegrees(profile));
            // 359.6° and 0.3° are 0.7° apart across the wrap, close enough to match, while 0° and
            // 1° are not.
            Assert.True(NightFrontRotatorAngles.SameAngle(359.6, 0.3, 360));
            Assert.False(NightFrontRotatorAngles.SameAngle(0, 1, 360));
            Assert.False(NightFrontRotatorAngles.SameAngle(10, 190, 360));
            ((Profile)profile.ActiveProfile).RotatorSettings.RangeType = global::NINA.Core.Enum.RotatorRangeTypeEnum.HALF;
            Assert.Equal(180, NightFrontRotatorAngles.RangeSpanDegrees(profile));
            // On the half range, 10° and 190° are 180° apart, one full span, so they match.
            Assert.True(NightFrontRotatorAngles.SameAngle(10, 190, 180));
        }

        // --- Wind Speed Trigger

        private sealed class WindReader : NightFrontWindSpeedTrigger {
            public WindReader(WeatherDataMediator weather) : base(weather) { }
            /// <summary>
            /// Exposes the protected ReadValue by capturing a weather-only snapshot from the
            /// mediator at the local time.
            /// </summary>
            public double? Read() => ReadValue(NightFrontConditionsCapture.CaptureWeatherOnly(WeatherDataMediator, DateTime.Now));
        }

        [Fact]
        public void WindCrossingTheThresholdRunsEachSetOnce() {
            var weather = new WeatherDataMediator();
            // A dwell of zero lets each reading settle the side at once.
            var wind = new WindReader(weather) { MinimumDwellMinutes = 0 };
            // Before the weather device connects, the trigger has no value.
            Assert.Null(wind.Read());
            weather.Info.Connected = true;
            var side = new NightFrontWeatherTriggerBase.SustainedSide();
            var start = new DateTime(2026, 3, 10, 22, 0, 0, DateTimeKind.Utc);
            bool? wasAbove = null;
            var fired = new List<Crossing?>();
            // m/s as the device reports them: 3.6 km/h each, against 20 km/h.
            foreach (var (metresPerSecond, minute) in new[] { (3.0, 0), (5.0, 5), (6.0, 10), (5.4, 15), (2.0, 20) }) {
                weather.Info.WindSpeed = metresPerSecond;
                bool above = wind.Read() >= wind.Threshold;
                bool settled = side.Observe(above, start.AddMinutes(minute), TimeSpan.Zero);
                // Decide sees the previous settled side through wasAbove, which starts null, so
                // the first reading only sets the side; the minute is passed as the elapsed time.
                fired.Add(NightFrontWeatherTriggerBase.Decide(settled, wasAbove, TimeSpan.FromMinutes(minute), NightFrontWeatherTriggerBase.LiveDataHorizon, wind.RearmingDirection));
                wasAbove = settled;
            }
            // 10.8 km/h sets the side, 18 stays below, 21.6 rises, 19.4 km/h rounds to 19 and drops.
            Assert.Equal(new Crossing?[] { null, null, Crossing.Above, Crossing.Below, null }, fired);
        }

        [Fact]
        public void CrossingRulesRearmAboveAndWaitOutTheDwell() {
            var horizon = NightFrontWeatherTriggerBase.LiveDataHorizon;
            // Staying above for the full live-data horizon fires Above again, since Above is the
            // rearming direction. One minute short fires nothing, and staying below never rearms.
            Assert.Equal(Crossing.Above, NightFrontWeatherTriggerBase.Decide(true, true, horizon, horizon, Crossing.Above));
            Assert.Null(NightFrontWeatherTriggerBase.Decide(true, true, horizon.Add(TimeSpan.FromMinutes(-1)), horizon, Crossing.Above));
            Assert.Null(NightFrontWeatherTriggerBase.Decide(false, false, horizon.Add(horizon), horizon, Crossing.Above));
            var side = new NightFrontWeatherTriggerBase.SustainedSide();
            var t = new DateTime(2026, 3, 10, 21, 0, 0, DateTimeKind.Utc);
            var dwell = TimeSpan.FromMinutes(10);
            // With a ten-minute dwell, the rise at minute 1 would settle at 11, but the dip at 7
            // resets it, and the rise at 8 settles only at 18.
            Assert.False(side.Observe(false, t, dwell));
            Assert.False(side.Observe(true, t.AddMinutes(1), dwell));
            Assert.True(side.IsConfirming);
            Assert.False(side.Observe(false, t.AddMinutes(7), dwell));
            Assert.False(side.Observe(true, t.AddMinutes(8), dwell));
            Assert.True(side.Observe(true, t.AddMinutes(18), dwell));
        }

        [Fact]
        public void ACrossingDuringATransitIsHeldAndActsOnceAfter() {
            // The transit container is built with all eight dependencies null; only its nesting is
            // used here.
            var transit = new NightFrontTransitContainer(null, null, null, null, null, null, null, null);
            var exposure = new SequentialContainer();
            transit.Add(exposure);
            // An exposure inside the transit holds a crossing whether it is passed as the first or
            // the second argument; a plain container holds nothing.
            Assert.Equal("transit", NightFrontWeatherHold.HoldingFor(null, exposure));
            Assert.Equal("transit", NightFrontWeatherHold.HoldingFor(exposure, null));
            Assert.Null(NightFrontWeatherHold.HoldingFor(null, new SequentialContainer()));
            var comet = new SequentialContainer();
            var cometExposure = new SequentialContainer();
            comet.Add(cometExposure);
            // Marking a plain container as moving makes its children report comet.
            NightFrontWeatherHold.MarkMoving(comet, NightFrontWeatherHold.MovingKindFor(1));
            Assert.Equal("comet", NightFrontWeatherHold.HoldingFor(null, cometExposure));

            var hold = new NightFrontWeatherHold.Tracker();
            hold.Hold("Wind Speed Trigger", "wind", "transit", "Above", () => "the above-threshold instructions");
            // Holding the same crossing twice logs it only once.
            hold.Hold("Wind Speed Trigger", "wind", "transit", "Above", () => "the above-threshold instructions");
            Assert.Equal("transit", hold.HeldFor);
            Assert.Single(Logger.Lines, line => line.Contains("wind: holding the above-threshold instructions while a transit container runs"));
            // Ending without a reading clears HeldFor but keeps the held crossing. The first
            // Release returns the container kind it waited for and the second returns null, so it
            // acts once.
            hold.EndWithoutReading();
            Assert.Null(hold.HeldFor);
            Assert.Equal("transit", hold.Release("Wind Speed Trigger", "wind", fires: true));
            Assert.Null(hold.Release("Wind Speed Trigger", "wind", fires: true));
        }
    }
}
