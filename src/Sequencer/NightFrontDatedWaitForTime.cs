using NINA.Core.Model;
using NINA.Core.Utility;
using NINA.Equipment.Interfaces.Mediator;
using NINA.Sequencer.SequenceItem;
using NINA.Sequencer.SequenceItem.Utility;
using NINA.Sequencer.Utility.DateTimeProvider;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Threading;
using System.Threading.Tasks;

namespace RenvaLix.NINA.Nightfront.Sequencer {
    /// <summary>
    /// NINA's Wait for time, held until a dated UTC instant instead of a time of day, with the remaining
    /// time worked out afresh each time it is asked. When idle-mount services are available, a wait long
    /// enough holds the mount idle until a lead before the instant and then releases it. Without an
    /// instant it behaves as NINA's own wait.
    /// </summary>
    [ExportMetadata("Name", "NightFront Wait for dated time")]
    [ExportMetadata("Description", "NINA's Wait for time held until its dated instant (the plan's UTC time), whatever this PC's time zone. Built by NightFront's import for a reserved transit's wait; rarely placed by hand.")]
    [ExportMetadata("Icon", "ClockSVG")]
    [ExportMetadata("Category", "NightFront")]
    [Export(typeof(ISequenceItem))]
    [JsonObject(MemberSerialization.OptIn)]
    public class NightFrontDatedWaitForTime : WaitForTime {
        private System.DateTime? untilUtc;

        /// <summary>
        /// The live clock, settable so a test can put in its own.
        /// </summary>
        internal Func<System.DateTime> UtcNow { get; set; } = () => System.DateTime.UtcNow;

        /// <summary>
        /// The idle-mount coordinator, shared by default and settable so a test can supply its own.
        /// </summary>
        internal NightFrontIdleMount IdleMount { get; set; } = NightFrontIdleMount.Shared;

        /// <summary>
        /// How the wait spends its time, settable so a test can stand in for the clock.
        /// </summary>
        internal Func<System.TimeSpan, IProgress<ApplicationStatus>, CancellationToken, Task> Delay { get; set; } = (span, progress, token) => CoreUtil.Wait(span, true, token, progress);

        public NightFrontDatedWaitForTime(IList<IDateTimeProvider> dateTimeProviders) : base(dateTimeProviders) { }

        /// <summary>
        /// Only this constructor sets IdleMountServices. An item built through the others waits as
        /// NINA's own Wait for time.
        /// </summary>
        [ImportingConstructor]
        public NightFrontDatedWaitForTime(IList<IDateTimeProvider> dateTimeProviders, ITelescopeMediator telescopeMediator, IGuiderMediator guiderMediator, ISafetyMonitorMediator safetyMonitorMediator) : base(dateTimeProviders) => IdleMountServices = NightFrontIdleMountServices.ForProduction(telescopeMediator, guiderMediator, safetyMonitorMediator);

        public NightFrontDatedWaitForTime(IList<IDateTimeProvider> dateTimeProviders, IDateTimeProvider selectedProvider) : base(dateTimeProviders, selectedProvider) { }

        /// <summary>
        /// The instant the wait holds to, in UTC. Null falls back to NINA's own wait.
        /// </summary>
        [JsonProperty]
        public System.DateTime? UntilUtc {
            get => untilUtc;
            set => untilUtc = value.HasValue ? NightFrontDatedTimeCondition.AsUtc(value.Value) : value;
        }

        /// <summary>
        /// The mount, guider and safety services used to idle the mount; null falls back to NINA's own wait.
        /// </summary>
        internal NightFrontIdleMountServices IdleMountServices { get; set; }

        public override async Task Execute(IProgress<ApplicationStatus> progress, CancellationToken token) {
            // Either a missing instant or missing services falls back to the base wait.
            if (UntilUtc is not System.DateTime exact || IdleMountServices == null) {
                await base.Execute(progress, token);
                return;
            }
            // A null coordinator falls back to the shared one.
            NightFrontIdleMount mount = IdleMount ?? NightFrontIdleMount.Shared;
            string target = NightFrontIdleMount.TargetNameOf(this) ?? Parent?.Name;
            string label = string.IsNullOrWhiteSpace(target) ? "the next target" : target;
            // Whether to idle depends on the mode, the minimum and the time left right now, not on
            // an earlier estimate.
            if (NightFrontIdleMount.DatedWaitHolds(IdleMountServices.ModeNow(), IdleMountServices.MinimumNow(), Remaining(exact, UtcNow()))) {
                // Release comes a fixed lead before the instant. Were the lead 10 minutes, an
                // instant of 03:00 would release at 02:50.
                System.DateTime releaseAt = exact - NightFrontIdleMountMode.ReleaseLead;
                if (await mount.HoldAsync(IdleMountServices, $"until {releaseAt:HH:mm} UTC, {NightFrontIdleMountMode.ReleaseLead.TotalMinutes:0} min before {label}'s window at {exact:HH:mm} UTC", progress, token)) {
                    // Measured again after HoldAsync, since holding can take time. If the release
                    // point has already passed, no hold delay is spent.
                    System.TimeSpan hold = Remaining(releaseAt, UtcNow());
                    if (hold > System.TimeSpan.Zero)
                        await Delay(hold, progress, token);
                    // Reached only when the hold succeeded. A refused hold goes straight to the
                    // final wait without a release.
                    await mount.ReleaseAsync(IdleMountServices, label, progress, token);
                }
            }
            else if (mount.IsHeld)
                await mount.ReleaseAsync(IdleMountServices, label, progress, token);
            // Recomputed from the clock, so this covers only what is left until the instant: the
            // lead after a release, or nothing once it has passed.
            await Delay(GetEstimatedDuration(), progress, token);
        }

        /// <summary>
        /// The time from now until the instant, both taken as UTC, floored at zero.
        /// </summary>
        internal static System.TimeSpan Remaining(System.DateTime untilUtc, System.DateTime nowUtc) {
            System.TimeSpan remaining = NightFrontDatedTimeCondition.AsUtc(untilUtc) - NightFrontDatedTimeCondition.AsUtc(nowUtc);
            // A passed instant yields zero rather than a negative span.
            return remaining < System.TimeSpan.Zero ? System.TimeSpan.Zero : remaining;
        }

        public override System.TimeSpan GetEstimatedDuration() {
            if (UntilUtc is not System.DateTime instant)
                return base.GetEstimatedDuration();
            // Worked out afresh on each call, so the estimate shrinks as time passes.
            return Remaining(instant, UtcNow());
        }

        public override object Clone() {
            // The clone shares services, coordinator, clock and delay with this item.
            NightFrontDatedWaitForTime clone = new NightFrontDatedWaitForTime(DateTimeProviders, SelectedProvider) {
                Hours = Hours,
                Minutes = Minutes,
                Seconds = Seconds,
                MinutesOffset = MinutesOffset,
                UntilUtc = UntilUtc,
                UtcNow = UtcNow,
                IdleMountServices = IdleMountServices,
                IdleMount = IdleMount,
                Delay = Delay
            };
            clone.CopyMetaData(this);
            return clone;
        }

        public override string ToString() => $"Item: {nameof(NightFrontDatedWaitForTime)}, Time: {Hours}:{Minutes}:{Seconds}h, until {UntilUtc:O}";
    }
}
