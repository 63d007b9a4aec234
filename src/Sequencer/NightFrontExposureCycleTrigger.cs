using System;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NINA.Core.Enum;
using NINA.Core.Model;
using NINA.Core.Utility;
using NINA.Sequencer.Conditions;
using NINA.Sequencer.Container;
using NINA.Sequencer.SequenceItem;
using NINA.Sequencer.SequenceItem.FilterWheel;
using NINA.Sequencer.SequenceItem.Imaging;
using NINA.Sequencer.Trigger;
using RenvaLix.NINA.Nightfront.Import;

namespace RenvaLix.NINA.Nightfront.Sequencer
{
    [ExportMetadata("Name", "NightFront exposure cycle")]
    [ExportMetadata("Description", "Carries a comet's or asteroid's exposure cycle so NightFront counts its frames per unit. Added by NightFront's import to a cycling visit; does nothing on its own.")]
    [ExportMetadata("Icon", "LoopSVG")]
    [ExportMetadata("Category", "NightFront")]
    [Export(typeof(ISequenceTrigger))]
    [JsonObject(MemberSerialization.OptIn)]
    public class NightFrontExposureCycleTrigger : SequenceTrigger
    {
        // The cycle is kept as JSON in the trigger's own properties, so it is saved and loaded with
        // the sequence. It is parsed once, when first read.
        private string cycleJson;
        private NightFrontExposureCycle parsed;
        private string parseFailure;
        private bool parsedOnce;
        private readonly object gate = new object();
        // Set when the block is initialized, so the first start of the block rebalances the cycle.
        private volatile bool firstPassDue;

        // Each warning is logged only once per trigger.
        private bool warnedBody;
        private bool warnedUnreadable;

        [ImportingConstructor]
        public NightFrontExposureCycleTrigger()
        {
            Name ??= "NightFront exposure cycle";
            Category ??= "NightFront";
        }

        private NightFrontExposureCycleTrigger(NightFrontExposureCycleTrigger copyMe) : this()
        {
            CopyMetaData(copyMe);
            // Assigning through the property also resets the parse cache, so the clone parses its
            // own copy.
            CycleJson = copyMe.CycleJson;
        }

        /// <summary>
        /// The cycle as JSON: target, start phase, and the units in frame order. Setting it re-reads
        /// the cycle.
        /// </summary>
        [JsonProperty]
        public string CycleJson
        {
            get => cycleJson;
            set
            {
                lock (gate)
                {
                    cycleJson = value;
                    parsed = null;
                    parseFailure = null;
                    parsedOnce = false;
                }
                RaisePropertyChanged(nameof(CycleJson));
                RaisePropertyChanged(nameof(Summary));
            }
        }

        /// <summary>The cycle, or null when <see cref="CycleJson"/> is missing or unreadable.</summary>
        internal NightFrontExposureCycle Cycle
        {
            get
            {
                lock (gate)
                {
                    if (!parsedOnce)
                    {
                        parsed = NightFrontExposureCycle.Parse(cycleJson, out parseFailure);
                        parsedOnce = true;
                    }

                    return parsed;
                }
            }
        }

        /// <summary>Why <see cref="Cycle"/> is null when the JSON was present but unreadable.</summary>
        internal string ParseFailure
        {
            get
            {
                // Reading Cycle first forces the parse, so parseFailure is filled before it is
                // returned.
                _ = Cycle;
                lock (gate)
                {
                    return parseFailure;
                }
            }
        }

        /// <summary>
        /// Called at the end of every <see cref="SequenceBlockStarted"/>; a hook for tests.
        /// </summary>
        internal Action<NightFrontExposureCycleTrigger> BlockStarted { get; set; }

        /// <summary>A one-line description of the cycle.</summary>
        public string Summary => Cycle is NightFrontExposureCycle cycle
                ? "Cycles " + string.Join(", ", cycle.Order.Select(u => cycle.Units[u].Filter)) +
                  " (" + cycle.Length + " frames a cycle)"
                : "No readable exposure cycle";

        /// <inheritdoc />
        public override void SequenceBlockInitialize()
        {
            base.SequenceBlockInitialize();
            firstPassDue = true;
        }

        /// <inheritdoc />
        public override void SequenceBlockStarted()
        {
            base.SequenceBlockStarted();
            if (firstPassDue)
            {
                firstPassDue = false;
                // A failed rebalance is only logged; the block then runs from its first frame
                // instead of ending the sequence.
                try
                {
                    Rebalance();
                }
                catch (Exception ex)
                {
                    Logger.Warning("NightFront: could not start '" + Parent?.Name +
                        "' at the exposure cycle's next frame (" + ex.Message + ").");
                }
            }

            // The hook runs on every start, not only the first.
            BlockStarted?.Invoke(this);
        }

