using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using RenvaLix.NINA.Nightfront.Import;
using NINA.Core.Enum;
using NINA.Core.MyMessageBox;
using NINA.Profile.Interfaces;
using NINA.WPF.Base.Interfaces.Mediator;
using NINA.WPF.Base.Interfaces.ViewModel;

namespace RenvaLix.NINA.Nightfront.Sequencer {
    /// <summary>
    /// The Options tab's targets page: the NightFront config's targets as rows in an Active and a
    /// Planned column, the changes a row asks for written through nightfront-cli.exe, and the
    /// Framing Assistant's framing turned into a new target or into an existing one's position.
    /// </summary>
    public class NightFrontTargetsEditor : INotifyPropertyChanged {
        /// <summary>The refusal when the rows on the page were read from another file than the one a change would go to.</summary>
        internal const string ConfigChangedRefusal = "The NightFront config or data folder on the Setup tab changed since this page was loaded, so these rows may not describe the file a change would be written to. Nothing was changed. Press Reload first.";

        /// <summary>The refusal when the page shows the export snapshot.</summary>
        internal const string SidecarRefusal = "This page shows session-config.json, the export snapshot the NightFront app never opens, so a change written there would never reach your plans. Set your NightFront config on the Options tab. Nothing was changed.";

        /// <summary>The export snapshot an export leaves in the data folder.</summary>
        private const string SessionConfigFileName = "session-config.json";

        /// <summary>The Active Queue app's report of tonight's sky, in the data folder.</summary>
        internal const string FeasibilityReportFileName = "nightfront_feasibility.json";

        private readonly Func<string> configPath;
        private readonly Func<string> dataFolder;
        private readonly Func<IFramingAssistantVM> framingAssistant;
        private readonly Func<IProfileService> profileService;
        private readonly Func<IApplicationMediator> applicationMediator;

        /// <summary>The expansion keys of the headers the operator opened, kept across reloads.</summary>
        private readonly HashSet<string> expanded = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>The config the rows on the page were read from: a change must go to the same file.</summary>
        private string loadedConfigPath;

        private IReadOnlyList<NightFrontConfigTarget> targets = Array.Empty<NightFrontConfigTarget>();

        /// <summary>The target header the last Frame put in the Framing Assistant and saw land there.</summary>
        private NightFrontTargetRow lastFramed;

        private string status = string.Empty;
        private string feasibilityLine = string.Empty;
        private string templateName = string.Empty;
        private NightFrontFramingTargets.Framing framing;
        private IReadOnlyList<NightFrontNearbyTargetsReader.Candidate> nearbyCandidates = Array.Empty<NightFrontNearbyTargetsReader.Candidate>();
        private NightFrontNearbyTargetsReader.Candidate selectedNearby;

        public NightFrontTargetsEditor(Func<string> configPath, Func<string> dataFolder, Func<IFramingAssistantVM> framingAssistant, Func<IProfileService> profileService, Func<IApplicationMediator> applicationMediator) {
            this.configPath = configPath;
            this.dataFolder = dataFolder;
            this.framingAssistant = framingAssistant;
            this.profileService = profileService;
            this.applicationMediator = applicationMediator;
            ReloadCommand = new RelayCommand(Reload);
            SaveCommand = new AsyncRelayCommand(SaveAsync);
            EnableCommand = new AsyncRelayCommand<NightFrontTargetRow>(ToggleEnabledAsync);
            MoveCommand = new AsyncRelayCommand<NightFrontTargetRow>(MoveAsync);
            FrameCommand = new AsyncRelayCommand<NightFrontTargetRow>(FrameAsync);
            PreviewCommand = new AsyncRelayCommand(PreviewAsync);
            CreateCommand = new AsyncRelayCommand(CreateAsync);
            UpdateCommand = new AsyncRelayCommand(UpdateAsync);
            Reload();
        }

        /// <summary>The planner program the changes run through.</summary>
        internal Func<string> CliPathProvider { get; set; } =
            () => NightFrontMetadataPaths.ResolveCliPath(
                Properties.Settings.Default.NightFrontCliPath,
                System.Reflection.Assembly.GetExecutingAssembly().Location);

