using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using RenvaLix.NINA.Nightfront.Import;
using RenvaLix.NINA.Nightfront.Sequencer;
using NINA.Core.Utility;
using NINA.Equipment.Interfaces.ViewModel;
using NINA.Profile.Interfaces;
using NINA.Sequencer.Interfaces.Mediator;
using NINA.WPF.Base.ViewModel;

namespace RenvaLix.NINA.Nightfront.Activity
{
    /// <summary>
    /// The NightFront activity panel: a docked, read-only view of what the plan did tonight.
    /// </summary>
    [Export(typeof(IDockableVM))]
    public class NightFrontActivityPanel : DockableVM
    {
        private readonly ISequenceMediator sequenceMediator;
        /// <summary>
        /// When this is null no flats are ever read: the refresh request returns at once and no
        /// metadata subscription is made.
        /// </summary>
        private readonly Func<string> dataFolder;
        private DispatcherTimer pinCheck;
        private NightFrontActivityLog log;
        private ObservableCollection<object> pinnedTargets;
        private NightFrontActivityFlatsView flats = NightFrontActivityFlatsView.Empty;
        private readonly object flatsReadLock = new object();

        /// <summary>
        /// Without a mediator the pin is never checked against the loaded sequence, and without a
        /// data folder the flats section stays empty.
        /// </summary>
        internal NightFrontActivityPanel(IProfileService profileService)
            : this(profileService, sequenceMediator: null, dataFolder: null)
        {
        }

        /// <summary>
        /// NINA's constructor. The mediator is what says whether the pinned targets are still
        /// loaded in the sequence.
        /// </summary>
        [ImportingConstructor]
        public NightFrontActivityPanel(IProfileService profileService, ISequenceMediator sequenceMediator)
            : this(profileService, sequenceMediator, () => NightFrontFolders.DataFolder)
        {
        }

        internal NightFrontActivityPanel(
            IProfileService profileService, ISequenceMediator sequenceMediator,
            Func<string> dataFolder)
            : base(profileService)
        {
            this.sequenceMediator = sequenceMediator;
            this.dataFolder = dataFolder;

            Title = "NightFront";
            HasSettings = false;
            try
            {
                ImageGeometry = NightFrontActivityIcon.Create();
            }
            catch (Exception ex)
            {
                // The icon is cosmetic; the panel works without one.
                Logger.Warning("NightFront: the panel icon could not be drawn: " + ex.Message);
            }

            // The log may be registered after the panel is built, so the panel follows its
            // registration rather than capturing it once here.
            NightFrontActivityLog.RegistrationChanged +=
                (sender, args) => Attach(NightFrontActivityLog.Current);
            // Attach runs on the UI thread. A registration raised from another thread is queued
            // there rather than applied here.
            Attach(NightFrontActivityLog.Current);

            // The flat work order is the plan's, so it is re-read whenever the plan metadata
            // changes rather than once here, where the metadata may not be written yet.
            if (dataFolder != null)
            {
                // The changed path is ignored. Any metadata change asks for one read of the live
                // file.
                NightFrontMetadataStore.Changed += path => RequestFlatsRefresh();
            }

            // The pin is checked against the loaded sequence on a timer.
            StartPinCheck();
            RequestFlatsRefresh();
        }

        /// <summary>Tonight's log. Null until a log is registered.</summary>
        public NightFrontActivityLog Log => log;

        /// <summary>What happened tonight.</summary>
        public ObservableCollection<NightFrontActivityEntryView> Entries => log?.Entries;

        /// <summary>Increases when a new entry is written; the list scrolls to its newest end then.</summary>
        public int ScrollToLatestRequest => log?.ScrollToLatestRequest ?? 0;

        /// <summary>The targets of the pinned plan.</summary>
        public ObservableCollection<object> PinnedTargets => pinnedTargets;

        public string PinnedHeading => NightFrontActivityText.PinnedHeading(log?.PinnedLabel);

