/*
 * Checks the dated time condition against a clock the test controls. UtcNow is replaced by a
 * lambda over a local, so the test moves time itself instead of waiting. One test runs a container
 * whose only item advances that clock on each execution and counts how many passes the condition
 * allows. The other checks that an instant already passed refuses at once.
 */
using NINA.Core.Enum;
using NINA.Core.Model;
using NINA.Sequencer.Container;
using NINA.Sequencer.SequenceItem;
using NINA.Sequencer.Utility.DateTimeProvider;
using RenvaLix.NINA.Nightfront.Sequencer;
using Xunit;

namespace RenvaLix.NINA.Nightfront.Tests {
    public class DatedItemsTests {
        private sealed class CountingItem : SequenceItem {
            public int Runs;
            public TimeSpan Estimate = TimeSpan.FromMinutes(10);
            public override Task Execute(IProgress<ApplicationStatus> progress, CancellationToken token) {
                Runs++;
                return Task.CompletedTask;
            }
            public override TimeSpan GetEstimatedDuration() => Estimate;
            public override object Clone() => new CountingItem();
        }

        [Fact]
        public async Task DatedLoopRunsBeforeItsInstantAndNotAfter() {
            var now = new DateTime(2026, 12, 14, 22, 0, 0, DateTimeKind.Utc);
            var condition = new NightFrontDatedTimeCondition(new List<IDateTimeProvider>()) {
                UntilUtc = now.AddMinutes(35),
                UtcNow = () => now
            };
            var item = new CountingItem();
            var container = new SequentialContainer();
            container.Add(item);
            container.Add(condition);
            // Each pass of the loop moves the clock by the item's ten minutes: 22:00, 22:10, 22:20
            // fit before 22:35, and 22:30 + 10 min does not.
            item.Estimate = TimeSpan.FromMinutes(10);
            container.Items.Clear();
            // The lambda assigns to the same captured local that the condition's UtcNow lambda
            // reads, so each execution of this item moves the condition's clock by ten minutes.
            var clocked = new ClockedItem(() => now += TimeSpan.FromMinutes(10));
            container.Add(clocked);

            await container.Run(new Progress<ApplicationStatus>(), CancellationToken.None);

            // Three runs leave the clock at 22:30, and the check below is then expected to refuse.
            Assert.Equal(3, clocked.Runs);
            Assert.False(condition.Check(null, null));
            Assert.Equal(SequenceEntityStatus.FINISHED, container.Status);
        }

        [Fact]
        public void DatedLoopWithPassedInstantIsClosed() {
            var now = new DateTime(2026, 12, 14, 23, 0, 0, DateTimeKind.Utc);
            // An instant only one second in the past is already enough for the check to refuse.
            var condition = new NightFrontDatedTimeCondition(new List<IDateTimeProvider>()) {
                UntilUtc = now.AddSeconds(-1),
                UtcNow = () => now
            };
            Assert.False(condition.Check(null, new CountingItem()));
        }

        private sealed class ClockedItem : SequenceItem {
            private readonly Action advance;
            public int Runs;
            public ClockedItem(Action advance) => this.advance = advance;
            public override Task Execute(IProgress<ApplicationStatus> progress, CancellationToken token) {
                Runs++;
                advance();
                return Task.CompletedTask;
            }
            public override TimeSpan GetEstimatedDuration() => TimeSpan.FromMinutes(10);
            /// <summary>
            /// The clone shares the same advance delegate, so a cloned item moves the same clock.
            /// </summary>
            public override object Clone() => new ClockedItem(advance);
        }
    }
}
