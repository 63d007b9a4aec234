/*
 * Checks how Save Night's Log cuts an excerpt from the host's log. The night starts at the noon
 * before dusk, and entries are kept by their own timestamps. Unstamped lines follow the entry
 * before them, and a marker ends the cut. The plugin's version and site lines are appended through
 * the logging callback. Each test works in its own temporary folder, which is deleted on dispose.
 */
using NINA.Profile;
using RenvaLix.NINA.Nightfront.Import;
using RenvaLix.NINA.Nightfront.Sequencer;
using Xunit;

namespace RenvaLix.NINA.Nightfront.Tests {
    /// <summary>Save Night's Log: the night's excerpt of the host's log and the rules it is cut by.</summary>
    public class NightLogTests : IDisposable {
        private readonly string folder = Directory.CreateTempSubdirectory("nightfront-nightlog-").FullName;

        public void Dispose() => Directory.Delete(folder, true);

        [Fact]
        public void SavesTheNightFromNoonAsAClosedExcerptWithTheProfileSite() {
            var data = Directory.CreateDirectory(Path.Combine(folder, "data")).FullName;
            var logs = Directory.CreateDirectory(Path.Combine(folder, "logs")).FullName;
            // The profile's site sets the night's dusk and the site line; elevation 519.26 is
            // written as 519.3.
            var profile = new ProfileService();
            ((Profile)profile.ActiveProfile).AstrometrySettings.Latitude = 48.1;
            ((Profile)profile.ActiveProfile).AstrometrySettings.Longitude = 11.5;
            ((Profile)profile.ActiveProfile).AstrometrySettings.Elevation = 519.26;
            // old.log was last written before this night began, so it yields no excerpt.
            var old = Path.Combine(logs, "old.log");
            File.WriteAllLines(old, new[] { "2024-07-20T23:00:00.0000|INFO|an older night" });
            File.SetLastWriteTime(old, new DateTime(2024, 7, 21));
            var current = Path.Combine(logs, "current.log");
            // The banner has no stamp and is kept. The 11:00 entry precedes the night's noon and
            // is dropped. The indented line continues the kept error entry.
            File.WriteAllLines(current, new[] {
                "NINA log banner",
                "2024-07-25T11:00:00.0000|INFO|the morning before",
                "2024-07-25T22:00:00.0000|ERROR|a failure",
                "   at Somewhere.Deep()",
                "2024-07-26T02:00:00.0000|INFO|late light",
            });

            // Called at 03:00, so the night started at the previous noon. The callback writes
            // whatever Save logs into current.log with a 03:00 stamp, so the version and site
            // lines land after the night's own lines. Five seconds bounds the wait for them to
            // appear.
            var saved = NightFrontNightLogExcerpt.Save(data, logs, new DateTime(2024, 7, 26, 3, 0, 0), default,
                NightFrontSiteNear.ReadProfile(profile)?.Site, null,
                line => File.AppendAllLines(current, new[] { "2024-07-26T03:00:00.0000|INFO|NightFront: " + line }),
                TimeSpan.FromSeconds(5),
                NightFrontSiteNear.NightLogSiteLine(NightFrontSiteNear.ReadProfile(profile)),
                "NightFront Save Night's Log plugin version: 1.2.3.4");

            // The excerpt goes to nina-logs under the data folder, named after the source file and
            // the date of the night's start.
            var excerpt = Path.Combine(data, "nina-logs", "current (night 2024-07-25).log");
            Assert.True(saved.Succeeded, saved.Message);
            Assert.False(saved.FlushTimedOut);
            Assert.Equal(new[] { excerpt }, saved.Written);
            Assert.Equal(excerpt, saved.CurrentProcessExcerpt);
            Assert.Equal(new[] {
                "NINA log banner",
                "2024-07-25T22:00:00.0000|ERROR|a failure",
                "   at Somewhere.Deep()",
                "2024-07-26T02:00:00.0000|INFO|late light",
                "2024-07-26T03:00:00.0000|INFO|NightFront: NightFront Save Night's Log plugin version: 1.2.3.4",
                "2024-07-26T03:00:00.0000|INFO|NightFront: NightFront Save Night's Log site: 48.1,11.5,519.3",
            }, File.ReadAllLines(excerpt));
        }

