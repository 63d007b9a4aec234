using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

using RenvaLix.NINA.Nightfront.Activity;
using RenvaLix.NINA.Nightfront.Import;
using RenvaLix.NINA.Nightfront.Messaging;
using RenvaLix.NINA.Nightfront.Sequencer;

using CommunityToolkit.Mvvm.Input;
using NINA.Core.MyMessageBox;
using NINA.Core.Utility;
using NINA.Equipment.Interfaces.Mediator;
using NINA.Plugin;
using NINA.Plugin.Interfaces;
using NINA.Profile.Interfaces;
using NINA.Sequencer.Interfaces.Mediator;
using NINA.WPF.Base.Interfaces.Mediator;
using NINA.WPF.Base.Interfaces.ViewModel;
using Ookii.Dialogs.Wpf;
using Settings = RenvaLix.NINA.Nightfront.Properties.Settings;

namespace RenvaLix.NINA.Nightfront {
    /// <summary>
    /// Main <see cref="IPluginManifest"/> for the NightFront plugin.
    /// </summary>
    [Export(typeof(IPluginManifest))]
    public class Nightfront : PluginBase, INotifyPropertyChanged {
        private readonly IProfileService profileService;
        private readonly IFramingAssistantVM framingAssistantVM;
        private readonly IApplicationMediator applicationMediator;
        private readonly NightFrontFocuserConsumer focuserConsumer;
        private readonly NightFrontFilterOffsetsCommitter filterOffsetsCommitter;
        private readonly NightFrontActivityLog activityLog;
        private NightFrontUpdateNotice updateNotice;

        /// <summary>
        /// The messaging half of the plugin: every line the activity log writes goes out to the configured provider.
        /// </summary>
        private NightFrontMessenger messenger;
        private NightFrontLightImages lightImages;

        /// <summary>
        /// Records the weather device's and the safety monitor's readings.
        /// </summary>
        private NightFrontConditionsRecorder conditionsRecorder;

        /// <summary>
        /// Restores the transit cooling setpoint after a NINA restart.
        /// </summary>
        private NightFrontTransitCoolingRecovery transitCoolingRecovery;

        /// <summary>Value stored in the plugin settings' <c>PlanSelection</c> entry to follow the in-app balanced distribution.</summary>
        public const string BalancedPlanSelection = "Balanced";

