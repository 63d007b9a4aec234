using RenvaLix.NINA.Nightfront.Import;
using System.Collections.Generic;

namespace RenvaLix.NINA.Nightfront
{
    /// <summary>
    /// Answers "which accumulation bucket owns this record?": by the owner's id first,
    /// else by the record's own name against each owner's name. A name that matches no
    /// owner falls back to its own normalized name.
    /// </summary>
    public class NightFrontLedgerTargets
    {
        private readonly Dictionary<string, NightFrontLedgerTarget> byId =
            new(System.StringComparer.Ordinal);
        private readonly Dictionary<string, NightFrontLedgerTarget> byName =
            new(System.StringComparer.Ordinal);

        public NightFrontLedgerTargets(IEnumerable<NightFrontLedgerTarget> targets)
        {
            // A null list gives an empty index, so every lookup falls back to the record's own
            // normalized name.
            if (targets == null)
            {
                return;
            }

            foreach (var target in targets)
            {
                if (target == null)
                {
                    continue;
                }

                // First wins: a later block with the same id or name does not displace it.
                if (target.TargetId != null && !byId.ContainsKey(target.TargetId))
                {
                    byId[target.TargetId] = target;
                }

                // Every block is also indexed by name, including blocks that carry an id, so a
                // record without an id can still find an id-keyed owner.
                if (!byName.ContainsKey(target.NormalizedName))
                {
                    byName[target.NormalizedName] = target;
                }
            }
        }

        /// <summary>The owning block's normalized name when an owner is found, else the
        /// record's own normalized name.</summary>
        public string OwnerNameOf(string targetId, string targetName)
        {
            return OwnerOf(targetId, targetName)?.NormalizedName
                   ?? NightFrontTargetNames.Normalize(targetName);
        }

        /// <summary>The ledger block a record belongs to: by TargetId first, else by the
        /// record's own name against each block's normalized name. Null when nothing owns it.</summary>
        public NightFrontLedgerTarget OwnerOf(string targetId, string targetName)
        {
            // A blank id never takes part in the id lookup; such records are matched by name only.
            if (!string.IsNullOrWhiteSpace(targetId) && byId.TryGetValue(targetId, out var owner))
            {
                return owner;
            }

            // The pattern is used only to bind the normalized name inside the expression; it
            // always matches.
            return NightFrontTargetNames.Normalize(targetName) is var normalized
                   && byName.TryGetValue(normalized, out var byNameOwner)
                ? byNameOwner
                : null;
        }

        public NightFrontLedgerTarget OwnerOf(NightFrontCollectedRecord record)
        {
            return record == null ? null : OwnerOf(record.TargetId, record.TargetName);
        }

        public NightFrontLedgerTarget OwnerOf(NightFrontAcceptedBaseline baseline)
        {
            return baseline == null ? null : OwnerOf(baseline.TargetId, baseline.TargetName);
        }

        /// <summary>Null-safe static entry (for call sites where the index itself may be null).</summary>
        public static string OwnerNameOf(
            NightFrontLedgerTargets index, string targetId, string targetName)
        {
            // A null index and a record with no owner both give the same result, the record's own
            // normalized name.
            return index?.OwnerNameOf(targetId, targetName)
                   ?? NightFrontTargetNames.Normalize(targetName);
        }

        public static string OwnerNameOf(
            NightFrontLedgerTargets index, NightFrontCollectedRecord record)
        {
            return OwnerNameOf(index, record?.TargetId, record?.TargetName);
        }
    }
}
