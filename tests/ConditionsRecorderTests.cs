/*
 * Runs a conditions recorder against real safety and weather mediators whose Info is set by hand,
 * with an injected clock, across three ticks 15 s apart. Between the second and third ticks the
 * safety verdict flips to unsafe. It then reads the JSONL file the recorder writes in the data
 * folder, and checks SaveBeside's copy for a time window that covers the lines and for one that
 * does not.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NINA.Equipment.Mediator;
using RenvaLix.NINA.Nightfront.Import;
using Xunit;

namespace RenvaLix.NINA.Nightfront.Tests {
    public class ConditionsRecorderTests {
        [Fact]
        public void SafetyChangeAndWeatherSampleAreWrittenAndSavedBesideTheNightLog() {
            var folder = Directory.CreateTempSubdirectory("nightfront-conditions").FullName;
            try {
                var safety = new SafetyMonitorMediator();
                safety.Info.Connected = true;
                safety.Info.IsSafe = true;
                var weather = new WeatherDataMediator();
                weather.Info.Connected = true;
                weather.Info.Temperature = 4.567;
                weather.Info.Humidity = 81.4;
                var now = new DateTimeOffset(2026, 12, 14, 22, 0, 0, TimeSpan.FromHours(1));
                var warnings = new List<string>();
                // The delegates supply the folder, a profile id with surrounding spaces, the clock
                // and a warning sink, so the test controls time and can check that no warning was
                // raised.
                var recorder = new NightFrontConditionsRecorder(weather, safety, () => folder, () => " profile-1 ", () => now, warnings.Add);

                recorder.Tick();
                now = now.AddSeconds(15);
                recorder.Tick();
                now = now.AddSeconds(15);
                safety.Info.IsSafe = false;
                recorder.Tick();

                // The expected name carries the night's date and the profile id with its spaces
                // trimmed.
                var file = Path.Combine(folder, "conditions (noon 2026-12-14) profile-1.jsonl");
                // DateParseHandling.None keeps "time" as the written string, so the +01:00 offset
                // is compared exactly rather than being converted.
                var lines = File.ReadAllLines(file).Select(l => JsonConvert.DeserializeObject<JObject>(l, new JsonSerializerSettings { DateParseHandling = DateParseHandling.None })).ToList();
                // The first tick writes an initial safety line and a sample. The middle tick adds
                // nothing. The flip to unsafe writes a safety line and then a sample.
                Assert.Equal(new[] { "safety", "sample", "safety", "sample" }, lines.Select(l => (string)l["type"]));
                Assert.Equal(("2026-12-14T22:00:00+01:00", true, true), ((string)lines[0]["time"], (bool)lines[0]["isSafe"], (bool)lines[0]["initial"]));
                // Readings are rounded when written: 4.567 °C becomes 4.57 and 81.4 % humidity
                // becomes 81.
                Assert.Equal((4.57, 81, true), ((double)lines[1]["temperatureC"], (int)lines[1]["humidityPct"], (bool)lines[1]["isSafe"]));
                // The safety change is stamped 30 s after the start, and it has no "initial" key
                // at all, so the lookup gives null.
                Assert.Equal(("2026-12-14T22:00:30+01:00", false, null), ((string)lines[2]["time"], (bool)lines[2]["isSafe"], lines[2]["initial"]));

                var excerpt = Path.Combine(folder, "night.jsonl");
                // The window runs from one hour before now to now, which covers all four lines.
                // The copy's name replaces the excerpt's .jsonl with .conditions.jsonl.
                var saved = recorder.SaveBeside(excerpt, now.AddHours(-1), now);
                Assert.Equal((Path.Combine(folder, "night.conditions.jsonl"), 4), (saved.Path, saved.Lines));
                Assert.Equal(File.ReadAllText(file), File.ReadAllText(saved.Path));
                // A window that lies wholly after the recorded lines gives a result with a null
                // Path.
                Assert.Null(recorder.SaveBeside(excerpt, now.AddHours(1), now.AddHours(2)).Path);
                Assert.Empty(warnings);
            } finally {
                Directory.Delete(folder, true);
            }
        }
    }
}
