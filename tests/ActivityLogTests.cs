using RenvaLix.NINA.Nightfront.Activity;
using Xunit;

namespace RenvaLix.NINA.Nightfront.Tests {
    public class ActivityLogTests {
        [Fact]
        public void NoticeIsFiledUnderItsNightAndOnlyLinesWithTimeAndTextReadBack() {
            Assert.Equal("NightFront activity (night 2026-12-14).jsonl", NightFrontActivityLog.FileNameFor(new DateTime(2026, 12, 14)));
            Assert.Equal("Slewed to M31", NightFrontActivityText.FromNotification("  NightFront: Slewed to M31 "));

            var line = NightFrontActivityLog.Parse("{\"time\":\"2026-12-14T22:37:00+01:00\",\"kind\":\"flats\",\"text\":\"Flats done\",\"repeats\":2,\"source\":\"newer\"}");
            Assert.Equal((new DateTimeOffset(2026, 12, 14, 22, 37, 0, TimeSpan.FromHours(1)), "Flats done", 2), (line.Time, line.Text, line.Repeats));
            Assert.Equal("newer", (string)line.Extra["source"]);
            Assert.Null(NightFrontActivityLog.Parse("{\"kind\":\"flats\",\"text\":\"Flats done\"}"));
            Assert.Null(NightFrontActivityLog.Parse("{\"time\":\"2026-12-14T22:37:00+01:00\",\"text\":\" \"}"));
            Assert.Null(NightFrontActivityLog.Parse("not json"));
        }
    }
}
