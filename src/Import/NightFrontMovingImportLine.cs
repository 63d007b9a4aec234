namespace RenvaLix.NINA.Nightfront.Import
{
    /// <summary>One completed import's contribution to the notice: the name the line
    /// names, and the text shown for it.</summary>
    public sealed class NightFrontMovingImportLine
    {
        /// <summary>
        /// The name under which this import's line appears in the notice.
        /// </summary>
        public string TargetName { get; init; }
        public string Text { get; init; }
    }
}
