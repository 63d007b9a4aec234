/*
 * Builds an activity view from a one-target plan entry and a flats summary from a mixed list of
 * calibration requirements. It then checks the strings the panel shows: each plan row's window and
 * filter counts, the expand glyph, and the split of flats into queued and done tonight.
 */
using RenvaLix.NINA.Nightfront.Activity;
using RenvaLix.NINA.Nightfront.Import;
using Xunit;

namespace RenvaLix.NINA.Nightfront.Tests {
    public class ActivityPanelTests {
        [Fact]
        public void PanelShowsThePlanTableAndFlatsQueuedAndDoneTonight() {
            var plan = new NightFrontActivityEntryView(new NightFrontActivityEntry {
                Text = "Import: 1 target",
                Targets = new List<NightFrontActivityPlanTarget> {
                    new NightFrontActivityPlanTarget {
                        Name = "M31", End = new DateTimeOffset(2026, 12, 15, 1, 0, 0, TimeSpan.Zero),
                        Filters = { new NightFrontActivityFilterCount { Filter = "H", Planned = 30 }, new NightFrontActivityFilterCount { Filter = "O", Planned = 20 } },
                    },
                },
            });
            // The window is "until" plus the end time as hh:mm, and the filters appear as
            // filter×planned in listed order, separated by spaces.
            Assert.Equal(("M31", "until 01:00", "H×30 O×20"), (plan.Rows[0].Name, plan.Rows[0].Window, plan.Rows[0].Filters));
            plan.IsExpanded = true;
            Assert.Equal("▾", plan.ExpandGlyph);

            var now = new DateTime(2026, 12, 14, 23, 0, 0, DateTimeKind.Local);
            // O is unclaimed and H was claimed five minutes ago, so both are queued. L was
            // finished an hour ago and counts as done tonight. R was finished a day ago and is in
            // neither list. The null entry is skipped without error.
            var flats = NightFrontActivityFlats.From(new[] {
                new NightFrontCalibrationRequirement { Filter = "O", RotationAngle = 90 },
                new NightFrontCalibrationRequirement { Filter = "H", RotationAngle = 90, Gain = 100, Offset = 10, Claimed = true, ClaimedAtUtc = now.ToUniversalTime().AddMinutes(-5) },
                new NightFrontCalibrationRequirement { Filter = "L", Binning = 2, FlatsCompletedDate = now.AddHours(-1) },
                new NightFrontCalibrationRequirement { Filter = "R", FlatsCompletedDate = now.AddDays(-1) },
                null,
            }, now);

            // Each row reads filter · angle to one decimal · binning n×n · gain/offset. Binning
            // that is not set shows as 1×1, and a gain that is not set shows as "gain default".
            Assert.Equal(new[] { "H · 90.0° · 1×1 · gain 100 / offset 10", "O · 90.0° · 1×1 · gain default" }, flats.Queued.Select(r => r.Text));
            // Only the claimed H row gets the shooting status; the unclaimed O row has an empty
            // status.
            Assert.Equal(new[] { NightFrontActivityText.FlatsShooting, "" }, flats.Queued.Select(r => r.Status));
            var done = Assert.Single(flats.DoneTonight);
            // The done row's status is the completion time, 23:00 − 1 h = 22:00.
            Assert.Equal(("L · 0.0° · 2×2 · gain default", "22:00", "✓"), (done.Text, done.Status, done.Glyph));
        }
    }
}