        [Fact]
        public void TheNightBeginsAtTheNoonBeforeDusk() {
            var noon = new DateTime(2024, 7, 25, 12, 0, 0);
            // No site: dusk is 18:00. Before noon and before dusk it is still yesterday's night.
            Assert.Equal(noon.AddDays(-1), NightFrontNightLogExcerpt.NightStart(noon.AddHours(-9)));
            Assert.Equal(noon.AddDays(-1), NightFrontNightLogExcerpt.NightStart(noon.AddHours(5)));
            Assert.Equal(noon, NightFrontNightLogExcerpt.NightStart(noon.AddHours(6)));
            // Munich in July: the sun sets after 21:00, so 20:00 is still the night before.
            var site = new NightFrontSite(48.1, 11.5);
            // A fixed UTC+2 zone places the site's sunset in local time.
            var zone = TimeZoneInfo.CreateCustomTimeZone("CEST", TimeSpan.FromHours(2), "CEST", "CEST");
            // 20:00 local is before sunset and belongs to the previous night; 21:30 is after
            // sunset.
            Assert.Equal(noon.AddDays(-1), NightFrontNightLogExcerpt.NightStart(noon.AddHours(8), site, zone));
            Assert.Equal(noon, NightFrontNightLogExcerpt.NightStart(noon.AddHours(9.5), site, zone));
        }

        [Fact]
        public void TheExcerptKeepsEachEntryByItsOwnStampAndStopsAtTheMarker() {
            // With the night starting at noon, the banner and the 13:00 entry are kept. The 09:00
            // entry is dropped by its own stamp even though it follows a later entry, and its
            // continuation goes with it.
            var log = new StringReader(string.Join("\n",
                "banner",
                "2024-07-25T13:00:00|INFO|kept",
                "2024-07-25T09:00:00|INFO|old, out of order",
                "   its continuation",
                "2024-07-25T14:00:00|INFO|MARK",
                "2024-07-25T15:00:00|INFO|after the marker"));
            var output = new StringWriter();
            // The writer is obtained through a function. kept counts the stamped entries written,
            // and the MARK line ends the cut without being written.
            NightFrontNightLogExcerpt.Excerpt(log, new DateTime(2024, 7, 25, 12, 0, 0), () => output, "MARK",
                default, out var kept, out var sawMarker);
            Assert.Equal(1, kept);
            Assert.True(sawMarker);
            Assert.Equal("banner\n2024-07-25T13:00:00|INFO|kept\n", output.ToString().Replace("\r\n", "\n"));
        }

        [Fact]
        public void SavingRefusesAMissingDataFolderAndAFolderInsideTheLogs() {
            var logs = Directory.CreateDirectory(Path.Combine(folder, "logs")).FullName;
            var now = new DateTime(2024, 7, 26, 3, 0, 0);
            // Three refusals: a missing data folder, a log folder under the data folder that does
            // not exist yet, and that same folder once created, which overlaps where the excerpt
            // would be written.
            var missing = NightFrontNightLogExcerpt.Save(Path.Combine(folder, "nowhere"), logs, now);
            var inside = NightFrontNightLogExcerpt.Save(folder, Path.Combine(folder, "nina-logs"), now);
            Directory.CreateDirectory(Path.Combine(folder, "nina-logs"));
            var overlapping = NightFrontNightLogExcerpt.Save(folder, Path.Combine(folder, "nina-logs"), now);
            Assert.False(missing.Succeeded);
            Assert.Contains("does not exist", missing.Message);
            Assert.Contains("was not found", inside.Message);
            Assert.Contains("overlaps NINA's own log folder", overlapping.Message);
        }

        [Fact]
        public void TheSiteLineNeedsAUsableProfileLocation() {
            var profile = new ProfileService();
            // Without an active profile there is no site, and a profile left at its default
            // location gives no site line.
            Assert.Null(NightFrontSiteNear.ReadProfile(new ProfileService { ActiveProfile = null }));
            Assert.Null(NightFrontSiteNear.NightLogSiteLine(NightFrontSiteNear.ReadProfile(profile)));
            ((Profile)profile.ActiveProfile).AstrometrySettings.Latitude = -33.8;
            ((Profile)profile.ActiveProfile).AstrometrySettings.Elevation = double.NaN;
            // Latitude alone makes the location usable, with longitude left at zero, and the NaN
            // elevation is omitted from the line.
            Assert.Equal("NightFront Save Night's Log site: -33.8,0",
                NightFrontSiteNear.NightLogSiteLine(NightFrontSiteNear.ReadProfile(profile)));
        }
    }
}
