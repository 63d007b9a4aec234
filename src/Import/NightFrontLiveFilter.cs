namespace RenvaLix.NINA.Nightfront.Import;

/// <summary>
/// An immutable snapshot of one filter's name and focus offset.
/// </summary>
public sealed class NightFrontLiveFilter {
    /// <summary>
    /// No validation: the name may be null and the offset any int.
    /// </summary>
    public NightFrontLiveFilter(string name, int focusOffset) {
        Name = name;
        FocusOffset = focusOffset;
    }

    public string Name { get; }

    public int FocusOffset { get; }
}
