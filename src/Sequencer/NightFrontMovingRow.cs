using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NINA.Core.Enum;
using NINA.Sequencer.SequenceItem;
using NINA.Sequencer.Container;
using NINA.Sequencer.Container.ExecutionStrategy;
using RenvaLix.NINA.Nightfront.Activity;
using RenvaLix.NINA.Nightfront.Import;
using RenvaLix.NINA.Nightfront.Sequencer;

namespace RenvaLix.NINA.Nightfront.Sequencer
{
    /// <summary>A live moving-target container paired with the frozen visit row it verdicts.</summary>
    internal sealed class NightFrontMovingRow
    {
        public NightFrontMovingRow(ISequenceItem item, NightFrontTargetProgress row)
        {
            Item = item;
            Row = row;
        }

        public ISequenceItem Item { get; }

        public NightFrontTargetProgress Row { get; }
    }

    /// <summary>
    /// The verdicts moving-target visits have earned tonight, carried across a prepare that drops them so the
    /// next answer can pair each with a rebuilt live container.
    ///
    /// <para>A carry holds only for the observing night and the config it was made under; asked for under
    /// another night or another config, it is dropped.</para>
    /// </summary>
    internal sealed class NightFrontMovingVerdicts
    {
        private readonly object gate = new object();
        private DateTime night;
        private string configKey;
        private List<NightFrontTargetProgress> rows = new List<NightFrontTargetProgress>();

        /// <summary>The verdicts to install on the live containers for this observing night, as copies the install may reorder; empty when nothing is carried or the carry belongs to another night or another plan.</summary>
        public List<NightFrontTargetProgress> For(DateTime now, string configPath)
        {
            lock (gate)
            {
                if (rows.Count == 0)
                {
                    return new List<NightFrontTargetProgress>();
                }

                // Compared by observing-night date and full config path; any mismatch discards the
                // carry.
                if (NightFrontMetadataPaths.ObservingNight(now).Date != night
                    || !string.Equals(ConfigKey(configPath), configKey, StringComparison.OrdinalIgnoreCase))
                {
                    // A carry from another night or another plan is dropped for good.
                    rows = new List<NightFrontTargetProgress>();
                    return new List<NightFrontTargetProgress>();
                }

                // Copies are returned so the caller can reorder or edit them without touching the
                // stored carry.
                return rows.Select(Copy).ToList();
            }
        }

        /// <summary>Drops every carry -- the active sequence was just cleared.</summary>
        public void Forget()
        {
            lock (gate)
            {
                rows = new List<NightFrontTargetProgress>();
            }
        }

        /// <summary>
        /// Carries the comet and asteroid visits the prepare is about to drop from the active plan, then records
        /// what it carried. <paramref name="outgoing"/> are the dropped plan rows, each paired with the same
        /// visit's live container; <paramref name="installed"/> is the sequence the prepare returned. A row is
        /// kept only when no installed moving-target container holds the visit, the visit has started, and its
        /// container is not running. The last carry replaces any earlier one.
        /// </summary>
        public IReadOnlyList<string> Carry(IEnumerable<NightFrontMovingRow> outgoing, IEnumerable<ISequenceItem> installed, DateTime now, string configPath)
        {
            // Only installed moving-target containers count as holding a visit.
            var held = installed?.Where(item => item is IDeepSkyObjectContainer
                && NightFrontWeatherHold.MovingKindOf(item, true) != null)
                .ToList() ?? new List<ISequenceItem>();
            // A dropped row whose visit a rebuilt moving container still holds is not carried,
            // since that container keeps its own progress.
            var candidates = (outgoing ?? Enumerable.Empty<NightFrontMovingRow>())
                .Where(entry => entry?.Row != null && !held.Any(item => Holds(item, entry.Row)))
                .ToList();

            var fresh = new List<NightFrontTargetProgress>();
            foreach (var entry in candidates)
            {
                // Start is judged across every dropped row of the same visit, so one started row
                // carries its unstarted siblings too.
                if (!VisitStarted(entry, candidates))
                {
                    continue;
                }

                var carried = Copy(entry.Row);
                var item = entry.Item;
                if (item != null)
                {
                    var status = item.Status;
                    if (status == SequenceEntityStatus.RUNNING)
                    {
                        // A running container is never carried; its state is still changing.
                        continue;
                    }

                    // A container still only created is carried as skipped, and any other state is
                    // copied by name.
                    carried.Status = status == SequenceEntityStatus.CREATED ? nameof(SequenceEntityStatus.SKIPPED) : status.ToString();
                }

                fresh.Add(carried);
            }

            lock (gate)
            {
                // Replaces the whole carry even when fresh is empty, so a prepare that carries
                // nothing clears earlier carries.
                rows = fresh;
                night = NightFrontMetadataPaths.ObservingNight(now).Date;
                configKey = ConfigKey(configPath);
            }

            return fresh.Select(r => r.Name).ToList();
        }