        [ImportingConstructor]
        public Nightfront(IProfileService profileService, IFramingAssistantVM framingAssistantVM, IApplicationMediator applicationMediator, IFocuserMediator focuserMediator, IFilterWheelMediator filterWheelMediator, ISequenceMediator sequenceMediator, ICameraMediator cameraMediator, IWeatherDataMediator weatherDataMediator, ISafetyMonitorMediator safetyMonitorMediator, IImageSaveMediator imageSaveMediator) {
            // Upgrade carries the user's values over from the previous settings store. Clearing
            // the flag and saving stops it from running again on every start.
            if (Properties.Settings.Default.UpdateSettings) {
                Properties.Settings.Default.Upgrade();
                Properties.Settings.Default.UpdateSettings = false;
                CoreUtil.SaveSettings(Properties.Settings.Default);
            }

            this.profileService = profileService;
            this.framingAssistantVM = framingAssistantVM;
            this.applicationMediator = applicationMediator;

            // The delegate passed here is the static field SiteNightConfigPath, so Teardown's
            // Unregister gets the same instance back; a fresh lambda there would not match the one
            // registered.
            NightFrontSiteNight.Register(SiteNightConfigPath, () => {
                var location = NightFrontSiteNear.ReadProfile(this.profileService);
                return location.HasValue ? location.Value.Site : (NightFrontSite?)null;
            });

            TargetsEditor = new NightFrontTargetsEditor(() => NightFrontConfigPath, () => NightFrontFolders.DataFolder, () => framingAssistantVM, () => profileService, () => applicationMediator);
            // Resolved on every call, so a later change to the config path or data folder reaches
            // the consumer, committer and options without rebuilding them.
            Func<string> filterOffsetsPathResolver = () => NightFrontMetadataPaths.GetFilterOffsetsPath(NightFrontMetadataPaths.ResolveConfigPath(Settings.Default.NightFrontConfigPath, NightFrontFolders.DataFolder));

            focuserConsumer = new NightFrontFocuserConsumer(focuserMediator, profileService, filterOffsetsPathResolver, () => Settings.Default.ManageFilterOffsets);
            filterOffsetsCommitter = new NightFrontFilterOffsetsCommitter(profileService, filterWheelMediator, filterOffsetsPathResolver, () => Settings.Default.ManageFilterOffsets, () => Settings.Default.FilterOffsetsReferenceFilter, parfocalGroups: () => Settings.Default.FilterOffsetsParfocalGroups);
            FilterOffsets = new NightFrontFilterOffsetsOptions(profileService, filterOffsetsPathResolver, () => Settings.Default.ManageFilterOffsets, () => Settings.Default.FilterOffsetsReferenceFilter, () => filterOffsetsCommitter, parfocalGroups: () => Settings.Default.FilterOffsetsParfocalGroups, saveParfocalGroups: value => { Settings.Default.FilterOffsetsParfocalGroups = value ?? string.Empty; CoreUtil.SaveSettings(Settings.Default); });
            // Both handlers are attached before either side starts, so a run that completes right
            // after Start still reaches the committer.
            focuserConsumer.AutoFocusCompleted += filterOffsetsCommitter.OnAutoFocusCompleted;
            focuserConsumer.RunRecorded += filterOffsetsCommitter.OnRunRecorded;
            // The committer starts before the consumer, so whatever the consumer raises lands on a
            // committer that is already running.
            filterOffsetsCommitter.Start();
            focuserConsumer.Start();
            NightFrontFilterOffsetsServices.Register(focuserConsumer, filterOffsetsCommitter);
            activityLog = new NightFrontActivityLog(() => NightFrontFolders.NightLogBaseFolder);
            activityLog.Start();
            NightFrontActivityLog.Register(activityLog);
            try {
                // The chat-id callback can fire from a worker thread, so it is posted to the UI
                // thread. Messaging is null until the assignment below and stays null if this
                // block throws, hence the null-conditional call.
                messenger = new NightFrontMessenger(NightFrontMessagingOptions.ReadSettings, null, null, null, null, id => NightFrontUiThread.Post(() => Messaging?.AdoptChatId(id)), NightFrontMessenger.DefaultMaxQueuedMessages);
                // Set inside the try: if the messenger fails to build, the activity log keeps
                // writing with no forwarder.
                activityLog.Forwarder = messenger.Forward;
                lightImages = new NightFrontLightImages(imageSaveMediator, () => profileService?.ActiveProfile, messenger, NightFrontMessagingOptions.ReadSettings, () => NightFrontLightOwner.RowsOf(activityLog.PinnedContainer), () => new NightFrontImageChoice(NightFrontConfigTargetReader.TryRead(SiteNightConfigPath(), null)));
                Messaging = new NightFrontMessagingOptions(
                    messenger,
                    () => lightImages,
                    () => NightFrontConfigTargetReader.Read(SiteNightConfigPath(), null));
                // Started last, once Messaging exists, so nothing it raises finds the options
                // unset.
                lightImages.Start();
            }
            catch (Exception exception) {
                /* The phone link is optional; a NINA that cannot wire it still runs its nights. */
                Logger.Warning("NightFront: messaging could not start: " + exception.Message);
            }

            // The plugin transit state is stored in the NightFront data folder
            NightFrontTransitNightStore.Register(TransitStateFolder, ActiveProfileId);
            // Each optional service gets its own try, so one failing to start leaves the others
            // running. A failed one leaves its field null, which Teardown's null-conditional calls
            // allow for.
            try {
                transitCoolingRecovery = new NightFrontTransitCoolingRecovery(cameraMediator);
                transitCoolingRecovery.Start();
            } catch (Exception exception) {
                Logger.Warning("NightFront: the transit setpoint restore after a restart could not start: " + exception.Message);
            }

            try {
                // The profile Id is read on each call, so a profile switch during the session is
                // followed.
                conditionsRecorder = new NightFrontConditionsRecorder(weatherDataMediator, safetyMonitorMediator, NightFrontConditionsRecorder.DefaultWorkingFolder, () => ActiveProfileId());
                conditionsRecorder.Start();
                NightFrontConditionsRecorder.Register(conditionsRecorder);
            } catch (Exception exception) {
                Logger.Warning("NightFront: the Observing Conditions recorder could not start: " + exception.Message);
            }

            try {
                // Version can be null, in which case null is passed on rather than throwing.
                updateNotice = NightFrontUpdateNotice.Create(sequenceMediator, () => Settings.Default.CheckForUpdates, typeof(Nightfront).Assembly.GetName().Version?.ToString());
                updateNotice.Start();
            } catch (Exception exception) {
                Logger.Warning("NightFront: the plugin update notice could not start: " + exception.Message);
            }
        }

