/*
 * Wind-speed variant of the shared weather trigger. It supplies the unit, labels, guidance text
 * and rearming direction, and turns a conditions capture into a km/h reading. The base class
 * receives the weather data mediator and holds the shared state that is copied on cloning.
 * Construction sets a default threshold of 20 km/h and a ten-minute minimum dwell.
 */
using NINA.Core.Locale;
using NINA.Equipment.Interfaces.Mediator;
using NINA.Sequencer.Trigger;
using NINA.WPF.Base.Interfaces.Mediator;
using Newtonsoft.Json;
using System.ComponentModel.Composition;

namespace RenvaLix.NINA.Nightfront.Sequencer {

    /// <summary>
    /// Weather trigger on wind speed in km/h. A missing reading yields no value, so a
    /// crossing can never be manufactured from silence.
    /// </summary>
    [ExportMetadata("Name", "Wind Speed Trigger")]
    [ExportMetadata("Description", "Runs one set of instructions when wind speed rises to your threshold (km/h), and another when it drops back below - typically a Replan naming a shorter-exposure variant above, and a plain Replan below. Note that NINA evaluates triggers between sequence items, so with long subframes a crossing can go unnoticed for several minutes, and no trigger can interrupt an exposure already running. During a comet, asteroid or transit it holds a crossing and acts once after. This is not a wind cutoff - NINA's safety monitor remains the only thing deciding whether it is safe to image.")]
    [ExportMetadata("Icon", "NightFrontWind_SVG")]
    [ExportMetadata("Category", "NightFront")]
    [Export(typeof(ISequenceTrigger))]
    [JsonObject(MemberSerialization.OptIn)]
    public class NightFrontWindSpeedTrigger : NightFrontWeatherTriggerBase {

        /// <summary>
        /// Default minimum dwell in minutes, which the importing constructor applies.
        /// </summary>
        public const double DefaultMinimumDwellMinutes = 10;

        [ImportingConstructor]
        public NightFrontWindSpeedTrigger(IWeatherDataMediator weatherDataMediator) : base(weatherDataMediator) {
            // Clone runs this constructor first and then CopySharedState, so whatever that copies
            // overwrites these defaults.
            Threshold = 20;
            MinimumDwellMinutes = DefaultMinimumDwellMinutes;
        }

        private NightFrontWindSpeedTrigger(NightFrontWindSpeedTrigger copyMe)
            : this(copyMe.WeatherDataMediator) {
            CopySharedState(copyMe);
        }

        public override object Clone() => new NightFrontWindSpeedTrigger(this);

        public override string Unit => " km/h";

        public override string ThresholdLabel => "Wind speed threshold";

        public override string ActivityName => "Wind Speed Trigger";

        public override string Guidance => "Typically a Replan naming a shorter-exposure variant above, and a Replan with that field blank below. This is not a wind cutoff - NINA's safety monitor decides whether it is safe to image.";

        protected internal override CrossingDirection RearmingDirection => CrossingDirection.Above;

        /// <summary>
        /// Only an integer wind speed becomes a value, widened to double, so 25 gives 25.0. A null
        /// capture or a missing speed gives null, which means there is no reading at all rather
        /// than a zero that could cross the threshold.
        /// </summary>
        protected override double? ReadValue(NightFrontConditionsCapture.Conditions conditions)
            => conditions?.WindSpeedKmh is int windSpeed ? windSpeed : (double?)null;

        public override string ToString() => $"Category: {Category}, Trigger: {nameof(NightFrontWindSpeedTrigger)}, Threshold: {Threshold} km/h";
    }
}
