using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NINA.Sequencer.Container;
using NINA.Sequencer.SequenceItem;
using RenvaLix.NINA.Nightfront.Import;

namespace RenvaLix.NINA.Nightfront.Sequencer
{
    /// <summary>
    /// Lets the operator choose the night's exoplanet transit at the telescope: it lists this evening's
    /// candidate transits, writes the operator's pick into the NightFront config as a reservation, and
    /// runs the transit it just reserved. This container stands aside when the sequence already carries
    /// the same transit (imported by Nightly Update or Replan from the night's plan).
    /// </summary>
    [ExportMetadata("Name", "NightFront Transit")]
    [ExportMetadata("Description", "Choose an exoplanet transit at the rig: lists the night's candidate transits from your NightFront config's site and cached transit elements, writes your pick back to the config as a reservation, and runs it. Place it where the transit should run (a transit-only night: Start, this container, End), or after Nightly Update when the night's plan already carries the transit, in which case it stands aside.")]
    [ExportMetadata("Icon", "NightFront_SVG")]
    [ExportMetadata("Category", "NightFront")]
    [Export(typeof(ISequenceItem))]
    [Export(typeof(ISequenceContainer))]
    [JsonObject(MemberSerialization.OptIn)]
    public class NightFrontTransitPicker : SequentialContainer
    {
        public const string DefaultName = "NightFront Transit";

        public NightFrontTransitPicker()
        {
            Name = DefaultName;
            ListCommand = new CommunityToolkit.Mvvm.Input.AsyncRelayCommand(
                () => LoadCandidatesAsync(refresh: false),
                () => !Busy);
            RefreshCommand = new CommunityToolkit.Mvvm.Input.AsyncRelayCommand(
                () => LoadCandidatesAsync(refresh: true),
                () => !Busy);
            PickCommand = new CommunityToolkit.Mvvm.Input.AsyncRelayCommand(
                PickAsync,
                () => !Busy && (SelectedCandidate?.Feasible ?? false));
            // Mirror the children into ShownItems whenever they change.
            if (Items is System.Collections.Specialized.INotifyCollectionChanged observable)
            {
                observable.CollectionChanged += (_, _) => MirrorItems();
            }
        }

        /// <summary>
        /// A mirror of Items for the views that show this container's children; updated on the UI
        /// thread (NightFrontUiThread.Post), so changes made from a worker thread are drained there.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<ISequenceItem> ShownItems { get; } =
            new System.Collections.ObjectModel.ObservableCollection<ISequenceItem>();

        private readonly object pendingShownGate = new object();
        private ISequenceItem[] pendingShownItems;

        /// <summary>
        /// Runs on any thread that changes Items. Only the latest snapshot is kept, and at most one
        /// drain is queued at a time. A burst of changes collapses into a single UI rebuild that
        /// shows the last state.
        /// </summary>
        private void MirrorItems()
        {
            var snapshot = Items.ToArray();
            bool needsDrain;
            lock (pendingShownGate)
            {
                // A null pending array means no drain is queued yet. If one is already queued, it
                // will pick up this newer snapshot, so posting again would only rebuild twice.
                needsDrain = pendingShownItems == null;
                pendingShownItems = snapshot;
            }
            if (needsDrain)
            {
                NightFrontUiThread.Post(ApplyPendingShownItems);
            }
        }

        /// <summary>
        /// Runs on the UI thread. The pending slot is taken and cleared under the lock, so a
        /// MirrorItems call that comes in after this point queues a fresh drain and is never lost.
        /// </summary>
        private void ApplyPendingShownItems()
        {
            ISequenceItem[] items;
            lock (pendingShownGate)
            {
                items = pendingShownItems;
                pendingShownItems = null;
            }
            // This can be null when an earlier drain already consumed the snapshot this post was
            // queued for.
            if (items == null)
            {
                return;
            }
            ShownItems.Clear();
            foreach (var item in items)
            {
                ShownItems.Add(item);
            }
        }

        [ImportingConstructor]
        public NightFrontTransitPicker(
            global::NINA.Profile.Interfaces.IProfileService profileService,
            global::NINA.Equipment.Interfaces.Mediator.ICameraMediator cameraMediator,
            global::NINA.Equipment.Interfaces.Mediator.IImagingMediator imagingMediator,
            global::NINA.WPF.Base.Interfaces.Mediator.IImageSaveMediator imageSaveMediator,
            global::NINA.WPF.Base.Interfaces.ViewModel.IImageHistoryVM imageHistoryVM,
            global::NINA.Equipment.Interfaces.Mediator.IFilterWheelMediator filterWheelMediator,
            global::NINA.Equipment.Interfaces.Mediator.IGuiderMediator guiderMediator,
            global::NINA.Equipment.Interfaces.Mediator.IFocuserMediator focuserMediator,
            global::NINA.WPF.Base.Interfaces.IAutoFocusVMFactory autoFocusVMFactory,
            global::NINA.Equipment.Interfaces.Mediator.ITelescopeMediator telescopeMediator,
            global::NINA.Equipment.Interfaces.Mediator.IRotatorMediator rotatorMediator,
            global::NINA.Equipment.Interfaces.Mediator.IDomeMediator domeMediator,
            global::NINA.Equipment.Interfaces.IDomeFollower domeFollower,
            global::NINA.PlateSolving.Interfaces.IPlateSolverFactory plateSolverFactory,
            global::NINA.Core.Utility.WindowService.IWindowServiceFactory windowServiceFactory,
            global::NINA.Astrometry.Interfaces.INighttimeCalculator nighttimeCalculator,
            global::NINA.WPF.Base.Interfaces.ViewModel.IFramingAssistantVM framingAssistantVM,
            global::NINA.WPF.Base.Interfaces.Mediator.IApplicationMediator applicationMediator,
            global::NINA.Equipment.Interfaces.IPlanetariumFactory planetariumFactory,
            IList<global::NINA.Sequencer.Utility.DateTimeProvider.IDateTimeProvider> dateTimeProviders)
            : this()
        {
            Importer = new NightFrontJsonImporter(
                profileService, cameraMediator, imagingMediator, imageSaveMediator,
                imageHistoryVM, filterWheelMediator, guiderMediator, focuserMediator, autoFocusVMFactory,
                telescopeMediator, rotatorMediator, domeMediator, domeFollower, plateSolverFactory,
                windowServiceFactory, nighttimeCalculator, framingAssistantVM, applicationMediator,
                planetariumFactory, dateTimeProviders,
                new NightFrontReadoutModeDefaults(
                    cameraMediator, profileService,
                    () => NightFrontFolders.DataFolder,
                    () => DateTime.Now),
                null);
            ProfileService = profileService;
        }