        /// <summary>The phone-messaging provider and chat being used, owned by the plugin.</summary>
        public NightFrontMessagingOptions Messaging { get; private set; }

        /// <summary>The active profile's Id as text, for the transit night records and the conditions recorder; null when no profile is open.</summary>
        private string ActiveProfileId() {
            // Any failure while reading the profile counts as "no profile" (null) rather than
            // stopping the transit store or the recorder.
            try {
                return profileService?.ActiveProfile?.Id.ToString();
            } catch (Exception) {
                return null;
            }
        }

        /// <summary>
        /// Stops the plugin's services on teardown; the messaging provider gets its drain window rather than
        /// abandoning the queued tail.
        /// </summary>
        public override Task Teardown() {
            // Reverse order of construction
            updateNotice?.Dispose();
            NightFrontConditionsRecorder.Unregister(conditionsRecorder);
            conditionsRecorder?.Dispose();
            transitCoolingRecovery?.Dispose();
            NightFrontTransitNightStore.Unregister(TransitStateFolder);
            // The flush runs while the forwarder is still attached, so buffered lines still reach
            // the messenger before it drains.
            activityLog?.Flush(NightFrontActivityLog.TeardownFlushBudget);
            NightFrontActivityLog.Unregister(activityLog);
            // The light images go before the provider.
            lightImages?.Dispose();
            // The forwarder is detached before Shutdown, so no new lines are queued while the
            // messenger drains its tail.
            if (activityLog != null) {
                activityLog.Forwarder = null;
            }
            messenger?.Shutdown(NightFrontMessenger.TeardownDrainBudget);
            // The services are unregistered before the consumer and committer are disposed, so no
            // lookup returns a disposed instance.
            NightFrontFilterOffsetsServices.Unregister(focuserConsumer, filterOffsetsCommitter);
            // Same delegate instance as at registration, which the static readonly field
            // guarantees.
            NightFrontSiteNight.Unregister(SiteNightConfigPath);
            focuserConsumer?.Dispose();
            filterOffsetsCommitter?.Dispose();
            return base.Teardown();
        }

        public NightFrontTargetsEditor TargetsEditor { get; }

        public NightFrontFilterOffsetsOptions FilterOffsets { get; }

        public bool ManageFilterOffsets {
            get => Settings.Default.ManageFilterOffsets;
            set {
                Settings.Default.ManageFilterOffsets = value;
                CoreUtil.SaveSettings(Settings.Default);
                RaisePropertyChanged();
                // The options read ManageFilterOffsets through a delegate, so they are told to
                // re-read it.
                FilterOffsets?.Refresh();
            }
        }

        public string FilterOffsetsReferenceFilter {
            get => Settings.Default.FilterOffsetsReferenceFilter;
            set {
                // Stored trimmed; null is stored as empty.
                Settings.Default.FilterOffsetsReferenceFilter = value?.Trim() ?? string.Empty;
                CoreUtil.SaveSettings(Settings.Default);
                RaisePropertyChanged();
                FilterOffsets?.Refresh();
            }
        }

