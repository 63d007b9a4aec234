using RenvaLix.NINA.Nightfront.Import;

namespace RenvaLix.NINA.Nightfront
{
    /// <summary>One ledger 'target' block boiled down to what a record is judged by: its display
    /// name, that name's normalization, and the Target Browser Id it is keyed by (null when it
    /// carries none).</summary>
    public class NightFrontLedgerTarget
    {
        public NightFrontLedgerTarget(string name, string targetId = null)
        {
            // A null name is stored as empty, so NormalizedName is always computed from a non-null
            // string.
            Name = name ?? string.Empty;
            NormalizedName = NightFrontTargetNames.Normalize(Name);
            // A blank id is stored as null, so it can never become a key in the id index.
            TargetId = string.IsNullOrWhiteSpace(targetId) ? null : targetId;
        }

        public string Name { get; }
        public string NormalizedName { get; }
        public string TargetId { get; }
    }
}
