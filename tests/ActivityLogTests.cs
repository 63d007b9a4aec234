/*
 * Checks the activity log's per-night file name, the trimming of notification text and the parsing
 * of one JSON line, then calls the log's private merge, serialize and read steps through
 * reflection, the way the writer and tonight's load use them. A night over the cap should come
 * back as the cap's worth of entries plus one cap notice. The extra strings passed to the merge
 * should come back in the read result's Unread list.
 */
using System.Collections;
using System.Reflection;
using RenvaLix.NINA.Nightfront.Activity;
using Xunit;

namespace RenvaLix.NINA.Nightfront.Tests {
    public class ActivityLogTests {
        [Fact]
        public void NoticeIsFiledUnderItsNightAndOnlyLinesWithTimeAndTextReadBack() {
            Assert.Equal("NightFront activity (night 2026-12-14).jsonl", NightFrontActivityLog.FileNameFor(new DateTime(2026, 12, 14)));
            Assert.Equal("Slewed to M31", NightFrontActivityText.FromNotification("  NightFront: Slewed to M31 "));

            // The unknown "source" key is not dropped; Parse keeps it in Extra beside the known
            // fields.
            var line = NightFrontActivityLog.Parse("{\"time\":\"2026-12-14T22:37:00+01:00\",\"kind\":\"flats\",\"text\":\"Flats done\",\"repeats\":2,\"source\":\"newer\"}");
            Assert.Equal((new DateTimeOffset(2026, 12, 14, 22, 37, 0, TimeSpan.FromHours(1)), "Flats done", 2), (line.Time, line.Text, line.Repeats));
            Assert.Equal("newer", (string)line.Extra["source"]);
            // A line with no time, a line whose text is only whitespace, and text that is not JSON
            // all parse to null rather than to a partial entry.
            Assert.Null(NightFrontActivityLog.Parse("{\"kind\":\"flats\",\"text\":\"Flats done\"}"));
            Assert.Null(NightFrontActivityLog.Parse("{\"time\":\"2026-12-14T22:37:00+01:00\",\"text\":\" \"}"));
            Assert.Null(NightFrontActivityLog.Parse("not json"));
        }

        [Fact]
        public void ANightPastTheCapKeepsAThousandEntriesAndOneNoticeAndReadsBackFromItsFile() {
            // The log's own merge, save and read, as the writer and tonight's load run them.
            const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Static;
            var log = typeof(NightFrontActivityLog);
            var night = new DateTime(2026, 12, 14);
            // NightBuffer is a private nested type, so it is built through Activator with the
            // night date. Entry 0 is put into it before the merge.
            var buffer = Activator.CreateInstance(log.GetNestedType("NightBuffer", BindingFlags.NonPublic), night);
            var start = new DateTimeOffset(2026, 12, 14, 21, 0, 0, TimeSpan.Zero);
            var recorded = Enumerable.Range(0, 1005)
                .Select(i => new NightFrontActivityEntry { Time = start.AddSeconds(i), Kind = "plan", Level = "info", Text = $"Entry {i}" })
                .ToList();
            ((IList)buffer.GetType().GetProperty("Entries").GetValue(buffer)).Add(new NightFrontActivityEntryView(recorded[0]));
            // The 1005 recorded entries include entry 0, which the buffer already holds. If the
            // merge stored it twice, entries[999] would be "Entry 998". The asserts expect "Entry
            // 999", so it is taken in once.
            log.GetMethod("MergeInto", Private).Invoke(null, [buffer, recorded, new List<string> { "{\"newer\":1}" }]);

            var path = Path.Combine(Directory.CreateTempSubdirectory("nightfront-activity-").FullName, NightFrontActivityLog.FileNameFor(night));
            File.WriteAllText(path, (string)log.GetMethod("SerializeUnlocked", Private).Invoke(null, [buffer]));
            var read = log.GetMethod("ReadFile", Private).Invoke(null, [path]);
            var entries = (List<NightFrontActivityEntry>)read.GetType().GetProperty("Entries").GetValue(read);
            // The temp folder can be deleted here because ReadFile has already returned the parsed
            // entries.
            Directory.Delete(Path.GetDirectoryName(path), true);

            Assert.Equal(1001, entries.Count);
            Assert.Equal(("Entry 0", start), (entries[0].Text, entries[0].Time));
            Assert.Equal("Entry 999", entries[999].Text);
            // With entries 0 to 999 kept (1000 = MaxEntriesPerNight), the notice carries the time
            // of the first entry over the cap, start + 1000 s.
            Assert.Equal((NightFrontActivityText.CapReached(NightFrontActivityLog.MaxEntriesPerNight), start.AddSeconds(1000)), (entries[1000].Text, entries[1000].Time));
            Assert.Equal(["{\"newer\":1}"], (List<string>)read.GetType().GetProperty("Unread").GetValue(read));
        }
    }
}