        /// <summary>The Active column: the config's Active targets, and the mosaics whose first panel is Active.</summary>
        public ObservableCollection<NightFrontTargetRow> ActiveRows { get; } = new ObservableCollection<NightFrontTargetRow>();

        /// <summary>The Planned column, read-only but for the move toggle.</summary>
        public ObservableCollection<NightFrontTargetRow> PlannedRows { get; } = new ObservableCollection<NightFrontTargetRow>();

        /// <summary>What the last action did, in words.</summary>
        public string Status {
            get => status;
            private set {
                status = value ?? string.Empty;
                RaisePropertyChanged();
            }
        }

        /// <summary>How the Active Queue app's check of tonight's sky went; empty without tonight's report.</summary>
        public string FeasibilityLine {
            get => feasibilityLine;
            private set {
                feasibilityLine = value ?? string.Empty;
                RaisePropertyChanged();
            }
        }

        /// <summary>True while a Requested count differs from the config.</summary>
        public bool HasUnsavedEdits => ActiveRows.Any(r => r.IsDirty);

        /// <summary>The template a new target is made from.</summary>
        public string TemplateName {
            get => templateName;
            set {
                templateName = value?.Trim() ?? string.Empty;
                RaisePropertyChanged();
            }
        }

        /// <summary>What the Framing Assistant framed at the last Preview; null before one.</summary>
        public NightFrontFramingTargets.Framing Framing {
            get => framing;
            private set {
                framing = value;
                RaisePropertyChanged();
            }
        }

        /// <summary>The config's targets near the framed position, nearest first.</summary>
        public IReadOnlyList<NightFrontNearbyTargetsReader.Candidate> NearbyCandidates {
            get => nearbyCandidates;
            private set {
                nearbyCandidates = value ?? Array.Empty<NightFrontNearbyTargetsReader.Candidate>();
                RaisePropertyChanged();
            }
        }

        /// <summary>The target an Update writes the framing into.</summary>
        public NightFrontNearbyTargetsReader.Candidate SelectedNearby {
            get => selectedNearby;
            set {
                selectedNearby = value;
                RaisePropertyChanged();
            }
        }

        public ICommand ReloadCommand { get; }

        /// <summary>Writes the Requested counts that differ from the config.</summary>
        public ICommand SaveCommand { get; }

        /// <summary>Enables or disables a group root.</summary>
        public ICommand EnableCommand { get; }

        /// <summary>Moves a group root to the other column.</summary>
        public ICommand MoveCommand { get; }

        /// <summary>Shows a header's target or mosaic in the Framing Assistant.</summary>
        public ICommand FrameCommand { get; }

        /// <summary>Reads what the Framing Assistant frames and the config's targets near it.</summary>
        public ICommand PreviewCommand { get; }

        /// <summary>Adds the previewed framing to the config as a new target.</summary>
        public ICommand CreateCommand { get; }

        /// <summary>Writes the previewed framing into the chosen nearby target.</summary>
        public ICommand UpdateCommand { get; }