        /// <summary>
        /// Why the pinned plan shows no targets, or null when it shows some.
        /// </summary>
        public string PinnedNote => PinnedNoteFor(
            hasPlan: pinnedTargets != null, targetRows: pinnedTargets?.Count ?? 0);

        public bool HasPinnedNote => PinnedNote != null;

        public string SaveProblem => log?.SaveProblem;

        public bool HasSaveProblem => !string.IsNullOrEmpty(SaveProblem);

        /// <summary>True when nothing has been logged yet.</summary>
        public bool HasNoEntries => (Entries?.Count ?? 0) == 0;

        /// <summary>The flat work order: what is still queued.</summary>
        public System.Collections.Generic.IReadOnlyList<NightFrontActivityFlatRow> FlatsQueued => flats.Queued;

        /// <summary>The flat work order: what shot since noon.</summary>
        public System.Collections.Generic.IReadOnlyList<NightFrontActivityFlatRow> FlatsDoneTonight => flats.DoneTonight;

        public string FlatsQueuedHeading => NightFrontActivityText.FlatsQueuedHeading(flats.Queued.Count);

        /// <summary>True when there is either a queue or a day's output to show; false collapses the Flats section.</summary>
        public bool HasFlats => !flats.IsEmpty;

        public bool HasFlatsDoneTonight => flats.DoneTonight.Count > 0;

        /// <summary>
        /// Set while a flats read is queued, so overlapping requests coalesce into one background read.
        /// </summary>
        private int flatsRefreshQueued;