        public string NightFrontDataFolder {
            get => Settings.Default.NightFrontDataFolder;
            set {
                Settings.Default.NightFrontDataFolder = value;
                CoreUtil.SaveSettings(Settings.Default);
                RaisePropertyChanged();
                // The advisory and the display text depend on this setting, so their bindings are
                // re-raised.
                RaiseDataFolderAdvisoryChanged();
                // The pick dialog's default folder is the effective data folder, which just moved.
                TargetsEditor?.NoteConfigSourceChanged();
            }
        }

        public string FlatFilterOrder {
            get => Settings.Default.FlatFilterOrder;
            set {
                Settings.Default.FlatFilterOrder = value;
                CoreUtil.SaveSettings(Settings.Default);
                RaisePropertyChanged();
            }
        }

        public int FlatRefreshDays {
            get => Settings.Default.FlatRefreshDays;
            set {
                Settings.Default.FlatRefreshDays = value;
                CoreUtil.SaveSettings(Settings.Default);
                RaisePropertyChanged();
            }
        }

        public int PlanRetentionDays {
            get => Settings.Default.PlanRetentionDays;
            set {
                Settings.Default.PlanRetentionDays = value;
                CoreUtil.SaveSettings(Settings.Default);
                RaisePropertyChanged();
            }
        }

        public bool CheckForUpdates {
            get => Settings.Default.CheckForUpdates;
            set {
                Settings.Default.CheckForUpdates = value;
                CoreUtil.SaveSettings(Settings.Default);
                RaisePropertyChanged();
                // The notice reads CheckForUpdates through its delegate; this tells it the value
                // has changed.
                updateNotice?.EnabledChanged();
            }
        }

        /// <summary>The plugin update notice.</summary>
        public NightFrontUpdateNotice UpdateNotice => updateNotice;

        public string NightFrontCliPath {
            get => Settings.Default.NightFrontCliPath;
            set {
                Settings.Default.NightFrontCliPath = value;
                CoreUtil.SaveSettings(Settings.Default);
                RaisePropertyChanged();
            }
        }

        public string NightFrontConfigPath {
            get => Settings.Default.NightFrontConfigPath;
            set {
                Settings.Default.NightFrontConfigPath = value;
                CoreUtil.SaveSettings(Settings.Default);
                RaisePropertyChanged();
                // Also re-raised here, because the effective data folder can follow the config
                // path.
                RaiseDataFolderAdvisoryChanged();
                // The pick dialog's default folder is the effective data folder, which just moved.
                TargetsEditor?.NoteConfigSourceChanged();
            }
        }

        public string PlanSelection {
            // Read through Canonicalize, so the combo box shows a canonical value whatever the
            // settings file holds.
            get => NightFrontPlanSelection.Canonicalize(Settings.Default.PlanSelection);
            set {
                Settings.Default.PlanSelection = value;
                CoreUtil.SaveSettings(Settings.Default);
                RaisePropertyChanged();
            }
        }

        /// <summary>The values the plan selection can take, bound to its combo box.</summary>
        public IList<string> PlanSelectionOptions => NightFrontPlanSelection.Options;

        /// <summary>How the night's plan is built from the config's lights.</summary>
        public string PlanningMode {
            // Read through Canonicalize in the same way as PlanSelection.
            get => NightFrontPlanningMode.Canonicalize(Settings.Default.PlanningMode);
            set {
                Settings.Default.PlanningMode = value;
                CoreUtil.SaveSettings(Settings.Default);
                RaisePropertyChanged();
                // StrategyPlanningSelected is derived from this property, so its binding is raised
                // too.
                RaisePropertyChanged(nameof(StrategyPlanningSelected));
            }
        }

        /// <summary>The values the planning mode can take, bound to its combo box.</summary>
        public IList<string> PlanningModeOptions => NightFrontPlanningMode.Options;

        public bool FillNightWhenPlanEndsEarly {
            get => Settings.Default.FillNightWhenPlanEndsEarly;
            set {
                Settings.Default.FillNightWhenPlanEndsEarly = value;
                CoreUtil.SaveSettings(Settings.Default);
                RaisePropertyChanged();
            }
        }