        /// <summary>
        /// Visit-level start evidence: a visit has started when any dropped row of the same visit has no live
        /// container, has a container past its created state, or has shot frames.
        /// </summary>
        private static bool VisitStarted(NightFrontMovingRow entry, IEnumerable<NightFrontMovingRow> dropped)
        {
            return dropped.Any(other =>
            {
                if (!SameVisit(other.Row, entry.Row))
                {
                    return false;
                }

                // A dropped row with no live container counts as started.
                return other.Item != null
                    ? other.Item.Status != SequenceEntityStatus.CREATED || ShotFrames(other.Row)
                    : true;
            });
        }

        private static bool ShotFrames(NightFrontTargetProgress row)
        {
            return row.CompletedCount > 0 || row.Frames?.Any(f => f.Completed > 0) == true;
        }

        private static bool SameVisit(NightFrontTargetProgress a, NightFrontTargetProgress b)
        {
            // Target ids decide when both rows have one; names are compared only otherwise.
            if (a.TargetId != null && b.TargetId != null)
            {
                return string.Equals(a.TargetId, b.TargetId, StringComparison.OrdinalIgnoreCase);
            }

            return NightFrontTargetNames.SameTarget(a.Name, b.Name);
        }

        private static bool Holds(ISequenceItem item, NightFrontTargetProgress row)
        {
            var id = NightFrontJsonImporter.TargetIdOf(item);
            if (id != null && row.TargetId != null)
            {
                return string.Equals(id, row.TargetId, StringComparison.OrdinalIgnoreCase);
            }

            var name = (item as IDeepSkyObjectContainer)?.Target?.TargetName;
            // Matches on the target name, falling back to the item name when that is blank, or on
            // the item name directly.
            return NightFrontTargetNames.SameTarget(string.IsNullOrWhiteSpace(name) ? item.Name : name, row.Name)
                || NightFrontTargetNames.SameTarget(item.Name, row.Name);
        }

        private static string ConfigKey(string configPath)
        {
            if (string.IsNullOrWhiteSpace(configPath))
            {
                // Every blank path maps to the empty key, so blank paths match one another.
                return string.Empty;
            }

            try
            {
                return Path.GetFullPath(configPath);
            }
            catch (Exception)
            {
                // A path GetFullPath rejects is kept as given, so it still compares against
                // itself.
                return configPath;
            }
        }

        internal static NightFrontTargetProgress Copy(NightFrontTargetProgress row)
        {
            // A deep copy including the frame list, so carried rows share no mutable state with
            // the dropped rows.
            return new NightFrontTargetProgress
            {
                Name = row.Name,
                PlannedCount = row.PlannedCount,
                CompletedCount = row.CompletedCount,
                Status = row.Status,
                ReservationId = row.ReservationId,
                TargetId = row.TargetId,
                Frames = row.Frames?.Select(f => new NightFrontFrameRun
                {
                    Filter = f.Filter,
                    ExposureSeconds = f.ExposureSeconds,
                    Gain = f.Gain,
                    Offset = f.Offset,
                    ReadoutMode = f.ReadoutMode,
                    Planned = f.Planned,
                    Completed = f.Completed,
                    CountPerCycle = f.CountPerCycle,
                }).ToList(),
                Cycle = row.Cycle,
                NextUnit = row.NextUnit,
                VisitsUnjudged = row.VisitsUnjudged,
            };
        }
    }

    /// <summary>A moving-target visit that is under way.</summary>
    internal sealed class NightFrontMovingVisit
    {
        public NightFrontMovingVisit(string name, string kind)
        {
            Name = name;
            Kind = kind;
        }

        public string Name { get; }

        public string Kind { get; }

        public string Describe()
        {
            return $"a {Kind} visit is under way ({Name})";
        }
    }
}