        /// <summary>
        /// True when the config is the session-config.json snapshot an export left in the data folder.
        /// </summary>
        public static bool IsSessionConfigSidecar(string configPath, string folder) {
            if (string.IsNullOrWhiteSpace(configPath) || string.IsNullOrWhiteSpace(folder)) {
                return false;
            }
            return string.Equals(Path.GetFullPath(configPath), Path.GetFullPath(Path.Combine(folder, SessionConfigFileName)), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Why a change must not be written to <paramref name="configPath"/>: the rows were read from
        /// <paramref name="listedPath"/>, another file, or the file is the export snapshot. Null when it may.
        /// </summary>
        public static string WriteRefusal(string configPath, string folder, string listedPath) {
            if (!string.Equals(configPath, listedPath, StringComparison.Ordinal)) {
                return ConfigChangedRefusal;
            }
            return IsSessionConfigSidecar(configPath, folder) ? SidecarRefusal : null;
        }

        /// <summary>The config or the data folder setting changed: the rows on the page may describe another file now.</summary>
        public void NoteConfigSourceChanged() {
            if (!string.Equals(ResolvedConfigPath(), loadedConfigPath, StringComparison.Ordinal)) {
                Status = "The NightFront config or data folder changed since this page was loaded. Press Reload to read its targets.";
            }
        }

        /// <summary>Remembers which headers are open, so a reload opens them again.</summary>
        internal void NoteExpansionChanged(NightFrontTargetRow row) {
            if (row.IsExpanded) {
                expanded.Add(row.ExpansionKey);
            } else {
                expanded.Remove(row.ExpansionKey);
            }
        }

        /// <summary>A Requested count changed.</summary>
        internal void MarkDirty() => RaisePropertyChanged(nameof(HasUnsavedEdits));

        private string ResolvedConfigPath() => NightFrontMetadataPaths.ResolveConfigPath(configPath(), dataFolder());

        /// <summary>Reads the config's targets into the two columns, with tonight's feasibility captions.</summary>
        internal void Reload() {
            var folder = dataFolder();
            var path = ResolvedConfigPath();
            loadedConfigPath = path;
            var read = NightFrontConfigTargetReader.TryRead(path, string.IsNullOrWhiteSpace(folder) ? null : NightFrontMetadataPaths.GetLiveMetadataPath(folder));
            targets = read ?? Array.Empty<NightFrontConfigTarget>();
            ActiveRows.Clear();
            PlannedRows.Clear();
            foreach (var row in BuildRows(targets, plannedColumn: false)) {
                ActiveRows.Add(row);
            }
            foreach (var row in BuildRows(targets, plannedColumn: true)) {
                PlannedRows.Add(row);
            }
            ApplyFeasibility(folder, path);
            RaisePropertyChanged(nameof(HasUnsavedEdits));
            if (path == null) {
                Status = "Set your NightFront config on the Options tab to see its targets.";
            } else if (read == null) {
                Status = $"Could not read the targets of '{path}'.";
            } else {
                Status = $"{targets.Count} target{(targets.Count == 1 ? "" : "s")} from '{path}'." + (IsSessionConfigSidecar(path, folder) ? " " + SidecarRefusal : string.Empty);
            }
        }

        /// <summary>
        /// One column's rows in config order: a standalone target's header and filters, or a mosaic's group
        /// row, then each panel's header and filters. A mosaic sits in the column of its first panel.
        /// </summary>
        private List<NightFrontTargetRow> BuildRows(IReadOnlyList<NightFrontConfigTarget> all, bool plannedColumn) {
            var rows = new List<NightFrontTargetRow>();
            var mosaics = all.Where(t => t.IsMosaicPanel).GroupBy(MosaicKey).ToDictionary(g => g.Key, g => g.ToList());
            var done = new HashSet<string>(StringComparer.Ordinal);
            foreach (var target in all) {
                if (!target.IsMosaicPanel) {
                    if (target.IsActive != plannedColumn) {
                        AddTarget(rows, target, null, plannedColumn);
                    }
                    continue;
                }
                var key = MosaicKey(target);
                var panels = mosaics[key];
                if (!done.Add(key) || panels[0].IsActive == plannedColumn) {
                    continue;
                }
                var mosaic = NightFrontTargetRow.Mosaic(target.MosaicName, panels, plannedColumn);
                Add(rows, mosaic);
                foreach (var panel in panels) {
                    AddTarget(rows, panel, mosaic, plannedColumn);
                }
            }
            return rows;
        }

        private static string MosaicKey(NightFrontConfigTarget target) =>
            string.IsNullOrWhiteSpace(target.MosaicId) ? "name:" + target.MosaicName : "id:" + target.MosaicId;

        private void AddTarget(List<NightFrontTargetRow> rows, NightFrontConfigTarget target, NightFrontTargetRow mosaic, bool plannedColumn) {
            var header = NightFrontTargetRow.Header(target, mosaic, plannedColumn);
            Add(rows, header);
            foreach (var filter in target.Filters) {
                Add(rows, NightFrontTargetRow.ForFilter(target, filter, header, plannedColumn));
            }
        }

        private void Add(List<NightFrontTargetRow> rows, NightFrontTargetRow row) {
            row.Attach(this);
            if (row.IsHeader) {
                row.RestoreExpanded(expanded.Contains(row.ExpansionKey));
            }
            rows.Add(row);
        }

        /// <summary>
        /// Captions each target header with its verdict from the Active Queue app's report, when the
        /// report is tonight's.
        /// </summary>
        private void ApplyFeasibility(string folder, string path) {
            var reportPath = string.IsNullOrWhiteSpace(folder) ? null : Path.Combine(folder, FeasibilityReportFileName);
            var report = NightFrontFeasibilityReader.Read(reportPath);
            // Tonight is the site's night of the config, picked by NINA's profile location.
            if (report == null || report.NightDate != NightFrontSiteNight.Tonight(DateTime.UtcNow, profileService(), path, false, out _).Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)) {
                FeasibilityLine = string.Empty;
                return;
            }
            foreach (var row in ActiveRows.Concat(PlannedRows).Where(r => r.ConfigTarget != null)) {
                if (report.Targets.TryGetValue(row.ConfigTarget.NormalizedName, out var verdict)) {
                    row.FeasibilityCaption = verdict.Caption();
                }
            }
            FeasibilityLine = NightFrontFeasibilityReader.Describe(report, File.GetLastWriteTime(reportPath));
        }

        /// <summary>The flags that name a row's target to update-target: its mosaic id, or each panel's or the target's name.</summary>
        private static List<string> Addresses(NightFrontTargetRow row) {
            if (row.Kind != NightFrontTargetRow.RowKind.Mosaic) {
                return new List<string> { "--target-name=" + row.TargetName };
            }
            return !string.IsNullOrWhiteSpace(row.MosaicId)
                ? new List<string> { "--mosaic-id=" + row.MosaicId }
                : row.MosaicPanels.Select(p => "--target-name=" + p.Name).ToList();
        }

        private Task ToggleEnabledAsync(NightFrontTargetRow row) =>
            WriteAsync(path => Addresses(row).Select(address => new List<string> { "update-target", address, "--enabled=" + (row.SetsEnabledTo ? "true" : "false"), path }).ToList());

        private Task MoveAsync(NightFrontTargetRow row) =>
            WriteAsync(path => Addresses(row).Select(address => new List<string> { "update-target", address, "--category=" + (row.InPlannedColumn ? "ACTIVE" : "PLANNED"), path }).ToList());

        /// <summary>One update-target per target whose Requested counts were edited.</summary>
        private Task SaveAsync() {
            var edited = ActiveRows.Where(r => r.IsDirty).GroupBy(r => r.TargetName).ToList();
            return edited.Count == 0 ? Task.CompletedTask : WriteAsync(path => edited.Select(g => {
                var arguments = new List<string> { "update-target", "--target-name=" + g.Key };
                arguments.AddRange(g.Select(r => string.Format(CultureInfo.InvariantCulture, "--subframes={0}|{1}|{2}|{3}", r.Filter, r.ExposureSeconds, r.Gain, r.RequestedSubframes)));
                arguments.Add(path);
                return arguments;
            }).ToList(), allowUnsaved: true);
        }

        /// <summary>
        /// Runs each change, built for the config the rows were read from, then reads the config again.
        /// </summary>
        private async Task WriteAsync(Func<string, List<List<string>>> runsFor, bool allowUnsaved = false) {
            var path = ResolvedConfigPath();
            var refusal = WriteRefusal(path, dataFolder(), loadedConfigPath);
            if (refusal == null && !allowUnsaved && HasUnsavedEdits) {
                refusal = "Save or Reload the Requested edits first. Nothing was changed.";
            }
            if (refusal != null) {
                Status = refusal;
                return;
            }
            var said = new List<string>();
            foreach (var arguments in runsFor(path)) {
                var (exitCode, stdout, stderr) = await RunCliAsync(arguments);
                if (exitCode != 0) {
                    Reload();
                    Status = "nightfront-cli.exe refused: " + FirstLine(stderr);
                    return;
                }
                said.Add(FirstLine(stdout));
            }
            Reload();
            Status = string.Join(" ", said.Where(s => s.Length > 0));
        }

        /// <summary>
        /// Shows a target at its stored rotation, or a whole mosaic on the grid the planner recovers from
        /// its panels, and says whether NINA drew what it was sent.
        /// </summary>
        private async Task FrameAsync(NightFrontTargetRow row) {
            var vm = framingAssistant();
            if (vm == null || !row.IsFrameable) {
                Status = vm == null ? "NINA's Framing Assistant is not available." : row.FrameToolTip;
                return;
            }
            if (row.Kind != NightFrontTargetRow.RowKind.Mosaic) {
                var push = NightFrontFramingPush.ForTarget(row.ConfigTarget);
                applicationMediator()?.ChangeTab(ApplicationTab.FRAMINGASSISTANT);
                await vm.SetCoordinates(NightFrontFramingPush.BuildDeepSkyObject(push));
                var check = NightFrontFramingPush.Verify(vm, push);
                lastFramed = check.Verified ? row : null;
                Status = NightFrontFramingPush.Describe(push, check);
                return;
            }
            lastFramed = null;
            var optics = NightFrontMosaicFrame.ReadOptics(vm);
            var (exitCode, stdout, stderr) = await RunCliAsync(NightFrontMosaicFrame.BuildArguments(ResolvedConfigPath(), row.MosaicId, optics));
            if (exitCode != 0) {
                Status = NightFrontMosaicFrame.WithPanelsPointer($"Could not frame '{row.TargetName}' whole: nightfront-cli.exe mosaic-grid refused: {FirstLine(stderr)} Nothing was framed.");
                return;
            }
            var result = NightFrontMosaicFrame.Plan(NightFrontMosaicFrame.ParseReport(stdout, row.MosaicId), optics);
            if (result.Refusal != null) {
                Status = result.Refusal;
                return;
            }
            var plan = result.Plan;
            vm.HorizontalPanels = plan.Columns;
            vm.VerticalPanels = plan.Rows;
            if (plan.OverlapUnit == NightFrontMosaicFrame.PercentUnit) {
                vm.OverlapUnit = plan.OverlapUnit;
                vm.OverlapPercentage = plan.OverlapValue;
            } else if (plan.OverlapUnit == NightFrontMosaicFrame.PixelUnit) {
                vm.OverlapUnit = plan.OverlapUnit;
                vm.OverlapPixels = plan.OverlapValue;
            }
            applicationMediator()?.ChangeTab(ApplicationTab.FRAMINGASSISTANT);
            await vm.SetCoordinates(NightFrontFramingPush.BuildDeepSkyObject(plan.Push));
            Status = NightFrontMosaicFrame.Describe(plan, NightFrontMosaicFrame.VerifyGrid(vm, plan));
        }

        /// <summary>
        /// Reads what the Framing Assistant frames, and asks nightfront-cli.exe nearby-targets which of the
        /// config's targets already sit there, preselecting the one an Update would most likely mean.
        /// </summary>
        private async Task PreviewAsync() {
            var read = NightFrontFramingTargets.Read(framingAssistant());
            Framing = read;
            NearbyCandidates = null;
            SelectedNearby = null;
            if (read == null) {
                Status = NightFrontFramingTargets.Describe(null, TemplateName);
                return;
            }
            read.FramedNameInConfig = targets.Any(t => NightFrontTargetNames.SameTarget(t.Name, read.TargetName) || NightFrontTargetNames.SameTarget(t.MosaicName, read.TargetName));
            if (lastFramed != null && NightFrontTargetNames.SameTarget(lastFramed.TargetName, read.TargetName)) {
                read.ResolvedTargetName = lastFramed.TargetName;
            }
            var path = ResolvedConfigPath();
            var outPath = Path.Combine(Path.GetTempPath(), $"nightfront-nearby-{Guid.NewGuid():N}.json");
            try {
                var (exitCode, _, stderr) = await RunCliAsync(NightFrontFramingTargets.BuildNearbyTargetsArguments(path, read, outPath));
                var nearby = exitCode == 0 ? NightFrontNearbyTargetsReader.Read(outPath) : null;
                NearbyCandidates = nearby;
                SelectedNearby = NightFrontNearbyTargetsReader.PreselectFor(nearby, read.Panels.Count, read.TargetName, read.FramedNameInConfig, read.ResolvedMosaicId, read.ResolvedTargetName);
                var preview = NightFrontFramingTargets.Describe(read, TemplateName);
                Status = nearby == null
                    ? preview + " The config's targets near it could not be listed: " + FirstLine(stderr)
                    : preview + (nearby.Count == 0 ? " No target of the config is near it." : $" Near it in the config: {string.Join(", ", nearby.Select(c => c.Display))}.");
            } finally {
                File.Delete(outPath);
            }
        }

        /// <summary>Adds the previewed framing as a new target, or a mosaic of its panels, from the template.</summary>
        private async Task CreateAsync() {
            var read = Framing;
            if (read == null || string.IsNullOrWhiteSpace(read.TargetName) || string.IsNullOrWhiteSpace(TemplateName)) {
                Status = read == null ? "Press Preview first." : "Name the target in NINA's Framing Assistant and the template here, then Create.";
                return;
            }
            if (NearbyCandidates.Count > 0 && !Ask($"Near this position the config already holds {string.Join(", ", NearbyCandidates.Select(c => c.Name))}. Create '{read.TargetName}' as well?")) {
                return;
            }
            await WriteAsync(path => new List<List<string>> { NightFrontFramingTargets.BuildAddTargetsArguments(path, TemplateName, read.IsMosaic ? read.TargetName : null, read.TargetName, read.Panels, null) });
        }

        /// <summary>Writes the previewed framing's panels into the chosen nearby target.</summary>
        private async Task UpdateAsync() {
            var read = Framing;
            var chosen = SelectedNearby;
            var refusal = read == null ? "Press Preview first."
                : read.UpdateRefusal
                ?? (chosen == null ? "Choose the target to update from the list."
                : chosen.PanelCount != read.Panels.Count ? $"'{chosen.Name}' has {chosen.PanelCount} panel(s) and the framing {read.Panels.Count}. Nothing was changed."
                : null);
            if (refusal != null) {
                Status = refusal;
                return;
            }
            await WriteAsync(path => new List<List<string>> { NightFrontFramingTargets.BuildUpdateTargetArguments(path, chosen.MosaicId, chosen.Name, read.Panels) });
        }

        /// <summary>Runs the planner under the CLI lock, off the UI thread.</summary>
        private Task<(int ExitCode, string StandardOutput, string StandardError)> RunCliAsync(List<string> arguments) =>
            Task.Run(async () => {
                var cliPath = CliPathProvider();
                if (string.IsNullOrWhiteSpace(cliPath)) {
                    return (-1, string.Empty, "Could not find nightfront-cli.exe.");
                }
                using var cliLock = NightFrontCliLock.TryAcquire(NightFrontCliLock.DefaultWait, CancellationToken.None);
                if (!cliLock.Acquired) {
                    return (-1, string.Empty, "NightFront is busy planning right now. Try again in a minute.");
                }
                return await NightFrontCliRunner.RunAsync(cliPath, arguments, NightFrontMosaicFrame.CliTimeoutSeconds, CancellationToken.None).ConfigureAwait(false);
            });

        private static string FirstLine(string text) =>
            (text ?? string.Empty).Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? string.Empty;

        /// <summary>Yes/No through the host's message box.</summary>
        private static bool Ask(string question) =>
            MyMessageBox.Show(question, "NightFront", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxResult.No) == System.Windows.MessageBoxResult.Yes;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