        /// <summary>What the mount does when the next target's window has not opened.</summary>
        public string IdleMountMode {
            get => NightFrontIdleMountMode.Canonicalize(Settings.Default.IdleMountMode);
            set {
                // Canonicalized on write as well as read, so the stored value is always one of the
                // options.
                Settings.Default.IdleMountMode = NightFrontIdleMountMode.Canonicalize(value);
                CoreUtil.SaveSettings(Settings.Default);
                RaisePropertyChanged();
            }
        }

        /// <summary>The values the idle mode can take, bound to its combo box.</summary>
        public IList<string> IdleMountModeOptions => NightFrontIdleMountMode.Options;

        /// <summary>The idle minimum in minutes, clamped on read and on write.</summary>
        public int IdleMountMinimumMinutes {
            get => NightFrontIdleMountMode.ClampMinutes(Settings.Default.IdleMountMinimumMinutes);
            set {
                // Clamped before storing, so an out-of-range entry never reaches the settings
                // file.
                Settings.Default.IdleMountMinimumMinutes = NightFrontIdleMountMode.ClampMinutes(value);
                CoreUtil.SaveSettings(Settings.Default);
                RaisePropertyChanged();
            }
        }

        /// <summary>True while the selected planning mode uses the strategy distribution.</summary>
        public bool StrategyPlanningSelected => NightFrontPlanningMode.UsesStrategy(PlanningMode);

        /// <summary>The horizon description shown on the options tab.</summary>
        public string HorizonReadout => NightFrontHorizon.DescribeForOptionsTab(profileService);
        private string pluginGuideStatus = string.Empty;

        public string PluginGuideStatus {
            get => pluginGuideStatus;
            private set {
                pluginGuideStatus = value;
                RaisePropertyChanged();
            }
        }

        private ICommand openPluginGuideCommand;

        public ICommand OpenPluginGuideCommand {
            get =>
                openPluginGuideCommand ?? (openPluginGuideCommand = new RelayCommand(() => {
                    var dllPath = Assembly.GetExecutingAssembly().Location;
                    var pdfPath = NightFrontPluginGuide.ResolvePath(dllPath);
                    // A null result from Open clears the status line.
                    PluginGuideStatus = NightFrontPluginGuide.Open(pdfPath) ?? string.Empty;
                }));
        }

        private ICommand selectNightFrontConfigFileCommand;

        public ICommand SelectNightFrontConfigFileCommand {
            get =>
                selectNightFrontConfigFileCommand ?? (selectNightFrontConfigFileCommand = new RelayCommand(SelectNightFrontConfigFile));
        }

        private ICommand clearNightFrontConfigFileCommand;

        public ICommand ClearNightFrontConfigFileCommand {
            get =>
                clearNightFrontConfigFileCommand ?? (clearNightFrontConfigFileCommand = new RelayCommand(ClearNightFrontConfigFile));
        }

        private ICommand clearNightFrontDataFolderCommand;

        /// <summary>The Clear button beside the plugin-settings data folder box: vacates the setting.</summary>
        public ICommand ClearNightFrontDataFolderCommand {
            get => clearNightFrontDataFolderCommand ?? (clearNightFrontDataFolderCommand = new RelayCommand(ClearNightFrontDataFolder));
        }

        /// <summary>
        /// Vacates the data folder setting, asking first when that moves the effective data folder.
        /// </summary>
        private void ClearNightFrontDataFolder() {
            // Nothing to clear, so no question is asked.
            if (string.IsNullOrWhiteSpace(NightFrontDataFolder)) {
                return;
            }

            /* What it will be once cleared: the config's folder if a config is named, none otherwise. */
            var afterClear = NightFrontDataFolderConsistency.EffectiveDataFolder(string.Empty, NightFrontConfigPath);
            // Null when clearing leaves the effective folder where it is; then the clear goes
            // ahead without a question.
            var change = NightFrontDataFolderConsistency.FolderChangeQuestion(NightFrontDataFolder, afterClear);
            /* Default No: the ledger and the queue move with the folder. */
            if (change != null && !Ask(change, MessageBoxResult.No)) {
                return;
            }

            NightFrontDataFolder = string.Empty;
        }

        private ICommand selectNightFrontDataFolderCommand;