        internal NightFrontTransitPicker(NightFrontJsonImporter importer, global::NINA.Profile.Interfaces.IProfileService profileService)
            : this()
        {
            Importer = importer;
            ProfileService = profileService;
        }

        // Clone's copy: shares the original's imports and providers.
        private NightFrontTransitPicker(NightFrontTransitPicker copyMe) : this()
        {
            CopyMetaData(copyMe);
            Importer = copyMe.Importer;
            ProfileService = copyMe.ProfileService;
            Cli = copyMe.Cli;
            ConfigPathProvider = copyMe.ConfigPathProvider;
            DataFolderProvider = copyMe.DataFolderProvider;
            CliPathProvider = copyMe.CliPathProvider;
            UtcNow = copyMe.UtcNow;
            LogWarning = copyMe.LogWarning;
            // Keep the loaded filter choices.
            defaultFilter = copyMe.defaultFilter;
            foreach (var filter in copyMe.FilterOptions)
            {
                FilterOptions.Add(filter);
            }
        }

        internal NightFrontJsonImporter Importer { get; set; }
        internal global::NINA.Profile.Interfaces.IProfileService ProfileService { get; set; }

        /// <summary>The CLI runner handed to list and reserve calls.</summary>
        internal NightFrontTransitCandidates.CliRun Cli { get; set; }

        /// <summary>The transits offered in the dock.</summary>
        public ObservableCollection<NightFrontTransitCandidate> Candidates { get; } =
            new ObservableCollection<NightFrontTransitCandidate>();

        /// <summary>The filters the dock offers for the pick.</summary>
        public ObservableCollection<string> FilterOptions { get; } =
            new ObservableCollection<string>();

        /// <summary>The observing night whose transits are offered; set from the dock.</summary>
        private DateTime? nightDate;
        [JsonProperty]
        public DateTime? NightDate
        {
            get => nightDate;
            set
            {
                // Only the calendar date is kept. A time part would make later night comparisons
                // miss, since they compare yyyy-MM-dd text.
                nightDate = value?.Date;
                RaisePropertyChanged();
                // This runs after the field is set so the comparison uses the new night. Setting
                // the same night again leaves the list in place.
                ClearListIfNightChanged();
            }
        }

        private static string NightText(DateTime date) => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        /// <summary>
        /// Choosing another date after a list is on screen empties that list. A new pick is refused
        /// until List reruns.
        /// </summary>
        private void ClearListIfNightChanged()
        {
            // The list survives when nothing has been listed yet, when the date is cleared to
            // null, or when the date still matches the listed night.
            if (listedNightDate == null || !nightDate.HasValue || NightText(nightDate.Value) == listedNightDate)
            {
                return;
            }
            // Every listed-* field is dropped together. PickAsync and the baseline logic treat
            // listedNightDate, listedConfigPath and listedBaselineMinutes as describing the same
            // list.
            SyncCandidates(System.Array.Empty<NightFrontTransitCandidate>());
            SelectedCandidate = null;
            listedNightDate = null;
            listedConfigPath = null;
            listedBaselineMinutes = null;
            PickStatus = NightChangedStatus;
            PickCommand?.NotifyCanExecuteChanged();
        }

        /// <summary>The filter to image the pick through; chosen in the dock from the config's filters.</summary>
        private string selectedFilter;
        [JsonProperty]
        public string SelectedFilter
        {
            get => selectedFilter;
            set
            {
                selectedFilter = value;
                // Keep a value that is not among the listed filters selectable.
                if (!string.IsNullOrEmpty(value) && !FilterOptions.Contains(value))
                {
                    FilterOptions.Add(value);
                }
                RaisePropertyChanged();
                RaisePropertyChanged(nameof(FilterChoice));
            }
        }

        /// <summary>The config's default filter from the last list; null when none is set.</summary>
        private string defaultFilter;
        public string DefaultFilter => defaultFilter;

        /// <summary>The dock's label for the no-filter entry; null without a default.</summary>
        public string DefaultFilterLabel => defaultFilter == null ? null : "Default (" + defaultFilter + ")";

