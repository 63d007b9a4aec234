using RenvaLix.NINA.Nightfront.Import;

namespace RenvaLix.NINA.Nightfront.Sequencer
{
    /// <summary>
    /// A profile's site location, seen as a NightFrontSite for comparison.
    /// </summary>
    internal readonly record struct NightFrontProfileLocation(
        double LatitudeDeg,
        double LongitudeDeg,
        double ElevationM)
    {
        /// <summary>
        /// Elevation is dropped, so the comparison uses latitude and longitude only.
        /// </summary>
        public NightFrontSite Site => new(LatitudeDeg, LongitudeDeg);

        /// <summary>
        /// Usability is whatever NightFrontSite decides for these two coordinates.
        /// </summary>
        public bool IsUsable => Site.IsUsable;
    }
}