        private void RequestFlatsRefresh()
        {
            // Exchange returns the previous flag. A 1 means a read is already queued, so this
            // request is folded into it.
            if (dataFolder == null || Interlocked.Exchange(ref flatsRefreshQueued, 1) == 1)
            {
                return;
            }

            Task.Run(() =>
            {
                // Cleared before the read, so a change that lands while this is reading queues
                // one more pass instead of being silently skipped.
                Interlocked.Exchange(ref flatsRefreshQueued, 0);
                try
                {
                    // The local clock is passed so that "since noon" is judged in local time.
                    RefreshFlatsFrom(dataFolder(), DateTime.Now);
                }
                catch (Exception ex)
                {
                    // The next pass tries again.
                    Logger.Debug("NightFront: the panel could not read the queued flats: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// The folder and clock are parameters so a caller can supply both instead of the panel's
        /// own.
        /// </summary>
        internal void RefreshFlatsFrom(string dataFolder, DateTime now)
        {
            // Reads can be requested from more than one place, so two passes can overlap;
            // the lock keeps them from running at once.
            lock (flatsReadLock)
            {
                RefreshFlatsUnlocked(dataFolder, now);
            }
        }

        private void RefreshFlatsUnlocked(string dataFolder, DateTime now)
        {
            NightFrontActivityFlatsView next;
            // A blank folder clears the table rather than keeping a stale one.
            if (string.IsNullOrWhiteSpace(dataFolder))
            {
                next = NightFrontActivityFlatsView.Empty;
            }
            else
            {
                var path = NightFrontMetadataPaths.GetLiveMetadataPath(dataFolder);
                // No live metadata file means no plan, so the table is emptied.
                if (!File.Exists(path))
                {
                    next = NightFrontActivityFlatsView.Empty;
                }
                else
                {
                    var metadata = NightFrontMetadataStore.PeekQuietly(path);
                    if (metadata.LoadFailed)
                    {
                        // A momentarily unreadable metadata file keeps the last table on screen
                        // until the next pass.
                        return;
                    }

                    next = NightFrontActivityFlats.From(
                        metadata.CalibrationRequirements, now, NightFrontCameraLacks.Current());
                }
            }

            // The view is swapped on the UI thread and all five flats properties are raised
            // together, since each one derives from the same view.
            OnUi(() =>
            {
                flats = next;
                RaisePropertyChanged(nameof(FlatsQueued));
                RaisePropertyChanged(nameof(FlatsDoneTonight));
                RaisePropertyChanged(nameof(FlatsQueuedHeading));
                RaisePropertyChanged(nameof(HasFlats));
                RaisePropertyChanged(nameof(HasFlatsDoneTonight));
            });
        }

        /// <summary>
        /// The note shown in place of the plan's targets: no plan yet, a plan without targets,
        /// or null when there are targets to show.
        /// </summary>
        public static string PinnedNoteFor(bool hasPlan, int targetRows)
        {
            if (!hasPlan)
            {
                return NightFrontActivityText.NoPlanYet;
            }
            // For example, (false, any count) gives NoPlanYet, (true, 0) gives EmptyPlan and
            // (true, 3) gives null.
            return targetRows == 0 ? NightFrontActivityText.EmptyPlan : null;
        }

        private void Attach(NightFrontActivityLog next)
        {
            OnUi(() =>
            {
                // Re-attaching the same log would subscribe its handlers twice.
                if (ReferenceEquals(log, next))
                {
                    return;
                }
                if (log != null)
                {
                    // The old log's handlers are removed before the swap, so a replaced log no
                    // longer drives this panel.
                    log.PropertyChanged -= Log_PropertyChanged;
                    log.Entries.CollectionChanged -= Entries_CollectionChanged;
                }
                log = next;
                if (log != null)
                {
                    log.PropertyChanged += Log_PropertyChanged;
                    log.Entries.CollectionChanged += Entries_CollectionChanged;
                }
                // A new log brings its own pin, so the pinned targets are rewired before
                // everything is raised.
                RepinUnlocked();
                RaiseAll();
            });
        }

        private void Log_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Other property names need no refresh here.
            switch (e.PropertyName)
            {
                case nameof(NightFrontActivityLog.PinnedContainer):
                    RepinUnlocked();
                    break;
                case nameof(NightFrontActivityLog.PinnedLabel):
                    RaisePropertyChanged(nameof(PinnedHeading));
                    break;
                case nameof(NightFrontActivityLog.ScrollToLatestRequest):
                    RaisePropertyChanged(nameof(ScrollToLatestRequest));
                    break;
                case nameof(NightFrontActivityLog.SaveProblem):
                    RaisePropertyChanged(nameof(SaveProblem));
                    RaisePropertyChanged(nameof(HasSaveProblem));
                    break;
            }
        }

        private void Entries_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            RaisePropertyChanged(nameof(HasNoEntries));
        }

        private void Pinned_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // The note depends on whether the pinned plan holds any targets.
            RaisePropertyChanged(nameof(PinnedNote));
            RaisePropertyChanged(nameof(HasPinnedNote));
        }

        private void RepinUnlocked()
        {
            var next = log?.PinnedContainer?.TargetSummaries;
            // Handlers are rewired only for a different collection instance. The properties below
            // are raised either way because the heading and note can change while the collection
            // stays the same.
            if (!ReferenceEquals(pinnedTargets, next))
            {
                if (pinnedTargets != null)
                {
                    pinnedTargets.CollectionChanged -= Pinned_CollectionChanged;
                }
                pinnedTargets = next;
                if (pinnedTargets != null)
                {
                    pinnedTargets.CollectionChanged += Pinned_CollectionChanged;
                }
            }
            RaisePropertyChanged(nameof(PinnedTargets));
            RaisePropertyChanged(nameof(PinnedHeading));
            RaisePropertyChanged(nameof(PinnedNote));
            RaisePropertyChanged(nameof(HasPinnedNote));
        }

        private void RaiseAll()
        {
            RaisePropertyChanged(nameof(Log));
            RaisePropertyChanged(nameof(Entries));
            RaisePropertyChanged(nameof(ScrollToLatestRequest));
            RaisePropertyChanged(nameof(HasNoEntries));
            RaisePropertyChanged(nameof(SaveProblem));
            RaisePropertyChanged(nameof(HasSaveProblem));
        }

        // --- following the loaded sequence ---------------------------------------------

        internal static readonly TimeSpan PinCheckInterval = TimeSpan.FromSeconds(30);

        private void StartPinCheck()
        {
            try
            {
                // With no application dispatcher no timer is made. The pin is then never checked,
                // and flats refresh only on metadata changes.
                var dispatcher = Application.Current?.Dispatcher;
                if (dispatcher == null)
                {
                    return;
                }
                // The timer is created on the application's dispatcher, so its ticks run on
                // the UI thread.
                dispatcher.BeginInvoke(new Action(() =>
                {
                    // The timer ticks every 30 s at Background priority. Each tick also requests a
                    // flats read so that "done tonight" keeps up without a metadata change.
                    pinCheck = new DispatcherTimer(
                        PinCheckInterval, DispatcherPriority.Background, (sender, args) =>
                        {
                            CheckPin();
                            RequestFlatsRefresh();
                        },
                        dispatcher);
                }));
            }
            catch (Exception ex)
            {
                // The pin is merely left as it was.
                Logger.Warning("NightFront: the panel cannot follow a change of sequence: " + ex.Message);
            }
        }

        private void CheckPin()
        {
            if (sequenceMediator == null)
            {
                return;
            }
            var pinned = log?.PinnedContainer;
            if (pinned == null)
            {
                return;
            }

            System.Collections.Generic.IEnumerable<global::NINA.Sequencer.Container.ISequenceContainer> loaded;
            try
            {
                // A null list from the mediator leads to an unknown answer below, so the pin is
                // kept.
                loaded = sequenceMediator
                    .GetAllTargetsInAdvancedSequence()
                    ?.Cast<global::NINA.Sequencer.Container.ISequenceContainer>()
                    .ToList();
            }
            catch (Exception)
            {
                // A sequence that cannot be read now is left alone until the next pass.
                return;
            }

            var inLoadedSequence = PinIsInLoadedSequence(pinned, loaded);
            // Only a definite false forgets the pin. An unknown answer leaves it pinned.
            if (inLoadedSequence == false)
            {
                log.ForgetPinnedContainer(pinned);
            }
        }

        /// <summary>
        /// Whether the pinned container's tree is the tree of a loaded target, or null when that
        /// cannot be told: no pin, no list, or no target loaded at all.
        /// </summary>
        internal static bool? PinIsInLoadedSequence(
            NightFrontContainer pinned,
            System.Collections.Generic.IEnumerable<global::NINA.Sequencer.Container.ISequenceContainer> loadedTargets)
        {
            if (pinned == null || loadedTargets == null)
            {
                return null;
            }

            // Matching is by root identity: the pin counts as loaded when any loaded target sits
            // in the same tree.
            var root = RootOf(pinned);
            var anyLoaded = false;
            foreach (var target in loadedTargets)
            {
                if (target == null)
                {
                    continue;
                }
                // This records that at least one non-null target was seen, which separates "not
                // found" from "nothing loaded".
                anyLoaded = true;
                if (ReferenceEquals(RootOf(target), root))
                {
                    return true;
                }
            }

            // No target loaded at all says nothing about the pin.
            return anyLoaded ? (bool?)false : null;
        }

        private static global::NINA.Sequencer.Container.ISequenceContainer RootOf(
            global::NINA.Sequencer.Container.ISequenceContainer container)
        {
            var node = container;
            // The walk stops after 1000 steps so that a cyclic Parent chain cannot loop forever.
            // The node reached at that point is then treated as the root.
            for (var depth = 0; depth < 1000 && node.Parent != null; depth++)
            {
                node = node.Parent;
            }
            return node;
        }

        private static void OnUi(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            // With no dispatcher, or when already on it, the action runs inline. Otherwise it is
            // queued, and the caller does not wait for it.
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                action();
                return;
            }
            dispatcher.BeginInvoke(action);
        }
    }
}