        /// <summary>
        /// The dock's filter binding: the default's label maps to a null SelectedFilter; an explicit
        /// choice stays its name.
        /// </summary>
        public string FilterChoice
        {
            // An empty SelectedFilter stands for "use the config default", and the dock shows that
            // as the default's label. With no default, the raw value is shown, which may be null.
            get => !string.IsNullOrEmpty(SelectedFilter) || defaultFilter == null ? SelectedFilter : DefaultFilterLabel;
            set
            {
                // A combobox pushes null while its ItemsSource is being rebuilt. Ignoring it keeps
                // that from wiping the operator's filter.
                if (value == null)
                {
                    return;
                }
                // Choosing the label stores null, so the reservation falls back to the config's
                // default filter instead of pinning its current name.
                SelectedFilter = value == DefaultFilterLabel ? null : value;
            }
        }

        /// <summary>The imported transit container's full sequence JSON, kept so the block survives NINA
        /// saving and re-importing this item.</summary>
        [JsonProperty]
        public string PickedSequenceJson { get; set; }

        /// <summary>The reservation the pick wrote into the NightFront config (null before the first
        /// pick; kept until replaced).</summary>
        [JsonProperty]
        public string PickedReservationId { get; set; }

        /// <summary>Whether the pick's reservation was written to the config.</summary>
        [JsonProperty]
        public bool PickWroteReservation { get; set; }

        // Persisted next to the sequence JSON so the picker can say what its transit is.
        [JsonProperty]
        public string PickedPlanetName { get; set; }
        [JsonProperty]
        public string PickedFilter { get; set; }
        [JsonProperty]
        public string PickedNightDate { get; set; }
        [JsonProperty]
        public DateTime? PickedWindowStartUtc { get; set; }
        [JsonProperty]
        public DateTime? PickedWindowEndUtc { get; set; }

        private NightFrontTransitCandidate selectedCandidate;
        public NightFrontTransitCandidate SelectedCandidate
        {
            get => selectedCandidate;
            set
            {
                selectedCandidate = value;
                RaisePropertyChanged();
                PickCommand?.NotifyCanExecuteChanged();
                // A selected row that cannot be picked explains itself right away. Feasible rows
                // leave the status as it was.
                if (value != null && !value.Feasible)
                {
                    PickStatus = value.PlanetName + " cannot be reserved: "
                        + (value.Reason ?? value.ReasonId ?? "its whole window cannot be observed") + ".";
                }
            }
        }

        internal const string NightChangedStatus = "Night changed: click List.";
        internal const string StaleListPickStatus = "The list is for another night: click List.";

        /// <summary>A refusal shown in the status line and logged as a warning.</summary>
        internal void Refuse(string line)
        {
            PickStatus = line;
            LogWarning($"NightFront: {DefaultName}: {line}");
        }

        private string pickStatus;
        /// <summary>The plugin's last step at the telescope.</summary>
        public string PickStatus
        {
            get => pickStatus;
            set { pickStatus = value; RaisePropertyChanged(); }
        }

        private string siteWarning = string.Empty;
        /// <summary>Set by ApplySite: non-empty when the list was computed at NINA's profile location
        /// rather than one of the config's sites (empty otherwise).</summary>
        public string SiteWarning
        {
            get => siteWarning;
            private set { siteWarning = value ?? string.Empty; RaisePropertyChanged(); RaisePropertyChanged(nameof(HasSiteWarning)); }
        }

        public bool HasSiteWarning => SiteWarning.Length > 0;

        /// <summary>One-line summary of the current pick (or that there is none) for the dock.</summary>
        public string PickSummary => string.IsNullOrEmpty(PickedReservationId)
            ? "No transit picked yet."
            : $"Picked: {PickedPlanetName} · night of {PickedNightDate} · {UtcClock(PickedWindowStartUtc)}–{UtcClock(PickedWindowEndUtc)} UTC · {PickedFilter}";

        internal static string UtcClock(DateTime? t)
            => t is DateTime value ? NightFrontUtc.AsUtc(value).ToString("HH:mm") : "?";

        private bool busy;
        /// <summary>True while a list or pick is running; the buttons disable.</summary>
        public bool Busy
        {
            get => busy;
            private set
            {
                busy = value;
                RaisePropertyChanged();
                // Every command's CanExecute reads Busy, so each one must be told when it flips.
                // Otherwise buttons stay disabled, or stay enabled, after a run.
                RaisePropertyChanged(nameof(CanChangeBaseline));
                ListCommand.NotifyCanExecuteChanged();
                RefreshCommand.NotifyCanExecuteChanged();
                PickCommand.NotifyCanExecuteChanged();
            }
        }

        public CommunityToolkit.Mvvm.Input.IAsyncRelayCommand ListCommand { get; }
        public CommunityToolkit.Mvvm.Input.IAsyncRelayCommand RefreshCommand { get; }
        public CommunityToolkit.Mvvm.Input.IAsyncRelayCommand PickCommand { get; }

        /// <summary>
        /// The baseline choices the dock offers, taken from the last list report; never persisted.
        /// </summary>
        public ObservableCollection<int> BaselineOptions { get; } =
            new ObservableCollection<int>();

        public bool HasBaselineChoices => BaselineOptions.Count > 0;

        /// <summary>The Baseline picker freezes while a List or Pick runs, like the other
        /// dock controls.</summary>
        public bool CanChangeBaseline => !Busy;

        private bool syncingBaseline;

        private int? selectedBaselineMinutes;

        /// <summary>The baseline the next List computes under; ignored when the report offers no
        /// choices. Choosing another value lists the night again under it.</summary>
        public int? SelectedBaselineMinutes
        {
            get => selectedBaselineMinutes;
            set
            {
                // Null and unchanged values are ignored. This stops a combobox reset or a re-set
                // of the same value from starting a redundant list run.
                if (!value.HasValue || value == selectedBaselineMinutes)
                {
                    return;
                }
                selectedBaselineMinutes = value;
                RaisePropertyChanged();
                // A relist is skipped while SyncBaseline or RestoreListedBaseline is adjusting the
                // value. Without this guard, a list run would restart itself whenever it adopted
                // the report's baseline.
                if (!syncingBaseline && !Busy)
                {
                    BaselineReload = LoadCandidatesAsync(refresh: false);
                }
            }
        }

