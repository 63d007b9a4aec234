namespace RenvaLix.NINA.Nightfront.Import;

/// <summary>
/// The observing station's geographic coordinates in decimal degrees, used
/// by the solar-altitude computation.
/// </summary>
/// <param name="LatitudeDeg">Latitude in degrees (north-positive).</param>
/// <param name="LongitudeDeg">Longitude in degrees (east-positive).</param>
public readonly record struct NightFrontSite(double LatitudeDeg, double LongitudeDeg)
{
    /// <summary>Finite, in range, and not exactly 0/0.</summary>
    public bool IsUsable =>
        double.IsFinite(LatitudeDeg) && double.IsFinite(LongitudeDeg) &&
        Math.Abs(LatitudeDeg) <= 90 && Math.Abs(LongitudeDeg) <= 180 &&
        // Exactly 0 deg latitude and 0 deg longitude is treated as an
        // unconfigured location, not a usable station.
        (LatitudeDeg != 0 || LongitudeDeg != 0);
}
