using NINA.Core.Model;
using NINA.Equipment.Mediator;
using NINA.Equipment.Model;
using NINA.Image.Interfaces;
using RenvaLix.NINA.Nightfront.Import;
using Xunit;

namespace RenvaLix.NINA.Nightfront.Tests {
    public class TransitsTests : IDisposable {
        private readonly string folder = Directory.CreateTempSubdirectory("nightfront-transits-").FullName;

        public void Dispose() => Directory.Delete(folder, true);

        // ---- the cooling rules the container and the checks rest on ------------------------------

        [Fact]
        public void CoolingDecisionRestoresOnlyAReadSetpointThatIsNotTheDarks() {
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
            Assert.Null(NightFrontTransitCooling.Resolve(null, status, camera, now, lifetime, -10));

            NightFrontTransitCooling.NoteSetpoint(camera, 0, now, -10);
            Assert.Equal(0, NightFrontTransitCooling.Resolve(null, status, camera, now.AddSeconds(1), lifetime, -10)?.SetPoint);
            // The driver's own reading wins, and a note outlives the command only a few polls.
            var driver = new NightFrontTransitCooling.SetpointReading(true, -10, "driver");
            Assert.Equal(driver, NightFrontTransitCooling.Resolve(driver, status, camera, now.AddSeconds(1), lifetime, -10));
            Assert.Null(NightFrontTransitCooling.Resolve(null, status, camera, now + lifetime, lifetime, -10));
        }

        [Fact]
        public async Task TheSensorWaitEndsAtTheSetPointOrAtTheDeadline() {
            var now = new DateTime(2026, 12, 14, 21, 0, 0, DateTimeKind.Utc);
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
            Assert.Equal(new DateTime(2026, 12, 14, 21, 0, 15, DateTimeKind.Utc), now);

            sensor = 0;
            var late = await NightFrontTransitCooling.AwaitSensorAsync(() => sensor, -10, deadline, () => now, Delay, CancellationToken.None);
            Assert.Equal("the camera's sensor was at -9 °C by the cooling deadline (21:01 UTC), not at the dark set's -10 °C", late);
            Assert.Contains("could not be read", await NightFrontTransitCooling.AwaitSensorAsync(() => null, -10, null, () => now, Delay, CancellationToken.None));
        }

        // ---- the exposure ladder's rules ----------------------------------------------------------

        [Fact]
        public void TheLadderStartsAtTheSeedThenTheMemoryThenTheShortestListed() {
            var ladder = new[] { 10, 20, 60 };
            Assert.Equal(20, NightFrontTransitLadder.ChooseStart(ladder, true, 60, 20, 0.001, 3600).Seconds);
            var (seconds, reason) = NightFrontTransitLadder.ChooseStart(ladder, true, 60, 25, 0.001, 3600);
            Assert.Equal(60, seconds);
            Assert.StartsWith("the reservation's start 25 s is not one of the exposures this rig lists", reason);
            Assert.Equal(10, NightFrontTransitLadder.ChooseStart(ladder, true, 60, null, 0.001, 3600, maxExposureSeconds: 30).Seconds);
        }

        [Fact]
        public async Task WithoutADarkLibraryTheLadderScalesTheHostToJustUnderTheCeiling() {
            var imaging = new ImagingMediator();
            imaging.Stars.Add(new ImagingMediator.Star(100, 100, 1000));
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
            var exposure = await imaging.CaptureImage(new CaptureSequence(seconds, CaptureSequence.ImageTypes.SNAPSHOT, null, null, 1), CancellationToken.None, null);
            IImageData image = await exposure.ToImageData();
            return NightFrontStarPeak.PeakFraction(image.Data.FlatArray, image.Properties.Width, image.Properties.Height, image.Properties.BitDepth);
        }

        // ---- the exposure memory ------------------------------------------------------------------

        [Fact]
        public void TheExposureIsRememberedPerHostFilterAndBinning() {
            var now = new DateTime(2026, 12, 14, 21, 0, 0, DateTimeKind.Utc);
            Assert.True(NightFrontTransitExposureMemory.Remember(folder, "profile", "host", "V", 60, now, 1));
            Assert.Equal(60, NightFrontTransitExposureMemory.Recall(folder, "profile", "host", "V", 1));
            Assert.Null(NightFrontTransitExposureMemory.Recall(folder, "profile", "host", "R", 1));
            Assert.Null(NightFrontTransitExposureMemory.Recall(folder, "profile", "host", "V", 2));
            Assert.False(NightFrontTransitExposureMemory.Remember(null, "profile", "host", "V", 60, now, 1));
        }
    }
}