        /// <summary>The list run the last baseline change started.</summary>
        internal Task BaselineReload { get; private set; }

        /// <summary>Sync the picker's baseline choices and selection with a new report.</summary>
        internal void SyncBaseline(NightFrontTransitCandidateReport report)
        {
            // The field is written directly and the options are edited by value, not cleared. This
            // keeps the combobox selection intact and avoids going back through the setter, which
            // would trigger a reload.
            syncingBaseline = true;
            try
            {
                var incoming = report?.BaselineMinutesChoices ?? System.Array.Empty<int>();
                foreach (var old in BaselineOptions.Where(m => !incoming.Contains(m)).ToList())
                {
                    BaselineOptions.Remove(old);
                }
                foreach (var added in incoming.Where(m => !BaselineOptions.Contains(m)))
                {
                    BaselineOptions.Add(added);
                }
                // With no choices offered, the baseline becomes null, so BaselineToSend sends
                // none.
                selectedBaselineMinutes = incoming.Count == 0 ? (int?)null : report.BaselineMinutes;
                RaisePropertyChanged(nameof(SelectedBaselineMinutes));
                RaisePropertyChanged(nameof(HasBaselineChoices));
            }
            finally { syncingBaseline = false; }
        }

        /// <summary>A refused listing restores the baseline the current rows were listed under.</summary>
        private void RestoreListedBaseline()
        {
            if (!listedBaselineMinutes.HasValue)
            {
                return;
            }
            // The guard stops this restore from starting yet another list run, which a refused
            // list would then refuse again.
            syncingBaseline = true;
            try { SelectedBaselineMinutes = listedBaselineMinutes; }
            finally { syncingBaseline = false; }
        }

        /// <summary>null when the report offered no baseline choices.</summary>
        private int? BaselineToSend => HasBaselineChoices ? selectedBaselineMinutes : null;

        internal Func<string> DataFolderProvider { get; set; } = () => NightFrontFolders.DataFolder;
        internal Func<string> ConfigPathProvider { get; set; } =
            () => Properties.Settings.Default.NightFrontConfigPath;
        internal Func<string> CliPathProvider { get; set; } =
            () => NightFrontMetadataPaths.ResolveCliPath(
                Properties.Settings.Default.NightFrontCliPath,
                System.Reflection.Assembly.GetExecutingAssembly().Location);
        internal Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;
        internal Action<string> LogWarning { get; set; } = m => global::NINA.Core.Utility.Logger.Warning(m);

        /// <summary>The night the last list reported: a new pick's night must match it.</summary>
        private string listedNightDate;
        /// <summary>The config the last list was read from: a new pick must edit the same file.</summary>
        private string listedConfigPath;
        /// <summary>
        /// The baseline the on-screen rows were computed under: a pick reserves under the same
        /// baseline.
        /// </summary>
        private int? listedBaselineMinutes;

        internal async Task LoadCandidatesAsync(bool refresh)
        {
            var folder = DataFolderProvider();
            var configPath = NightFrontMetadataPaths.ResolveConfigPath(ConfigPathProvider(), folder);
            var cliPath = CliPathProvider();
            // Both checks happen before Busy is set, so a refusal here never disables the buttons.
            // The baseline selection snaps back to the rows still on screen.
            if (string.IsNullOrWhiteSpace(configPath) || !File.Exists(configPath))
            {
                RestoreListedBaseline();
                Refuse("Set your NightFront config on the NightFront plugin's Options tab first.");
                return;
            }
            if (string.IsNullOrWhiteSpace(cliPath) || !File.Exists(cliPath))
            {
                RestoreListedBaseline();
                Refuse("Could not find nightfront-cli.exe, so nothing was listed.");
                return;
            }

            // The baseline is captured before the background run, so a change made while it runs
            // cannot alter what this run sends.
            var baseline = BaselineToSend;
            Busy = true;
            PickStatus = refresh
                ? "Fetching transit elements from ExoClock and the NASA Exoplanet Archive…"
                : "Listing the night's transits…";
            try
            {
                // The CLI call runs off the UI thread. The code after the await touches bound
                // collections, and it depends on the await resuming on the calling context.
                var (report, failure) = await Task.Run(() =>
                    NightFrontTransitCandidates.FetchAsync(
                        cliPath, configPath, NightDate, refresh, ProfileService, CancellationToken.None, Cli, baseline));
                if (failure != null)
                {
                    RestoreListedBaseline();
                    SiteWarning = string.Empty;
                    Refuse(failure);
                    return;
                }

                // These run in this order because ListStatus and PickAsync read the listed-*
                // fields, and SyncFilters needs the report's default filter before it picks a
                // selection.
                ApplySite(report);
                // The rows on screen now come from THIS config: a later pick must edit it.
                listedConfigPath = configPath;
                listedNightDate = report.NightDate;
                SyncBaseline(report);
                // This mirrors SyncBaseline's rule: with no choices in the report, a later pick
                // reserves with no baseline.
                listedBaselineMinutes = report.BaselineMinutesChoices.Count > 0 ? report.BaselineMinutes : (int?)null;
                SyncCandidates(report.Candidates);
                SyncFilters(report.Filters, report.DefaultFilter);
                PickStatus = ListStatus(report, NightFrontTargetsEditor.IsSessionConfigSidecar(configPath, folder));
            }
            finally
            {
                Busy = false;
            }
        }