        /// <summary>
        /// Skips the enclosing container's leading filter switches and exposures so that this pass
        /// starts at the cycle's next frame. Returns how many exposures were skipped (0 when nothing
        /// was).
        /// </summary>
        internal int Rebalance()
        {
            var container = Parent;
            // The cycle is read only when there is a container to act on.
            var cycle = container == null ? null : Cycle;
            if (cycle == null)
            {
                return 0;
            }

            var snapshot = container.GetItemsSnapshot();
            var takes = snapshot.OfType<TakeExposure>().ToList();
            // A container with a count loop of its own, or a body that does not match the cycle, is
            // left as it stands.
            // A container's own count loop would repeat the body from its start, so skipping its
            // leading frames would not keep the cycle's place; it is left alone.
            var ownLoop = (container as IConditionable)?.GetConditionsSnapshot()?.OfType<LoopCondition>().Any() == true;
            var body = ownLoop ? "it has a count loop of its own" : cycle.CheckBody(NightFrontJsonImporter.BodyPairs(container));
            if (body != null)
            {
                // warnedBody keeps this warning to once per trigger even though every
                // initialization may reach it.
                if (!warnedBody)
                {
                    warnedBody = true;
                    Logger.Warning("NightFront: '" + container.Name + "' does not hold its exposure cycle (" + body +
                        "); it runs as it stands, never started at the cycle's next frame.");
                }

                return 0;
            }

            var cursors = NightFrontCycleCursors.Current;
            // No key, for instance no reservation around the container, means no shared cursor, so
            // nothing is skipped.
            var key = cursors.KeyOf(cycle, NightFrontDatedTimeCondition.ReservationIdAround(container));
            if (key == null)
            {
                return 0;
            }

            // Registration happens before the started check, so a body already under way still
            // takes part in the frame count.
            cursors.Register(key.Value, cycle, takes);

            // Only a body none of whose filter switches or exposures has started is rebalanced.
            if (!snapshot
                .Where(i => i is SwitchFilter || i is TakeExposure)
                .All(i => i.Status == SequenceEntityStatus.CREATED || i.Status == SequenceEntityStatus.DISABLED))
            {
                return 0;
            }

            var next = cursors.NextPhase(key, null);
            if (next == null)
            {
                return 0;
            }

            // pass counts the exposures between the start phase and the next phase, modulo the
            // cycle length; 0 means the body already starts at the next frame.
            var pass = NightFrontCycleCursors.SkipCount(next.Value, cycle.StartPhase, cycle.Length);
            if (pass == 0)
            {
                return 0;
            }

            var frames = 0;
            foreach (var item in snapshot)
            {
                // Filter switches after the last skipped exposure are kept, so the filter for the
                // landing frame is still set.
                if (frames >= pass)
                {
                    break;
                }

                if (item is SwitchFilter)
                {
                    SkipIfCreated(item);
                }
                else if (item is TakeExposure)
                {
                    SkipIfCreated(item);
                    frames++;
                }
            }

            // cycle.Pairs[pass] is the unit at the pass-th position, the frame this pass now opens
            // with; pass is below cycle.Length when non-zero.
            var landsOn = cycle.Units[cycle.Pairs[pass]].Filter;
            Logger.Info("NightFront: '" + (cycle.TargetName ?? container.Name) + "' starts this pass at " +
                landsOn + ", the cycle's next frame tonight " +
                "(phase " + next.Value + "); " + pass + " of its " + cycle.Length +
                " exposures passed over until the next pass.");
            return pass;
        }

        // Only items NINA has not started are skipped.
        private static void SkipIfCreated(ISequenceItem item)
        {
            // Items already running, done or disabled are never changed.
            if (item.Status == SequenceEntityStatus.CREATED)
            {
                item.Skip();
            }
        }

        /// <summary>Never fires: the trigger only carries the cycle.</summary>
        public override bool ShouldTrigger(ISequenceItem previousItem, ISequenceItem nextItem)
        {
            // The trigger only carries the cycle; the real work happens in SequenceBlockStarted.
            return false;
        }

        /// <summary>No condition ever fires this trigger (see <see cref="ShouldTrigger"/>).</summary>
        public override async Task Execute(ISequenceContainer context, IProgress<ApplicationStatus> progress, CancellationToken token)
        {
            // The adjustment runs from SequenceBlockStarted, when the block begins.
            await Task.CompletedTask;
        }

        /// <inheritdoc />
        public override object Clone()
        {
            return new NightFrontExposureCycleTrigger(this);
        }

        /// <inheritdoc />
        public override string ToString()
        {
            return $"Category: {Category}, Trigger: {nameof(NightFrontExposureCycleTrigger)}";
        }

        /// <summary>
        /// The cycle a container carries (its trigger's), warning once about one that did not
        /// deserialize; null when it carries none.
        /// </summary>
        internal static NightFrontExposureCycle CycleOf(ISequenceContainer container)
        {
            if (!(container is ITriggerable triggerable))
            {
                return null;
            }

            // Only the first cycle trigger on a container counts; any later ones are ignored.
            foreach (var trigger in triggerable.GetTriggersSnapshot() ?? Array.Empty<ISequenceTrigger>())
            {
                if (!(trigger is NightFrontExposureCycleTrigger found))
                {
                    continue;
                }

                var cycle = found.Cycle;
                // An unreadable cycle is warned about once per trigger; its container is then
                // counted as an ordinary one, not treated as an error.
                if (cycle == null && !found.warnedUnreadable)
                {
                    found.warnedUnreadable = true;
                    Logger.Warning("NightFront: '" + container.Name + "' carries an exposure cycle that cannot be read (" + found.ParseFailure +
                        "); its frames are counted as an ordinary container's.");
                }

                return cycle;
            }

            return null;
        }
    }
}