        public ICommand SelectNightFrontDataFolderCommand {
            get => selectNightFrontDataFolderCommand ?? (selectNightFrontDataFolderCommand = new AsyncRelayCommand(SelectNightFrontDataFolderAsync));
        }

        /// <summary>
        /// Picks the config file and, where that would move the data folder, asks whether to keep or move it.
        /// </summary>
        private void SelectNightFrontConfigFile() {
            var dialog = new VistaOpenFileDialog {
                Title = "Select the NightFront config to plan from",
                Filter = "NightFront config (*.json)|*.json|All files (*.*)|*.*",
                CheckFileExists = true,
                Multiselect = false
            };
            // Opens on the current config when one is named.
            if (!string.IsNullOrWhiteSpace(NightFrontConfigPath)) {
                dialog.FileName = NightFrontConfigPath;
            }

            // A cancel changes nothing.
            if (dialog.ShowDialog() != true) {
                return;
            }

            var pickedFolder = NightFrontDataFolderConsistency.ConfigFolderOf(dialog.FileName);

            // With the field clear, the effective folder is about to follow the new config. The
            // running folder is captured before the path changes below.
            if (string.IsNullOrWhiteSpace(NightFrontDataFolder)) {
                /* The field is clear, so the running folder is the effective one; keeping it pins it where it was. */
                var running = NightFrontFolders.DataFolder;
                var disagreement = NightFrontDataFolderConsistency.FolderChangeQuestion(running, pickedFolder);
                // The config is set first; if the user keeps the old folder, it is then pinned
                // into the field.
                NightFrontConfigPath = dialog.FileName;
                if (disagreement != null && Ask(KeepFollowedFolderQuestion(running), MessageBoxResult.Yes)) {
                    NightFrontDataFolder = running;
                }

                return;
            }

            // The config path is stored before the question, so a No leaves the new config with
            // the data folder as it was.
            NightFrontConfigPath = dialog.FileName;
            // ConfigPickQuestion returns null when there is nothing to ask, and it sets the
            // default button through defaultNo.
            string question = NightFrontDataFolderConsistency.ConfigPickQuestion(dialog.FileName, NightFrontDataFolder, out var defaultNo);
            if (question != null && Ask(question, defaultNo ? MessageBoxResult.No : MessageBoxResult.Yes)) {
                NightFrontDataFolder = pickedFolder;
            }
        }

        /// <summary>The question for keeping a followed data folder after its config was pointed elsewhere.</summary>
        private static string KeepFollowedFolderQuestion(string folder) =>
            $"The NightFront data folder is clear, so it follows the config, and it is now \"{folder}\". That folder holds calibration.metadata.json (the collected-frames ledger and the flats queue) and the new "
            + $"config's folder has none.\n\nKeep the data folder at \"{folder}\", so the ledger and the queued flats stay in use? With No the data folder follows the config, and the plugin starts from an empty ledger: frames already shot are planned again and the queued flats are forgotten.";

        /// <summary>The advisory about the data folder settings, empty when there is none.</summary>
        public string DataFolderAdvisory => NightFrontFolders.SettingsAdvisory ?? string.Empty;

        /// <summary>True while there is a data folder advisory.</summary>
        public bool HasDataFolderAdvisory => DataFolderAdvisory.Length > 0;

        /// <summary>The data folder as the plugin settings show it: the named folder, or where the clear setting will put it.</summary>
        public string NightFrontDataFolderDisplay {
            get {
                if (!string.IsNullOrWhiteSpace(NightFrontDataFolder)) {
                    return NightFrontDataFolder;
                }

                var resolved = NightFrontFolders.DataFolder;
                // The prefix marks a folder that comes from the config rather than from the field.
                // The result is empty when neither gives one.
                return string.IsNullOrWhiteSpace(resolved) ? string.Empty : $"(the config's folder) {resolved}";
            }
        }

        /// <summary>Re-evaluates the advisory's bindings: its resolution involves both settings, so either one's change can move it.</summary>
        private void RaiseDataFolderAdvisoryChanged() {
            RaisePropertyChanged(nameof(DataFolderAdvisory));
            RaisePropertyChanged(nameof(HasDataFolderAdvisory));
            RaisePropertyChanged(nameof(NightFrontDataFolderDisplay));
        }