        /// <summary>
        /// Applies a list report's notes and site source: logs the notes, and warns when the list was
        /// computed at NINA's profile location, which the dock keeps showing as SiteWarning.
        /// </summary>
        internal void ApplySite(
            NightFrontTransitCandidateReport report,
            Action<string> logInfo = null,
            Action<string> logWarning = null)
        {
            logInfo ??= m => global::NINA.Core.Utility.Logger.Info(m);
            foreach (var note in NightFrontReservationNotes.Clean(report?.Notes))
            {
                logInfo($"NightFront: {DefaultName}: transits: {note}");
            }
            var profileSite = NightFrontSiteNotes.IsUnlistedSource(report?.SiteSource);
            if (profileSite)
            {
                NightFrontSiteAnnouncer.LogCheck(
                    new[] { "Listed at NINA's profile location, which is not one of this config's sites." },
                    true, DefaultName, logInfo, logWarning);
            }
            SiteWarning = profileSite
                ? "Listed at NINA's profile location, which is not one of this config's sites."
                : string.Empty;
        }

        internal static string ListStatus(NightFrontTransitCandidateReport report, bool sidecar)
        {
            // Only the status "ok" reports counts. Any other status shows the CLI's message, or
            // the raw status when there is no message.
            var status = report.Status == "ok"
                ? $"{report.Candidates.Count} candidate transit(s) for the night of {report.NightDate}; {report.Candidates.Count(c => c.Feasible)} can be reserved."
                : report.Message ?? report.Status;
            if (report.Notes.Count > 0)
            {
                status += " " + string.Join(" ", report.Notes);
            }
            if (sidecar)
            {
                status += " " + SidecarPickNote;
            }
            return status;
        }

        /// <summary>Say on the dock that the config is the session-config.json sidecar: a pick into
        /// the sidecar would never reach the operator's plans.</summary>
        internal const string SidecarPickNote =
            "A pick needs your NightFront config set on the plugin's Options tab: session-config.json is an export snapshot the app never opens, so a reservation written there would never reach your plans.";

        /// <summary>The dock's pick refusal when the config changed after the list was read.</summary>
        internal const string ConfigChangedPickNote =
            "The NightFront config on the Options tab changed since this list was read, so nothing was reserved. Press List again.";

        /// <summary>Refuse a pick the last list does not vouch for: the config-changed note when the
        /// shared write guard reports a changed config, the sidecar note for any other refusal.</summary>
        internal static string PickRefusal(string configPath, string folder, string listedPath)
        {
            var refusal = NightFrontTargetsEditor.WriteRefusal(configPath, folder, listedPath);
            if (refusal == null)
            {
                return null;
            }
            // This matches the guard's exact wording. If that wording changes, every refusal falls
            // through to the sidecar note.
            return refusal == "The NightFront config or data folder on the Setup tab changed since this page was loaded, so these rows may not describe the file a change would be written to. Nothing was changed. Press Reload first."
                ? ConfigChangedPickNote
                : SidecarPickNote;
        }

        /// <summary>
        /// Adopt a list report's candidates into the exposed collection in place: a baseline change
        /// re-runs the list, and the dock's scroll position and row selection must survive it;
        /// <see cref="ObservableCollection{T}"/> can swap one row for another without resetting.
        /// </summary>
        internal void SyncCandidates(IReadOnlyList<NightFrontTransitCandidate> incoming)
        {
            // The selection is kept across a relist when the new list holds the same transit.
            var keep = SelectedCandidate;
            // Rows are overwritten position by position and only replaced when the reference
            // differs. Then any extra rows are trimmed from the end. For example, 5 old rows and 3
            // new rows give 3 replacements and 2 removals, with no collection Reset.
            for (var i = 0; i < incoming.Count; i++)
            {
                if (i < Candidates.Count)
                {
                    if (!ReferenceEquals(Candidates[i], incoming[i]))
                    {
                        Candidates[i] = incoming[i];
                    }
                }
                else
                {
                    Candidates.Add(incoming[i]);
                }
            }
            while (Candidates.Count > incoming.Count)
            {
                Candidates.RemoveAt(Candidates.Count - 1);
            }
            // The previous selection is matched by planet name and SameTransit, because relisted
            // rows are new objects. If no match is found, the selection becomes null.
            SelectedCandidate = keep == null
                ? null
                : incoming.FirstOrDefault(c => c.PlanetName == keep.PlanetName && SameTransit(c, keep));
        }

        /// <summary>Same transit across relists: the predicted mid time, with the window start as the
        /// fallback for rows with no predicted mid time.</summary>
        internal static bool SameTransit(NightFrontTransitCandidate a, NightFrontTransitCandidate b)
        {
            if (a.PredictedMidUtc is DateTime pa && b.PredictedMidUtc is DateTime pb)
            {
                // Predicted mid times within 10 minutes of each other count as the same event.
                // This absorbs the small shifts a relist under new elements or another baseline
                // can cause.
                return Math.Abs((pa - pb).TotalMinutes) <= 10;
            }
            // When either side has no predicted mid time, the window start text must match
            // exactly. Two rows that both have null text also match.
            return a.WindowStartUtcText == b.WindowStartUtcText;
        }

