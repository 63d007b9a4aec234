namespace RenvaLix.NINA.Nightfront.Import;

/// <summary>
/// Type names, capability tokens and version floors for the Orbitals plugin.
/// </summary>
internal static class NightFrontOrbitals
{
    /// <summary>The assembly that NightFrontForeignTypes.Resolve searches for the Orbitals types.</summary>
    public const string AssemblyName = "NINA.Joko.Plugin.Orbitals";

    /// <summary>
    /// The container's CLR name. It is looked up by name and never linked.
    /// </summary>
    public const string ContainerTypeName = AssemblyName + ".SequenceItems.OrbitalObjectContainer";

    public const string ShiftRateTypeName = AssemblyName + ".SequenceItems.SetTelescopeShiftRate";

    public const string ShiftRateTriggerTypeName = AssemblyName + ".SequenceItems.SetTelescopeShiftRateTrigger";

    /// <summary>Capability token for Orbitals.</summary>
    public const string Capability = "orbitals";

    /// <summary>Capability token for running every orbital target.</summary>
    public const string EveryTargetCapability = "orbitals-every-target";

    /// <summary>Capability token for offset use.</summary>
    public const string OffsetCapability = "orbitals-offset";

    /// <summary>
    /// The per-version floor is in force.
    /// </summary>
    public const bool FloorRuledInForce = true;

    /// <summary>
    /// The oldest Orbitals build with the fix, for the installed version's
    /// major and minor number.
    /// </summary>
    /// <remarks>
    /// Versions below 3.1 have no floor. For 3.1, 3.2 and 3.3 the floor is
    /// listed explicitly. Any other minor version takes its own x.y.0.0 as
    /// the floor.
    /// </remarks>
    internal static Version? FloorFor(Version installed)
    {
        if (installed is null)
        {
            return null;
        }
        // With no floor, MeetsFloor is false, so every-target runs are refused below 3.1.
        if (installed.Major < 3 || (installed.Major == 3 && installed.Minor < 1))
        {
            return null;
        }
        if (installed.Major == 3)
        {
            switch (installed.Minor)
            {
                case 1: return new Version(3, 1, 0, 5);
                case 2: return new Version(3, 2, 0, 2);
                case 3: return new Version(3, 3, 0, 1);
            }
        }
        return new Version(installed.Major, installed.Minor, 0, 0);
    }

    internal static bool MeetsFloor(Version installed) =>
        FloorFor(installed) is { } floor && Normalize(installed) >= floor;

    /// <summary>
    /// The minimum Orbitals build that allows offsets. Versions below 3.2
    /// have no floor, so offsets are refused for them.
    /// </summary>
    internal static Version? OffsetFloorFor(Version? installed)
    {
        if (installed is null)
        {
            return null;
        }
        // Below 3.2 the null floor makes OffsetAllowed false.
        if (installed.Major < 3 || (installed.Major == 3 && installed.Minor < 2))
        {
            return null;
        }
        if (installed.Major == 3)
        {
            switch (installed.Minor)
            {
                case 2: return new Version(3, 2, 0, 3);
                case 3: return new Version(3, 3, 0, 3);
            }
        }
        return new Version(installed.Major, installed.Minor, 0, 0);
    }

    internal static bool OffsetAllowed(Version? installed) =>
        // A null version is refused.
        OffsetFloorFor(installed) is { } floor && Normalize(installed!) >= floor;

    /// <summary>
    /// Every target is allowed only while the floor policy is in force and
    /// the installed version meets the floor.
    /// </summary>
    internal static bool EveryTargetAllowed(Version installed, bool floorInForce) =>
        floorInForce && MeetsFloor(installed);

    /// <summary>
    /// The note asking the operator to update Orbitals. It is null when the
    /// floor is not in force, when the version is unknown, or when the floor
    /// is met.
    /// </summary>
    internal static string? UpdateOrbitalsNote(Version installed, bool floorInForce)
    {
        // installed is checked for null even though the parameter is declared non-nullable.
        if (!floorInForce || installed is null || MeetsFloor(installed))
        {
            return null;
        }
        Version? floor = FloorFor(installed);
        // A null floor here means a version below 3.1, so the message lists each known floor.
        string minimum = floor is not null
            ? $"{Format(floor)} or later"
            : "3.1.0.5 or later (on NINA 3.1; 3.2.0.2 on NINA 3.2, 3.3.0.1 on NINA 3.3)";
        return $"Orbitals {Format(installed)} is older than the first release with the fix "
            + "that lets several comets or asteroids each run in their own Orbitals container, "
            + "so only one a night does. Update Orbitals to " + minimum + " in NINA › Options › Plugins.";
    }

    /// <summary>
    /// Where in NINA the operator updates the Orbitals object list: the
    /// comets list for object type 1, otherwise the asteroid list.
    /// </summary>
    internal static string UpdateListHint(int objectType) =>
        objectType == NightFrontOrbitalsDesignation.Comet
            ? "NINA › Imaging › Orbitals › Update Comets"
            : "NINA › Imaging › Orbitals, updating its asteroid list";

    /// <summary>
    /// The assembly version of a container type's assembly. It is null when
    /// the type is null or the version cannot be read.
    /// </summary>
    internal static Version? VersionOf(Type? containerType)
    {
        try
        {
            // Any failure reading the assembly name gives null, the same as a missing type.
            return containerType?.Assembly.GetName().Version;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>The installed container's version, null when Orbitals is absent.</summary>
    internal static Version? InstalledVersion() =>
        VersionOf(NightFrontForeignTypes.Resolve(ContainerTypeName, AssemblyName));

    /// <summary>The same version with missing build and revision parts set to 0.</summary>
    private static Version Normalize(Version v) =>
        new(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));

    /// <summary>The version as four-part text: 3.2.0.1 and 3.2.0.12 are not the same build.</summary>
    private static string Format(Version v) => Normalize(v).ToString(4);
}