        /// <summary>Yes/No on top of every <see cref="NightFrontDataFolderConsistency"/> question.</summary>
        private static bool Ask(string question, MessageBoxResult defaultResult) =>
            MyMessageBox.Show(question, "NightFront", MessageBoxButton.YesNo, defaultResult) == MessageBoxResult.Yes;

        /// <summary>A one-button note, for when a pick already settled where the plan gets made.</summary>
        private static void Tell(string note) => MyMessageBox.Show(note, "NightFront", MessageBoxButton.OK, MessageBoxResult.OK);

        /// <summary>
        /// The config path the site night, the light images and the messaging read: the configured path resolved against the data folder.
        /// </summary>
        private static readonly Func<string> SiteNightConfigPath = () => NightFrontMetadataPaths.ResolveConfigPath(Settings.Default.NightFrontConfigPath, NightFrontFolders.DataFolder);

        /// <summary>
        /// Where the transit-night records go: read at the moment of the writing, so the record lands in
        /// whatever data folder is in force then.
        /// </summary>
        private static readonly Func<string> TransitStateFolder = () => NightFrontFolders.DataFolder;

        /// <summary>
        /// Clears the config path and, where the data folder was following it, offers to keep that folder.
        /// </summary>
        private void ClearNightFrontConfigFile() {
            // Compared while the running folder is still the effective one, before the clear below changes it.
            string falling = string.IsNullOrWhiteSpace(NightFrontDataFolder) ? NightFrontFolders.DataFolder : null;
            // The running folder was captured above, before this line changed what a clear field
            // resolves to.
            NightFrontConfigPath = string.Empty;

            // Only offered when the field was clear, because only then was the folder following
            // the config.
            if (!string.IsNullOrWhiteSpace(falling)
                && Ask(
                    $"The NightFront data folder is clear, so it followed the config to \"{falling}\". With no config it would follow nothing, "
                    + $"and the plugin would have no folder for plans, the collected-frames ledger or the flats queue.\n\nKeep the data folder at \"{falling}\"?",
                    MessageBoxResult.Yes)) {
                NightFrontDataFolder = falling;
            }
        }

        /// <summary>
        /// Picks a data folder, asking first when that moves the effective folder, then offers a config found in it.
        /// </summary>
        private async Task SelectNightFrontDataFolderAsync() {
            var dialog = new VistaFolderBrowserDialog {
                Description = "Select the folder for plans, the collected-frames ledger and the flats queue (normally your NightFront config's folder)",
                UseDescriptionForTitle = true,
                SelectedPath = NightFrontFolders.DataFolder
            };

            if (dialog.ShowDialog() != true) {
                return;
            }

            string picked = dialog.SelectedPath;
            // Compared against the effective folder before the assignment below moves it.
            string overriding = NightFrontDataFolderConsistency.FolderChangeQuestion(NightFrontFolders.DataFolder, picked);

            // Declining the move leaves both settings untouched.
            if (overriding != null && !Ask(overriding, MessageBoxResult.No)) {
                return;
            }

            NightFrontDataFolder = picked;

            // The folder scan runs off the UI thread. The await resumes on the command's UI
            // context, where the message boxes below are shown.
            var configs = await Task.Run(() => NightFrontDataFolderConsistency.FindConfigsIn(picked));
            var agreement = NightFrontDataFolderConsistency.FolderPickConfigOffer(picked, NightFrontConfigPath, configs);
            // Null means the picked folder needs no word about configs.
            if (agreement == null) {
                return;
            }

            // With nothing to offer, the message is only a note, and the config is left as it is.
            if (agreement.OfferedConfig == null) {
                Tell(agreement.Message);
                return;
            }

            if (Ask(agreement.Message, agreement.DefaultYes ? MessageBoxResult.Yes : MessageBoxResult.No)) {
                NightFrontConfigPath = agreement.OfferedConfig;
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null) {
            // Raised synchronously on the caller's thread.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