        /// <summary>
        /// Keep the filter list settled: drop filters the report no longer lists (but never the
        /// default's label or the current selection), put the default's label first, add the listed
        /// filters, and choose a filter when the selection is empty or no longer listed. Removal is by
        /// name, not by index, so the combobox keeps its selection.
        /// </summary>
        internal void SyncFilters(IReadOnlyList<NightFrontTransitFilter> filters, string defaultFilter = null)
        {
            // An empty default is stored as null, so DefaultFilterLabel and the "no default"
            // checks all agree.
            this.defaultFilter = string.IsNullOrEmpty(defaultFilter) ? null : defaultFilter;
            var label = DefaultFilterLabel;
            var names = filters.Select(f => f.Name).ToList();
            // ToList takes a copy first because FilterOptions is modified inside the loop. The
            // current selection is kept even when it is no longer listed, so the combobox does not
            // lose it mid-bind.
            foreach (var old in FilterOptions
                .Where(n => n != label && !names.Contains(n) && n != SelectedFilter)
                .ToList())
            {
                FilterOptions.Remove(old);
            }
            if (label != null && !FilterOptions.Contains(label))
            {
                FilterOptions.Insert(0, label);
            }
            foreach (var name in names.Where(n => !FilterOptions.Contains(n)))
            {
                FilterOptions.Add(name);
            }
            if (string.IsNullOrEmpty(SelectedFilter) || !names.Contains(SelectedFilter))
            {
                // With a default, no explicit filter is chosen, so the default label shows.
                // Without one, the first filter that has listed exposures is used, or else the
                // first filter name.
                SelectedFilter = label != null
                    ? null
                    : filters.FirstOrDefault(f => f.ListedExposures.Count > 0)?.Name ?? names.FirstOrDefault();
            }
            RaisePropertyChanged(nameof(DefaultFilterLabel));
            RaisePropertyChanged(nameof(FilterChoice));
        }

        internal async Task PickAsync()
        {
            var candidate = SelectedCandidate;
            if (candidate == null)
            {
                Refuse("Choose a transit from the list first.");
                return;
            }
            // Night date changed after the list was read: the rows belong to another night; refuse
            // until List reruns.
            if (nightDate.HasValue && NightText(nightDate.Value) != listedNightDate)
            {
                Refuse(StaleListPickStatus);
                return;
            }
            if (!candidate.Feasible)
            {
                Refuse(candidate.PlanetName + " cannot be reserved: "
                    + (candidate.Reason ?? candidate.ReasonId ?? "its whole window cannot be observed") + ".");
                return;
            }
            // A filter is needed to reserve, from the dock's combobox or a declared filter default.
            if (string.IsNullOrWhiteSpace(SelectedFilter) && defaultFilter == null)
            {
                Refuse("Choose the filter the transit is imaged through.");
                return;
            }
            // A running transit is not replaced by a new pick.
            if (Status == global::NINA.Core.Enum.SequenceEntityStatus.RUNNING)
            {
                Refuse("This transit is running; pick another after it ends.");
                return;
            }
            // Only the parameterless constructor leaves Importer null. Without it, a reservation
            // would be written that could never be turned into children.
            if (Importer == null)
            {
                Refuse("This container cannot import a transit (it was not created by NINA). Drag a new NightFront Transit from the palette.");
                return;
            }

            var folder = DataFolderProvider();
            var configPath = NightFrontMetadataPaths.ResolveConfigPath(ConfigPathProvider(), folder);
            // A listed candidate is trusted only for the config it was listed from.
            var refusal = PickRefusal(configPath, folder, listedConfigPath);
            if (refusal != null)
            {
                Refuse(refusal);
                return;
            }
            var cliPath = CliPathProvider();
            if (string.IsNullOrWhiteSpace(cliPath) || !File.Exists(cliPath))
            {
                Refuse("Could not find nightfront-cli.exe, so nothing was reserved.");
                return;
            }

            Busy = true;
            PickStatus = "Reserving " + candidate.PlanetName + "…";
            try
            {
                // A null filter lets the CLI use the config's default filter. The earlier check
                // made sure one exists.
                var filter = string.IsNullOrWhiteSpace(SelectedFilter) ? null : SelectedFilter;
                // Repicking replaces this instruction's own reservation so reservations do not stack.
                var replace = PickWroteReservation ? PickedReservationId : null;
                // The baseline the rows on screen were listed under.
                var baseline = listedBaselineMinutes;
                var result = await Task.Run(() => NightFrontTransitCandidates.ReserveAsync(
                    cliPath, configPath, listedNightDate, candidate, filter, replace, ProfileService, Cli,
                    CancellationToken.None, baseline));
                if (result.Failure != null)
                {
                    // Nothing was reserved: the instance keeps whatever it imported before.
                    Refuse(result.Failure);
                    return;
                }

                ApplyPick(result, candidate, filter);
            }
            finally
            {
                Busy = false;
            }
        }

