/*
 * Tests the while-work-remains condition in two ways. Evaluate reads the config path from settings
 * and the collected-frames ledger in the temporary data folder. Decide and TemplateNote are called
 * directly on in-memory target lists. The first test rewrites the ledger between evaluations to
 * show that collected frames are subtracted from planned time. The second walks through unread,
 * empty, excluded, window-ended and template-based target lists.
 */
using RenvaLix.NINA.Nightfront.Import;
using RenvaLix.NINA.Nightfront.Properties;
using RenvaLix.NINA.Nightfront.Sequencer;
using Xunit;

namespace RenvaLix.NINA.Nightfront.Tests {
    /// <summary>While Work Remains over a config and the collected-frames ledger in the data folder.</summary>
    [Collection("NightFront settings")]
    public class WorkRemainsTests : DataFolderTests {
        public WorkRemainsTests() : base("nightfront-workremains-") { }

        [Fact]
        public void WorkRemainsWhileATargetStillNeedsTimeNetOfTheLedger() {
            var now = new DateTime(2026, 3, 10, 23, 0, 0);
            string config = Path.Combine(folder, "config.json");
            File.WriteAllText(config, """
                { "targets": [
                  { "name": "M 31", "filters": [ { "type": "L", "exposureSeconds": 300, "planned": 12, "accepted": 12 } ] },
                  { "name": "M 33", "filters": [ { "type": "L", "exposureSeconds": 300, "planned": 24, "accepted": 0 } ] }
                ] }
                """);
            Settings.Default.NightFrontConfigPath = config;
            // With all 24 planned M 33 frames recorded and M 31's 12 planned already accepted, no
            // time is left, so the loop stops.
            WriteLedger(24);
            Assert.False(new NightFrontWhileWorkRemainsCondition().Evaluate(now).KeepGoing);

            // With 12 of 24 collected, M 33 still needs 12 × 300 s = 3600 s, which the message
            // reports as 1.0 h for one active target.
            WriteLedger(12);
            var verdict = new NightFrontWhileWorkRemainsCondition().Evaluate(now);
            Assert.True(verdict.KeepGoing);
            Assert.Equal("1 active target still to shoot (1.0 h remaining) - continuing.", verdict.Message);
        }

        /// <summary>
        /// Each call replaces the whole ledger with a single entry under a fresh run id, dated the
        /// night before the test's clock.
        /// </summary>
        private void WriteLedger(int framesOfM33) {
            File.WriteAllText(Path.Combine(folder, "calibration.metadata.json"), $$"""
                { "collectedFrames": [ { "runId": "{{Guid.NewGuid()}}", "targetName": "M 33", "filter": "L",
                  "exposureSeconds": 300, "nightDate": "2026-03-09", "count": {{framesOfM33}} } ] }
                """);
        }

        [Fact]
        public void WorkRemainsUnlessTheConfigSaysOtherwise() {
            var now = new DateTime(2026, 3, 10, 23, 0, 0, DateTimeKind.Utc);
            NightFrontConfigTarget Target(string name, Action<NightFrontConfigTarget> shape) {
                var target = new NightFrontConfigTarget { Name = name };
                // Every target gets one hour of planned L, so only the shape callback sets each
                // case apart.
                target.Filters.Add(new NightFrontConfigFilterRow { Filter = "L", PlannedSeconds = 3600 });
                shape(target);
                return target;
            }

            // A null list stands for a config that could not be read: the loop keeps going but
            // reports an Issue.
            var unread = NightFrontWhileWorkRemainsCondition.Decide(null, now);
            Assert.True(unread.KeepGoing);
            Assert.NotNull(unread.Issue);
            Assert.False(NightFrontWhileWorkRemainsCondition.Decide(new List<NightFrontConfigTarget>(), now).KeepGoing);
            // Disabled, backlog-category and completed targets all drop out, leaving nothing to
            // shoot.
            Assert.False(NightFrontWhileWorkRemainsCondition.Decide(new[] {
                Target("off", t => t.Enabled = false),
                Target("later", t => t.Category = "BACKLOG"),
                Target("done", t => t.CompletedAtUtc = "2026-03-01T00:00:00Z"),
            }, now).KeepGoing);
            // A window that ended one hour before now leaves no plannable target.
            var ended = NightFrontWhileWorkRemainsCondition.Decide(new[] { Target("ended", t => t.WindowEndUtc = now.AddHours(-1)) }, now);
            Assert.Equal("No Active target can still be planned (their date windows have ended) - stopping.", ended.Message);
            var template = NightFrontWhileWorkRemainsCondition.Decide(new[] {
                Target("A", t => t.TemplateName = "LRGB"), Target("B", t => t.TemplateName = "LRGB"),
            }, now);
            // Template targets keep the loop going with only a Note and no Issue.
            Assert.True(template.KeepGoing);
            Assert.Null(template.Issue);
            Assert.Equal("A and B use exposure templates, so this loop keeps going until you stop it.", template.Note);
            // Five names show the cut-off: the first three are listed and the other two are
            // counted as "2 more".
            Assert.Equal("A, B, C and 2 more use exposure templates, so this loop keeps going until you stop it.",
                NightFrontWhileWorkRemainsCondition.TemplateNote(new[] { "A", "B", "C", "D", "E" }));
        }
    }
}
