using CommunityToolkit.Mvvm.ComponentModel;
using RenvaLix.NINA.Nightfront.Import;
using RenvaLix.NINA.Nightfront.Properties;
using Newtonsoft.Json;
using NINA.Core.Utility;
using NINA.Core.Enum;
using NINA.Core.Model;
using NINA.Core.Model.Equipment;
using NINA.Equipment.Interfaces.Mediator;
using NINA.Profile.Interfaces;
using NINA.Sequencer.Container;
using NINA.Sequencer.DragDrop;
using NINA.Sequencer.SequenceItem;
using NINA.Sequencer.SequenceItem.FilterWheel;
using NINA.Sequencer.Validations;
using NINA.WPF.Base.Interfaces;
using NINA.WPF.Base.Interfaces.ViewModel;
using NINA.WPF.Base.Utility.AutoFocus;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace RenvaLix.NINA.Nightfront.Sequencer
{
    /// <summary>
    /// The NightFront filter-offset instruction: a bracketed autofocus of every due filter within a budget, by
    /// default the evening twilight while the Sun goes from −12° to −18°.
    /// </summary>
    [ExportMetadata("Name", "NightFront Filter Offsets")]
    [ExportMetadata("Description", "Measures filter focus offsets by bracketed autofocus (reference, filter, reference, …) over the filters your NightFront targets use that are due (not yet settled, or not measured within the Refresh days; none due finishes at once), least-measured first, within a budget (default: the evening twilight while the Sun goes from −12° to −18°). Offsets that pass the gates are committed to NINA's filter offset table automatically — nothing waits for a click. Needs 'Manage filter offsets' and a reference filter on the NightFront Options tab.")]
    [ExportMetadata("Icon", "AutoFocusSVG")]
    [ExportMetadata("Category", "NightFront")]
    [Export(typeof(ISequenceItem))]
    [JsonObject(MemberSerialization.OptIn)]
    public class NightFrontFilterOffsetsInstruction : SequenceItem, IValidatable
    {
        private readonly IProfileService profileService;
        private readonly ICameraMediator cameraMediator;
        private readonly IFocuserMediator focuserMediator;
        private readonly IFilterWheelMediator filterWheelMediator;
        // Used to run each autofocus and to append its report to the image history.
        private readonly IImageHistoryVM history;
        private readonly IAutoFocusVMFactory autoFocusVMFactory;

        [ImportingConstructor]
        public NightFrontFilterOffsetsInstruction(IProfileService profileService,
                                                  ICameraMediator cameraMediator,
                                                  IFocuserMediator focuserMediator,
                                                  IFilterWheelMediator filterWheelMediator,
                                                  IImageHistoryVM history,
                                                  IAutoFocusVMFactory autoFocusVMFactory)
        {
            this.profileService = profileService;
            this.cameraMediator = cameraMediator;
            this.focuserMediator = focuserMediator;
            this.filterWheelMediator = filterWheelMediator;
            this.history = history;
            this.autoFocusVMFactory = autoFocusVMFactory;
        }

        private NightFrontFilterOffsetsInstruction(NightFrontFilterOffsetsInstruction copyMe)
            : this(copyMe.profileService, copyMe.cameraMediator, copyMe.focuserMediator,
                   copyMe.filterWheelMediator, copyMe.history, copyMe.autoFocusVMFactory)
        {
            CopyMetaData(copyMe);
            BudgetMinutes = copyMe.BudgetMinutes;
            RefreshDays = copyMe.RefreshDays;
            // The seams are copied, so a clone uses the same clock, timer, providers and wait as
            // the instance it was copied from.
            UtcNow = copyMe.UtcNow;
            BudgetTimer = copyMe.BudgetTimer;
            CommitterProvider = copyMe.CommitterProvider;
            FocuserConsumerProvider = copyMe.FocuserConsumerProvider;
            Delay = copyMe.Delay;
        }

        public override object Clone()
        {
            return new NightFrontFilterOffsetsInstruction(this);
        }

        /// <summary>
        /// The budget override in minutes; 0 (the default) means to the Sun going from −12° to −18° for a run
        /// starting now.
        /// </summary>
        [JsonProperty]
        public int BudgetMinutes
        {
            get => budgetMinutes;
            // Values are clamped, not rejected, so a stored or typed value outside 0 to 720
            // minutes quietly becomes the nearest limit.
            set { budgetMinutes = Math.Clamp(value, 0, MaxBudgetMinutes); RaisePropertyChanged(); }
        }
        private int budgetMinutes;

        /// <summary>
        /// How many days a measurement is trusted before a filter counts as due again.
        /// </summary>
        [JsonProperty]
        public int RefreshDays
        {
            get => refreshDays;
            // Clamped to 0 to 365; 0 is passed on to the runner unchanged.
            set { refreshDays = Math.Clamp(value, 0, MaxRefreshDays); RaisePropertyChanged(); }
        }
        private int refreshDays = NightFrontFilterOffsetsPlanning.DefaultRefreshDays;

        internal const int MaxBudgetMinutes = 12 * 60;
        internal const int MaxRefreshDays = 365;

        private bool warnedNullIsland;

        public string StatusMessage { get => statusMessage; private set { statusMessage = value; RaisePropertyChangedOnUIThread(); } }
        private string statusMessage = "Not yet run";

        public bool? LastRunSucceeded { get => lastRunSucceeded; private set { lastRunSucceeded = value; RaisePropertyChangedOnUIThread(); } }
        private bool? lastRunSucceeded;

        public DateTime? LastRunTimestamp { get => lastRunTimestamp; private set { lastRunTimestamp = value; RaisePropertyChangedOnUIThread(); } }
        private DateTime? lastRunTimestamp;

        public IList<string> Issues { get; set; } = new List<string>();

        // Test seams. The provider seams let a test substitute the process-wide singletons (null exercises the
        // "plugin's committer is not available" branch); the rest replace the clock, the wait, and the budget timer.
        internal Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;
        internal Func<NightFrontFilterOffsetsCommitter?> CommitterProvider { get; set; } = () => NightFrontFilterOffsetsServices.Committer;
        internal Func<NightFrontFocuserConsumer?> FocuserConsumerProvider { get; set; } = () => NightFrontFilterOffsetsServices.FocuserConsumer;
        internal Func<TimeSpan, Task>? Delay { get; set; }
        internal Func<TimeSpan, CancellationTokenSource>? BudgetTimer { get; set; }

        public bool Validate()
        {
            var issues = new List<string>();

            if (!IsConnected(() => cameraMediator?.GetInfo()?.Connected))
                issues.Add("The camera is not connected.");
            if (!IsConnected(() => focuserMediator?.GetInfo()?.Connected))
                issues.Add("The focuser is not connected.");
            if (!IsConnected(() => filterWheelMediator?.GetInfo()?.Connected))
                issues.Add("The filter wheel is not connected.");

            // Issues is replaced at each validation, so it only lists problems found on the latest
            // check.
            Issues = issues;
            return issues.Count == 0;
        }

        private static bool IsConnected(Func<bool?> read)
        {
            // A mediator that throws while being read counts as not connected, so Validate reports
            // the device instead of failing.
            try { return read() == true; } catch { return false; }
        }

        /// <summary>
        /// Runs the measurement pass. Configuration gaps, an unreadable config or a missing profile resource end the
        /// instruction quietly (NINA moves on); a run that stops on repeated autofocus failures or an unavailable
        /// sidecar is marked as failed.
        /// </summary>
        public override async Task Execute(IProgress<ApplicationStatus> progress, CancellationToken token)
        {
            var now = UtcNow();
            // quiet carries the reason only when request is null, and Quiet shows it as the
            // status.
            var request = Prepare(now, out var quiet);
            if (request is null)
            {
                Quiet(quiet);
                LastRunTimestamp = UtcNow().ToLocalTime();
                return;
            }

            var consumer = SafeConsumer();
            var committer = SafeCommitter();

            var runner = new NightFrontFilterOffsetsRunner(
                autoFocus: (filter, ct) => autoFocusVMFactory.Create().StartAutoFocus(filter, ct, progress),
                moveToFilter: (filter, ct) => filterWheelMediator.ChangeFilter(filter, ct, progress),
                currentFilter: () => filterWheelMediator.GetInfo()?.SelectedFilter?.Name,
                appendHistory: report => history.AppendAutoFocusPoint(report),
                warmUp: committer is null ? null : committer.EvaluateAsync,
                setActiveRun: active => { if (consumer != null) consumer.ActiveRunInProgress = active; },
                utcNow: UtcNow,
                delay: Delay,
                startBudgetTimer: BudgetTimer,
                log: line => { Logger.Info("NightFront filter offsets: " + line); StatusMessage = line; });

            if (committer is null)
                Logger.Warning("NightFront filter offsets: the plugin's committer is not available, so this run measures but cannot commit; the next autofocus or a wheel move to the reference commits with these measurements.");

            NightFrontFilterOffsetsRunResult result;
            try
            {
                // If the runner throws or is cancelled, the exception leaves Execute with
                // LastRunSucceeded and StatusMessage as they were; only the timestamp is updated,
                // by the finally block.
                result = await runner.RunAsync(request, token).ConfigureAwait(false);
            }
            finally
            {
                LastRunTimestamp = UtcNow().ToLocalTime();
            }

            // NothingDue leaves the result null, as a quiet end does; only repeated failures or an
            // unavailable sidecar count as failure, and every other stop counts as success.
            LastRunSucceeded = result.StopReason == NightFrontFilterOffsetsStopReason.NothingDue
                ? null
                : result.StopReason is not (NightFrontFilterOffsetsStopReason.RepeatedFailures
                    or NightFrontFilterOffsetsStopReason.SidecarUnavailable);
            StatusMessage = result.Message;
            Logger.Info("NightFront filter offsets: " + result.Message);
        }

        public override TimeSpan GetEstimatedDuration()
        {
            try
            {
                // A manual budget is the estimate as is; otherwise the estimate is the time left
                // to the twilight deadline, and zero when there is no window or anything throws.
                if (BudgetMinutes > 0)
                    return TimeSpan.FromMinutes(BudgetMinutes);

                var astrometry = profileService?.ActiveProfile?.AstrometrySettings;
                if (astrometry is null) return TimeSpan.Zero;

                var now = UtcNow();
                var (dusk, night) = NightFrontTwilight.EveningWindow(now, astrometry.Latitude, astrometry.Longitude);
                var sun = NightFrontTwilight.SunAltitudeDeg(now, astrometry.Latitude, astrometry.Longitude);
                var deadline = NightFrontFilterOffsetsPlanning.DefaultDeadlineUtc(now, dusk, night, sun, out _);
                return deadline is null ? TimeSpan.Zero : deadline.Value - now;
            }
            catch
            {
                return TimeSpan.Zero;
            }
        }

        /// <summary>
        /// Everything the pass needs, or null (with the reason in <paramref name="quiet"/>) when it should end
        /// without measuring. The site's coordinates are read from the profile only when no manual budget is set;
        /// the deadline is then the end of the evening twilight window.
        /// </summary>
        internal NightFrontFilterOffsetsRunRequest? Prepare(DateTime nowUtc, out string? quiet)
        {
            quiet = null;
            if (!Settings.Default.ManageFilterOffsets)
            { quiet = "'Manage filter offsets' is off (NightFront Options), so nothing is measured."; return null; }

            var reference = Settings.Default.FilterOffsetsReferenceFilter?.Trim();
            if (string.IsNullOrEmpty(reference))
            { quiet = "no reference filter is set (NightFront Options), so nothing is measured."; return null; }

            var profileFilters = profileService?.ActiveProfile?.FilterWheelSettings?.FilterWheelFilters?
                .Where(f => f != null).ToList() ?? new List<FilterInfo>();
            if (!profileFilters.Any(f => NightFrontFilterOffsetsCommitRules.SameFilter(f.Name, reference)))
            { quiet = $"the reference filter {reference} is not in this profile's filter list, so nothing is measured."; return null; }

            var autofocusFilter = profileFilters.FirstOrDefault(f => f.AutoFocusFilter);
            // The check applies only while 'Use filter offsets' is on and some filter is flagged;
            // either alone lets the run go ahead.
            if ((profileService?.ActiveProfile?.FocuserSettings?.UseFilterWheelOffsets ?? false)
                && autofocusFilter != null)
            {
                // If the flagged filter is the reference itself, the advice is to restore that
                // flag once measuring is done; otherwise to flag the reference instead.
                var fix = NightFrontFilterOffsetsCommitRules.SameFilter(autofocusFilter.Name, reference)
                    ? "flag it again" : $"flag the reference filter {reference}";
                quiet = $"NINA redirects every autofocus through {autofocusFilter.Name}, the filter flagged as the autofocus filter while 'Use filter offsets' is on, so no other filter can be measured. Unflag it to measure (afterwards {fix}: once every filter has an offset, the recommended state is Manage filter offsets off with the reference filter flagged).";
                return null;
            }

            var configPath = NightFrontMetadataPaths.ResolveConfigPath(Settings.Default.NightFrontConfigPath, NightFrontFolders.DataFolder);
            if (string.IsNullOrWhiteSpace(configPath))
            { quiet = "no NightFront config is set (NightFront Options), so which filters are in use is unknown and there is nowhere to keep the measurements."; return null; }

            var targets = NightFrontConfigTargetReader.TryRead(configPath);
            if (targets is null)
            { quiet = $"cannot read the NightFront config {configPath}, so which filters are in use is unknown."; return null; }

            // The profile's list decides what can be driven but not what is measured — that is the plugin's choice.
            var inUse = NightFrontFilterOffsetsPlanning.InUseFilters(targets, profileFilters.Select(f => f.Name), reference);
            // Logging runs before the empty check, so filters dropped for not being in the profile
            // are reported even when nothing is left to measure.
            LogDroppedFilters(targets, profileFilters, reference);
            if (inUse.Count == 0)
            { quiet = $"no filter other than {reference} is in use by a NightFront target, so there is nothing to measure."; return null; }

            DateTime deadline;
            // A manual budget skips the profile's coordinates, so a run can go ahead with no
            // readable site; for example 90 minutes from 20:00 UTC gives a 21:30 UTC deadline.
            if (BudgetMinutes > 0)
            {
                deadline = nowUtc.AddMinutes(BudgetMinutes);
            }
            else
            {
                double latitude, longitude;
                try
                {
                    latitude = profileService!.ActiveProfile.AstrometrySettings.Latitude;
                    longitude = profileService.ActiveProfile.AstrometrySettings.Longitude;
                }
                catch (Exception ex)
                {
                    quiet = $"cannot read the site's latitude and longitude from the profile ({ex.Message}); set the instruction's budget in minutes.";
                    return null;
                }

                // 0/0 is what an unset site reads as. It is a warning rather than a refusal: a pin at 0/0 is a real
                // place, and a run can be started by hand.
                if (latitude == 0 && longitude == 0 && !warnedNullIsland)
                {
                    warnedNullIsland = true;
                    Logger.Warning("NightFront filter offsets: the profile's latitude and longitude are both 0 — almost certainly unset — so the twilight budget is computed for a point in the Gulf of Guinea. Set the site on NINA's Options > General page, or give the instruction a budget in minutes.");
                }

                var (dusk, night) = NightFrontTwilight.EveningWindow(nowUtc, latitude, longitude);
                var sun = NightFrontTwilight.SunAltitudeDeg(nowUtc, latitude, longitude);
                var fallbackDeadline = NightFrontFilterOffsetsPlanning.DefaultDeadlineUtc(nowUtc, dusk, night, sun, out var reason);
                if (fallbackDeadline is null)
                { quiet = reason + "."; return null; } // an empty window is ordinary daytime, not a warning

                Logger.Info("NightFront filter offsets: budget — " + reason + ".");
                deadline = fallbackDeadline.Value;
            }

            return new NightFrontFilterOffsetsRunRequest
            {
                SidecarPath = NightFrontMetadataPaths.GetFilterOffsetsPath(configPath),
                ProfileId = SafeProfileId(profileService?.ActiveProfile),
                ReferenceFilter = profileFilters.First(f => NightFrontFilterOffsetsCommitRules.SameFilter(f.Name, reference)).Name,
                ProfileFilters = profileFilters,
                InUseFilters = inUse,
                DeadlineUtc = deadline,
                EndFilter = FindNextImagingFilter(this),
                // NINA's own step size and the plugin's parfocal groupings are read at each run.
                AutoFocusStepSize = ReadStepSize(profileService?.ActiveProfile),
                RefreshDays = RefreshDays,
                ParfocalGroups = NightFrontParfocalGroupsSetting
                    .ForFilters(NightFrontParfocalGroupsSetting.Parse(Settings.Default.FilterOffsetsParfocalGroups, SafeProfileId(profileService?.ActiveProfile)),
                                profileFilters.Select(f => f.Name))
            };
        }

        private static double ReadStepSize(IProfile? profile)
        {
            // Zero stands for a step size that cannot be read.
            try { return profile?.FocuserSettings?.AutoFocusStepSize ?? 0; }
            catch { return 0; }
        }

        /// <summary>A filter the targets use but the profile does not drive is measured by nobody; that is logged at each run.</summary>
        private static void LogDroppedFilters(IReadOnlyList<NightFrontConfigTarget> targets, IReadOnlyList<FilterInfo> filters, string reference)
        {
            // A target counts unless it is complete; an active target also has to be enabled.
            var driven = targets.Where(t => t != null && !t.IsComplete && (!t.IsActive || t.Enabled)).ToList();
            // Names are trimmed and de-duplicated by exact case, so names differing only in case
            // may each be logged.
            var dropped = driven.SelectMany(t => t.Filters).Select(r => r?.Filter?.Trim())
                .Where(f => !string.IsNullOrEmpty(f) && !filters.Any(p => NightFrontFilterOffsetsCommitRules.SameFilter(p.Name, f!)))
                .Distinct(StringComparer.Ordinal).ToList();
            if (dropped.Count > 0)
                Logger.Info($"NightFront filter offsets: {string.Join(", ", dropped)} {(dropped.Count == 1 ? "is" : "are")} used by a NightFront target but not in this profile's filter list, so not measured.");

            // Template-driven targets without filters of their own add nothing to the run — their filters live in
            // an exposure template the plugin does not expand — so they are counted and logged.
            var templated = driven.Count(t => t.IsTemplateDriven && t.Filters.Count == 0);
            if (templated > 0)
                Logger.Info($"NightFront filter offsets: {templated} template-driven target{(templated == 1 ? "" : "s")} add no filters to the run (their filters live in an exposure template the plugin does not expand).");
        }

        /// <summary>Nothing to do: the run ends without measuring (NINA moves on to what follows).</summary>
        private void Quiet(string? why)
        {
            LastRunSucceeded = null;
            StatusMessage = "Nothing to do: " + why;
            Logger.Info("NightFront filter offsets: " + why);
        }

        /// <summary>
        /// The filter the imaging run goes on to, for the run to settle on instead of the reference: the first
        /// enabled filter switch after this instruction, searching the following siblings and then those of each
        /// parent container in turn. A NightFront container without a switch of its own decides the question and
        /// yields no filter.
        /// </summary>
        internal static string? FindNextImagingFilter(ISequenceItem from)
        {
            var visited = new HashSet<ISequenceContainer>(ReferenceEqualityComparer.Instance);
            ISequenceItem current = from;
            // The climb starts at this instruction's parent and moves one container up per pass;
            // current tracks the child whose later siblings are searched, so items before it are
            // never considered.
            for (var parent = from?.Parent; parent != null; parent = parent.Parent)
            {
                var siblings = parent.Items;
                var index = siblings?.IndexOf(current) ?? -1;
                if (siblings != null && index >= 0)
                    for (var i = index + 1; i < siblings.Count; i++)
                    {
                        var (name, decided) = FirstSwitchFilterIn(siblings[i], visited);
                        // A found name wins; a NightFront container that decided without a switch
                        // also stops the search and yields null, so the climb never looks past it
                        // to an outer switch.
                        if (name != null || decided) return name;
                    }

                // Nested switch-filter containers put the same parent into the climb twice; the cycle ends there
                // rather than being trusted never to occur.
                if (!visited.Add(parent)) return null;
                current = parent;
            }

            return null;
        }

        /// <summary>
        /// The first switch in a subtree whose filter is known, or whether a NightFront container decided the
        /// question. Disabled items and containers already visited are skipped.
        /// </summary>
        private static (string? name, bool decided) FirstSwitchFilterIn(ISequenceItem? item, HashSet<ISequenceContainer> visited)
        {
            // A disabled item is skipped along with its whole subtree, so a switch inside a
            // disabled container never counts.
            if (item is null || item.Status == SequenceEntityStatus.DISABLED) return (null, false);
            if (item is SwitchFilter sf)
                return (string.IsNullOrEmpty(sf.Filter?.Name) ? null : sf.Filter!.Name, false);

            if (item is ISequenceContainer container && !visited.Contains(container))
            {
                // Marking before descending keeps a container reached twice from being searched
                // twice and stops recursion through a repeated container.
                visited.Add(container);
                foreach (var child in container.Items ?? new List<ISequenceItem>())
                {
                    var (filter, decided) = FirstSwitchFilterIn(child, visited);
                    if (filter != null || decided) return (filter, decided);
                }
                // The NightFront container decides only after none of its children held a named
                // switch, so a switch of its own still wins.
                if (container is NightFrontContainer) return (null, true);
            }

            return (null, false);
        }

        // The committer and the focuser consumer are resolved when the run starts rather than at construction.
        private NightFrontFilterOffsetsCommitter? SafeCommitter()
        {
            // A provider that is null or throws gives null, which the run treats as the service
            // not being available.
            try { return CommitterProvider?.Invoke(); } catch { return null; }
        }

        private NightFrontFocuserConsumer? SafeConsumer()
        {
            try { return FocuserConsumerProvider?.Invoke(); } catch { return null; }
        }

        /// <summary>
        /// The profile's id as a string, or empty when it cannot be read.
        /// </summary>
        private static string SafeProfileId(IProfile? profile)
        {
            // A null profile throws here and so also gives the empty string.
            try { return profile!.Id.ToString(); }
            catch { return string.Empty; }
        }

        private void RaisePropertyChangedOnUIThread([CallerMemberName] string? propertyName = null)
        {
            // Notifications are posted to the UI thread because Execute sets these properties
            // after ConfigureAwait(false), off that thread.
            NightFrontUiThread.Post(() => RaisePropertyChanged(propertyName));
        }

        public override string ToString()
        {
            return $"Category: {Category}, Item: NightFrontFilterOffsetsInstruction";
        }
    }
}