        /// <summary>Replace the imported children with the picked transit, persist it, and say what happened.</summary>
        private void ApplyPick(NightFrontTransitReserveResult result, NightFrontTransitCandidate candidate, string filter)
        {
            IList<ISequenceItem> imported;
            // By this point the reservation may already be in the config. An import failure leaves
            // the old children and Picked* fields untouched while the summary reports the write.
            try
            {
                imported = Importer.Import(result.SequenceJson);
            }
            catch (Exception ex)
            {
                Refuse(result.Summary + " But its container could not be imported here (" + ex.Message + "); pick it again after updating the plugin.");
                return;
            }
            var transit = imported.OfType<NightFrontTransitContainer>().FirstOrDefault();
            // A result that did not write still counts as written when it re-imports this instance's
            // own earlier reservation.
            var wrote = result.Wrote || (PickWroteReservation && transit?.ReservationId == PickedReservationId);

            // Children are replaced before the Picked* fields are set, matching the JSON that
            // Execute later re-imports.
            ReplaceChildren(imported);
            PickedSequenceJson = result.SequenceJson;
            PickedReservationId = transit?.ReservationId;
            PickWroteReservation = wrote;
            PickedPlanetName = candidate.PlanetName;
            // The filter named in the imported block wins. After that comes the dock's choice,
            // then the config default.
            PickedFilter = FilterOf(transit) ?? filter ?? defaultFilter;
            PickedNightDate = listedNightDate;
            PickedWindowStartUtc = transit?.WindowStartUtc;
            PickedWindowEndUtc = transit?.WindowEndUtc;
            RaisePropertyChanged(nameof(PickSummary));

            PickStatus = PickStatusOf(result);
            foreach (var note in result.Notes)
            {
                global::NINA.Core.Utility.Logger.Info($"NightFront: {DefaultName}: reserve-transit: {note}");
            }
            global::NINA.Core.Utility.Logger.Info($"NightFront: {DefaultName}: {result.Summary}");
            Activity.NightFrontActivityLog.Record("transit", "info", result.Summary);
        }

        /// <summary>The pick's dock status: the result's summary plus its notes.</summary>
        internal static string PickStatusOf(NightFrontTransitReserveResult result)
            => result.Notes.Count == 0 ? result.Summary : result.Summary + " " + string.Join(" ", result.Notes);

        /// <summary>The filter the transit images through (its switch filter child's filter name).</summary>
        internal static string FilterOf(global::NINA.Sequencer.Container.ISequenceContainer container)
        {
            if (container == null)
            {
                return null;
            }
            // This is a depth-first search that returns the first SwitchFilter with a non-empty
            // name in child order, including nested containers.
            foreach (var item in container.GetItemsSnapshot() ?? Enumerable.Empty<ISequenceItem>())
            {
                if (item is global::NINA.Sequencer.SequenceItem.FilterWheel.SwitchFilter sw)
                {
                    if (!string.IsNullOrEmpty(sw.Filter?.Name))
                    {
                        return sw.Filter.Name;
                    }
                }
                if (item is global::NINA.Sequencer.Container.ISequenceContainer sub && FilterOf(sub) is string nested)
                {
                    return nested;
                }
            }
            return null;
        }

        private void ReplaceChildren(IEnumerable<ISequenceItem> items)
        {
            // ToList copies the children first because Remove changes Items during the loop.
            foreach (var child in Items.ToList())
            {
                Remove(child);
            }
            foreach (var child in items)
            {
                Add(child);
            }
        }

        /// <summary>The run decision's outcome: the line and whether it is a warning or
        /// information.</summary>
        internal sealed record StandAside(string Line, bool Warn);

        /// <summary>
        /// The run decision: null runs the picked transit. Otherwise stand aside when nothing was
        /// picked, when the sequence already holds the same reservation (imported by Nightly Update or
        /// Replan from the night's plan), or when the pick's window has ended.
        /// </summary>
        internal StandAside RunDecision(DateTime nowUtc)
        {
            // The order matters. A missing pick is checked first, then a duplicate in the plan,
            // and then only the window end. So a duplicate is reported quietly even after its
            // window has passed.
            if (string.IsNullOrEmpty(PickedReservationId))
            {
                return new StandAside(
                    $"{DefaultName}: no transit was picked, so nothing ran. List the night's transits and pick one.",
                    Warn: true);
            }
            var duplicate = FindImportedDuplicate(this);
            if (duplicate != null)
            {
                return new StandAside(
                    $"{DefaultName}: {PickedPlanetName} is already in this sequence (\"{duplicate.Name}\", "
                    + "imported by Nightly Update or Replan from the night's plan), so this container stood aside.",
                    Warn: false);
            }
            // The end time must be reached, not just approached. A pick with no stored end never
            // stands aside on time.
            if (PickedWindowEndUtc is DateTime end && nowUtc >= NightFrontUtc.AsUtc(end))
            {
                // The pick's window has ended: there is nothing left to run.
                if (NightFrontContainer.FindAnywhere(this) != null)
                {
                    return new StandAside(
                        $"{DefaultName}: the picked transit {PickedPlanetName} (night of {PickedNightDate}) "
                        + $"ended at {NightFrontUtc.AsUtc(end):HH:mm} UTC; it may have run in the night's plan, "
                        + "so this container stood aside.",
                        Warn: false);
                }
                return new StandAside(
                    $"{DefaultName}: the picked transit {PickedPlanetName} (night of {PickedNightDate}) "
                    + $"ended at {NightFrontUtc.AsUtc(end):HH:mm} UTC, so it did not run. Pick tonight's transit.",
                    Warn: true);
            }
            return null;
        }

        /// <summary>A transit container with this pick's reservation id that is already in the
        /// sequence: the whole tree from the root is searched, skipping the picker itself.</summary>
        internal static NightFrontTransitContainer FindImportedDuplicate(NightFrontTransitPicker picker)
        {
            string id = picker?.PickedReservationId;

            NightFrontTransitContainer Find(ISequenceItem item)
            {
                // The picker's own children hold the same reservation id, so the picker's subtree
                // is excluded to keep it from matching itself.
                if (ReferenceEquals(item, picker))
                {
                    return null;
                }
                if (item is NightFrontTransitContainer transit && transit.ReservationId == id)
                {
                    return transit;
                }
                if (item is global::NINA.Sequencer.Container.ISequenceContainer container)
                {
                    foreach (var child in container.GetItemsSnapshot() ?? Enumerable.Empty<ISequenceItem>())
                    {
                        var found = Find(child);
                        if (found != null)
                        {
                            return found;
                        }
                    }
                }
                return null;
            }

            // Without an id, any transit container with a null or empty id could match, so the
            // search is skipped.
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }
            ISequenceItem root = picker;
            // The search climbs to the root so that transits imported anywhere in the sequence,
            // not just among siblings, count as duplicates.
            while (root.Parent != null)
            {
                root = root.Parent;
            }
            return Find(root);
        }

        /// <summary>True the first time a line is said in the current observing night.</summary>
        private DateTime? saidNight;
        private readonly HashSet<string> saidTonight = new HashSet<string>();
        internal bool FirstTonight(string line, DateTime nowUtc)
        {
            // The key is the observing night, not the UTC date. A night that crosses midnight UTC
            // still counts as one night, so the same line is not repeated after 00:00.
            var night = NightFrontMetadataPaths.ObservingNight(NightFrontUtc.AsUtc(nowUtc)).Date;
            // The lock covers a check-and-reset followed by an add. Execute and other callers may
            // reach this from different threads.
            lock (saidTonight)
            {
                if (saidNight != night)
                {
                    saidTonight.Clear();
                    saidNight = night;
                }
                // Null lines share the empty-string key. Add returns false for a line already said
                // tonight.
                return saidTonight.Add(line ?? string.Empty);
            }
        }

        public override async Task Execute(IProgress<global::NINA.Core.Model.ApplicationStatus> progress, CancellationToken token)
        {
            var now = UtcNow();
            if (RunDecision(now) is StandAside decision)
            {
                // The status always updates, but notifications and the activity log only fire once
                // per line per night. This keeps repeated loops from flooding them.
                PickStatus = decision.Line;
                if (FirstTonight(decision.Line, now))
                {
                    if (decision.Warn)
                    {
                        Activity.NightFrontNotify.Warning(decision.Line, "transit");
                    }
                    else
                    {
                        global::NINA.Core.Utility.Logger.Info("NightFront: " + decision.Line);
                        Activity.NightFrontActivityLog.Record("transit", "info", decision.Line);
                    }
                }
                // Skip the children that have not run so the sequence moves past them.
                foreach (var item in GetItemsSnapshot())
                {
                    if (item.Status == global::NINA.Core.Enum.SequenceEntityStatus.CREATED)
                    {
                        item.Skip();
                    }
                }
                return;
            }

            // Run fresh children imported from the picked transit's saved JSON.
            if (Importer != null && !string.IsNullOrEmpty(PickedSequenceJson))
            {
                // The block is rebuilt from the saved JSON on every run. After a save and reload,
                // or a reset of the sequence, the transit therefore runs with newly created
                // children rather than the ones already shown.
                ReplaceChildren(Importer.Import(PickedSequenceJson));
            }

            await base.Execute(progress, token);
        }

        /// <summary>
        /// Flags a missing or ended pick as an issue.
        /// </summary>
        public override bool Validate()
        {
            // Base issues are merged through the return value only. Issues is then overwritten
            // with this container's own list.
            var ok = base.Validate();
            var issues = new List<string>();
            if (string.IsNullOrEmpty(PickedReservationId))
            {
                issues.Add("No transit picked: press List, choose a transit and a filter, then Pick.");
            }
            else if (PickedWindowEndUtc is DateTime end && UtcNow() >= NightFrontUtc.AsUtc(end))
            {
                issues.Add($"The picked transit {PickedPlanetName} ended at {NightFrontUtc.AsUtc(end):HH:mm} UTC on the night of {PickedNightDate}; pick again.");
            }
            Issues = issues;
            // The notification is posted to the UI thread because Validate can be called from the
            // sequencer's worker thread.
            NightFrontUiThread.Post(() => RaisePropertyChanged(nameof(Issues)));
            return issues.Count == 0 && ok;
        }

        public override object Clone()
        {
            // The copy constructor brings the shared services and filter options first. This
            // matters because the SelectedFilter initializer adds a value to FilterOptions when it
            // is missing, and NightDate's setter only clears a list on a listed night, which a
            // fresh clone never has.
            var clone = new NightFrontTransitPicker(this)
            {
                NightDate = NightDate,
                SelectedFilter = SelectedFilter,
                PickedSequenceJson = PickedSequenceJson,
                PickedReservationId = PickedReservationId,
                PickWroteReservation = PickWroteReservation,
                PickedPlanetName = PickedPlanetName,
                PickedFilter = PickedFilter,
                PickedNightDate = PickedNightDate,
                PickedWindowStartUtc = PickedWindowStartUtc,
                PickedWindowEndUtc = PickedWindowEndUtc,
            };
            // Children, conditions and triggers are deep-cloned one by one. The copy constructor
            // does not carry them over.
            foreach (var item in Items)
            {
                clone.Add((ISequenceItem)item.Clone());
            }
            foreach (var condition in Conditions)
            {
                clone.Add((global::NINA.Sequencer.Conditions.ISequenceCondition)condition.Clone());
            }
            foreach (var trigger in Triggers)
            {
                clone.Add((global::NINA.Sequencer.Trigger.ISequenceTrigger)trigger.Clone());
            }
            return clone;
        }

        public override string ToString()
        {
            return $"Category: {Category}, Item: {nameof(NightFrontTransitPicker)}, Picked: {PickedPlanetName ?? "none"}";
        }
    }
}
