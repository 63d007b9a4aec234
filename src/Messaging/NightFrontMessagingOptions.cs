using CommunityToolkit.Mvvm.Input;
using RenvaLix.NINA.Nightfront.Import;
using RenvaLix.NINA.Nightfront.Properties;
using RenvaLix.NINA.Nightfront.Sequencer;
using NINA.Core.Utility;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;

namespace RenvaLix.NINA.Nightfront.Messaging
{
    /// <summary>
    /// The data behind the plugin's "Messaging" Options page: where the phone notifications go and
    /// the two tokens that send them. Every value is a plugin setting, kept as plain text in NINA's
    /// plugin settings (see <see cref="PlaintextNote"/>).
    /// </summary>
    public sealed class NightFrontMessagingOptions : INotifyPropertyChanged
    {
        /// <summary>
        /// Roughly: a night's imaging, less cloud and weather. Used only for the count shown in the
        /// interval's help line; the interval itself is what is enforced.
        /// </summary>
        public const double EstimateNightHours = 8.0;

        /// <summary>
        /// Null when there is nowhere to send: statuses then read empty and the test commands do
        /// nothing.
        /// </summary>
        private readonly NightFrontMessenger? messenger;
        /// <summary>
        /// Asked for at each use rather than held, so whatever is current at that moment gets
        /// refreshed.
        /// </summary>
        private readonly Func<NightFrontLightImages>? lightImages;
        private readonly Func<IReadOnlyList<NightFrontConfigTarget>>? readTargets;

        /// <summary>
        /// Same order as ImageModeValues: the page's selected index picks the stored value at that
        /// position.
        /// </summary>
        public static readonly IReadOnlyList<string> ImageModeLabels = new[]
        {
            "Off",
            "All Active targets",
            "These targets",
        };
        /// <summary>
        /// Indexed by ImageModeIndex; adding a mode means adding its label at the same position
        /// above.
        /// </summary>
        private static readonly string[] ImageModeValues = { NightFrontImageModes.Off, NightFrontImageModes.AllActive, NightFrontImageModes.These };

        internal NightFrontMessagingOptions(NightFrontMessenger? messenger, Func<NightFrontLightImages>? lightImages, Func<IReadOnlyList<NightFrontConfigTarget>>? readTargets)
        {
            this.messenger = messenger;
            this.lightImages = lightImages;
            this.readTargets = readTargets;
            if (messenger != null)
            {
                // Status changes may be raised off the UI thread, so the bindings are refreshed
                // through the UI thread.
                messenger.StatusChanged += (_, _) => NightFrontUiThread.Post(RaiseStatus);
            }
        }

        /// <summary>
        /// What the Options page shows, read from this profile's settings. An unset or blank image
        /// choice reads as Off.
        /// </summary>
        internal static NightFrontMessagingSettings ReadSettings()
        {
            Settings settings = Settings.Default;
            return new NightFrontMessagingSettings
            {
                PushoverOn = settings.MessagingPushoverOn,
                PushoverAppToken = settings.MessagingPushoverAppToken ?? string.Empty,
                PushoverUserKey = settings.MessagingPushoverUserKey ?? string.Empty,
                TelegramOn = settings.MessagingTelegramOn,
                TelegramBotToken = settings.MessagingTelegramBotToken ?? string.Empty,
                TelegramChatId = settings.MessagingTelegramChatId ?? string.Empty,
                ImageMode = NightFrontImageModes.Canonicalize(settings.MessagingImageMode),
                ImageTargetIds = NightFrontMessagingSettings.ParseIds(settings.MessagingImageTargets),
                ImageIntervalSeconds = settings.MessagingImageIntervalSeconds,
            };
        }

        /// <summary>
        /// Per-profile save: NINA keeps plugin settings in the profile's plugin-settings folder.
        /// </summary>
        private static void Save()
        {
            // Every setter saves straight away, so each keystroke in a token box is written to the
            // profile.
            CoreUtil.SaveSettings(Settings.Default, "Save");
        }

        public bool PushoverOn
        {
            get => Settings.Default.MessagingPushoverOn;
            set
            {
                Settings.Default.MessagingPushoverOn = value;
                Save();
                Raise(nameof(PushoverOn));
                // The estimate counts the services that are on, so switching one changes the help
                // line too.
                RaiseImageLines();
            }
        }

        public string PushoverAppToken
        {
            get => Settings.Default.MessagingPushoverAppToken;
            set
            {
                // Trimmed because a pasted token often carries a trailing space or newline, which
                // the service would reject.
                Settings.Default.MessagingPushoverAppToken = value?.Trim() ?? string.Empty;
                Save();
                Raise(nameof(PushoverAppToken));
            }
        }

        public string PushoverUserKey
        {
            get => Settings.Default.MessagingPushoverUserKey;
            set
            {
                Settings.Default.MessagingPushoverUserKey = value?.Trim() ?? string.Empty;
                Save();
                Raise(nameof(PushoverUserKey));
            }
        }

        public string PushoverStatus => this.messenger?.StatusOf(NightFrontMessagingText.Pushover) ?? string.Empty;

        public bool TelegramOn
        {
            get => Settings.Default.MessagingTelegramOn;
            set
            {
                Settings.Default.MessagingTelegramOn = value;
                Save();
                Raise(nameof(TelegramOn));
                RaiseImageLines();
            }
        }

        public string TelegramBotToken
        {
            get => Settings.Default.MessagingTelegramBotToken;
            set
            {
                Settings.Default.MessagingTelegramBotToken = value?.Trim() ?? string.Empty;
                Save();
                Raise(nameof(TelegramBotToken));
            }
        }

        public string TelegramChatId
        {
            get => Settings.Default.MessagingTelegramChatId;
            set
            {
                Settings.Default.MessagingTelegramChatId = value?.Trim() ?? string.Empty;
                Save();
                Raise(nameof(TelegramChatId));
            }
        }

        /// <summary>
        /// A migrated group id replaces the saved chat id, and the change is noted in the log.
        /// A blank id is ignored.
        /// </summary>
        internal void AdoptChatId(string chatId)
        {
            // A blank id would wipe a working chat id, so it is not adopted.
            if (string.IsNullOrWhiteSpace(chatId))
            {
                return;
            }
            Logger.Info("NightFront: Telegram moved the chat to a supergroup; its new chat id is saved.");
            // Goes through the property so the new id is saved and the page shows it.
            TelegramChatId = chatId;
        }

        public string TelegramStatus => this.messenger?.StatusOf(NightFrontMessagingText.Telegram) ?? string.Empty;

        /// <summary>Sends the test message to one service, so a wrong token or chat id is visible immediately.</summary>
        public ICommand TestPushoverCommand => this.testPushoverCommand ??= new AsyncRelayCommand(() => Test(NightFrontMessagingText.Pushover));

        public ICommand TestTelegramCommand => this.testTelegramCommand ??= new AsyncRelayCommand(() => Test(NightFrontMessagingText.Telegram));

        private ICommand? testPushoverCommand;
        private ICommand? testTelegramCommand;

        public bool IsTesting
        {
            get => this.testing;
            private set
            {
                this.testing = value;
                Raise(nameof(IsTesting));
            }
        }

        private bool testing;

        private async Task Test(string service)
        {
            // A second click while one test is still running is ignored rather than queued.
            if (this.messenger == null || this.testing)
            {
                return;
            }
            IsTesting = true;
            try
            {
                await this.messenger.SendTest(service);
            }
            catch (Exception ex)
            {
                // The page already shows the failure; this is for the log, and it says what threw
                Logger.Warning($"NightFront: the {service} test message could not be sent ({ex.GetType().Name}).");
            }
            finally
            {
                // Cleared in finally so a failed send never leaves the buttons disabled.
                IsTesting = false;
                RaiseStatus();
            }
        }

        /// <summary>What the size cap or the queue has dropped so far - empty until something has been.</summary>
        public string DroppedLine => this.messenger != null
            ? NightFrontMessagingText.Dropped(this.messenger.DroppedMessages, this.messenger.DroppedImages)
            : string.Empty;

        public bool HasDroppedLine => !string.IsNullOrEmpty(DroppedLine);

        public string PlaintextNote => NightFrontMessagingText.PlaintextNote;

        public IReadOnlyList<string> ImageModeOptions => ImageModeLabels;

        public int ImageModeIndex
        {
            get
            {
                // Canonicalize so a blank or hand-edited value reads as Off, which is what the instruction does
                int index = Array.IndexOf(ImageModeValues, NightFrontImageModes.Canonicalize(Settings.Default.MessagingImageMode));
                // IndexOf gives -1 for anything not in the list; Off is index 0, so the clamp also
                // shows Off.
                return Math.Max(0, index);
            }
            set
            {
                // An index outside the list, such as -1 when nothing is selected, is stored as
                // Off.
                string mode = value >= 0 && value < ImageModeValues.Length ? ImageModeValues[value] : NightFrontImageModes.Off;
                Settings.Default.MessagingImageMode = mode;
                Save();
                Raise(nameof(ImageModeIndex));
                RaiseImageLines();
                if (mode != NightFrontImageModes.Off)
                {
                    // The image sender is asked to reread its choice, so a switch takes effect
                    // without waiting.
                    this.lightImages?.Invoke()?.RefreshChoice();
                }
                // Choosing 'these' needs the night's targets; ask for them now rather than making the
                // page be shown again. Only when there are none yet, so switching between the
                // two choices does not reread the file every time.
                if (mode == NightFrontImageModes.These && this.ImageTargets.Count == 0)
                {
                    ReloadTargets();
                }
            }
        }

        /// <summary>Whether the chosen-targets checklist applies, so the page can hide it otherwise.</summary>
        public bool ChoosesTargets => NightFrontImageModes.Canonicalize(Settings.Default.MessagingImageMode) == NightFrontImageModes.These;

        public int ImageIntervalSeconds
        {
            get => Settings.Default.MessagingImageIntervalSeconds;
            set
            {
                // Below the minimum is stored as the minimum, so 0 or a negative number is saved
                // as 10.
                Settings.Default.MessagingImageIntervalSeconds = Math.Max(NightFrontMessagingSettings.MinImageIntervalSeconds, value);
                Save();
                Raise(nameof(ImageIntervalSeconds));
                RaiseImageLines();
            }
        }

        /// <summary>
        /// A line below the interval box: how many frames the chosen interval implies over a typical
        /// night, and what that means for phone traffic. Empty when no images would be sent at all,
        /// so the page shows nothing rather than a count for a setting that has no effect.
        /// </summary>
        public string ImageEstimate
        {
            get
            {
                if (NightFrontImageModes.Canonicalize(Settings.Default.MessagingImageMode) == NightFrontImageModes.Off)
                {
                    return string.Empty;
                }
                // With no service on, the estimate still shows, worded for the case where one is
                // switched on later.
                int services = (PushoverOn ? 1 : 0) + (TelegramOn ? 1 : 0);
                return NightFrontMessagingText.ImageEstimate(this.ImageIntervalSeconds, EstimateNightHours, services);
            }
        }

        public bool HasImageEstimate => !string.IsNullOrEmpty(ImageEstimate);

        /// <summary>Rebuilds the checklist from the night's targets, keeping what is already ticked.</summary>
        public ICommand ReloadTargetsCommand => this.reloadTargetsCommand ??= new AsyncRelayCommand(ReloadTargets);

        private ICommand? reloadTargetsCommand;

        /// <summary>
        /// Reads the night's targets off the UI thread and rebuilds the checklist from them, with the
        /// saved choices ticked.
        /// </summary>
        public async Task ReloadTargets()
        {
            IReadOnlyList<NightFrontConfigTarget> targets;
            try
            {
                // The targets are read on a worker thread so a slow read does not stall the page.
                targets = await Task.Run(() => this.readTargets?.Invoke() ?? Array.Empty<NightFrontConfigTarget>());
            }
            catch (Exception)
            {
                // Targets that cannot be read leave the checklist empty
                targets = Array.Empty<NightFrontConfigTarget>();
            }
            // Rows are built before the list is cleared, so the checklist is only emptied once the
            // new rows exist.
            var rows = Rows(targets, NightFrontMessagingSettings.ParseIds(Settings.Default.MessagingImageTargets), OnRowChanged);
            this.ImageTargets.Clear();
            foreach (var row in rows)
            {
                this.ImageTargets.Add(row);
            }
            Raise(nameof(HasNoImageTargets));
            // A new row set can change which targets are chosen, so the image sender rereads it.
            this.lightImages?.Invoke()?.RefreshChoice();
        }

        public ObservableCollection<NightFrontImageTargetRow> ImageTargets { get; } = new ObservableCollection<NightFrontImageTargetRow>();

        public bool HasNoImageTargets => this.ImageTargets.Count == 0;

        /// <summary>
        /// Targets that can still have images to send, under their phone keys and display names.
        /// Completed and inactive targets are not offered: nothing of this night's will ever be
        /// captured for them.
        /// </summary>
        internal static List<NightFrontImageTargetRow> Rows(IEnumerable<NightFrontConfigTarget>? targets, IReadOnlyCollection<string> chosen, Action<NightFrontImageTargetRow> changed)
        {
            var rows = new List<NightFrontImageTargetRow>();
            // Panels of one mosaic can share a choice key; only the first one adds a row, so each
            // key appears once.
            var added = new HashSet<string>(StringComparer.Ordinal);
            foreach (NightFrontConfigTarget target in (targets ?? Enumerable.Empty<NightFrontConfigTarget>()).Where(t => t != null && t.IsActive && !t.IsComplete))
            {
                string key = NightFrontImageChoice.ChoiceKey(target);
                if (added.Add(key))
                {
                    // A mosaic panel is shown by its mosaic's name, because the choice covers the
                    // whole mosaic.
                    string name = target.IsMosaicPanel ? target.MosaicName + " (mosaic)" : target.Name;
                    rows.Add(new NightFrontImageTargetRow(key, name, chosen?.Contains(key) == true, changed));
                }
            }
            return rows;
        }

        private void OnRowChanged(NightFrontImageTargetRow row)
        {
            // Remove then re-add moves a re-ticked key to the end, which keeps the stored order in
            // toggle order.
            var ids = NightFrontMessagingSettings.ParseIds(Settings.Default.MessagingImageTargets).ToList();
            ids.Remove(row.Key);
            if (row.IsChosen)
            {
                ids.Add(row.Key);
            }
            Settings.Default.MessagingImageTargets = NightFrontMessagingSettings.FormatIds(ids);
            Save();
        }

        private void RaiseStatus()
        {
            Raise(nameof(PushoverStatus));
            Raise(nameof(TelegramStatus));
            Raise(nameof(DroppedLine));
            Raise(nameof(HasDroppedLine));
        }

        private void RaiseImageLines()
        {
            Raise(nameof(ChoosesTargets));
            Raise(nameof(ImageEstimate));
            Raise(nameof(HasImageEstimate));
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void Raise([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    /// <summary>
    /// The three image choices, as they are stored in the plugin settings.
    /// </summary>
    public static class NightFrontImageModes
    {
        public const string Off = "off";
        public const string AllActive = "all";
        public const string These = "these";

        /// <summary>
        /// Whatever was stored, reduced to one of the three. A blank, unset or unknown value is Off
        /// rather than guessed at.
        /// </summary>
        public static string Canonicalize(string? mode)
        {
            // Comparison ignores case and spaces, so "These " reads as These; anything else is
            // Off.
            string value = (mode ?? string.Empty).Trim().ToLowerInvariant();
            return value == AllActive || value == These ? value : Off;
        }
    }

    /// <summary>
    /// A copy of the settings the options page holds, read at once and handed to the sender, so a
    /// half-typed box is never half-sent.
    /// </summary>
    public sealed class NightFrontMessagingSettings
    {
        public const int DefaultImageIntervalSeconds = 60;
        public const int MinImageIntervalSeconds = 10;

        public bool PushoverOn { get; set; }

        public string PushoverAppToken { get; set; } = string.Empty;

        public string PushoverUserKey { get; set; } = string.Empty;

        public bool TelegramOn { get; set; }

        public string TelegramBotToken { get; set; } = string.Empty;

        public string TelegramChatId { get; set; } = string.Empty;

        /// <summary>off, all or these - canonicalized, so a blank or hand-edited value is Off.</summary>
        public string ImageMode { get; set; } = NightFrontImageModes.Off;

        /// <summary>
        /// Phone keys of the targets whose frames the 'these' setting sends. Empty until some are chosen.
        /// </summary>
        public IReadOnlyCollection<string> ImageTargetIds { get; set; } = Array.Empty<string>();

        public int ImageIntervalSeconds { get; set; } = DefaultImageIntervalSeconds;

        public bool PushoverReady => PushoverOn && !string.IsNullOrWhiteSpace(PushoverAppToken) && !string.IsNullOrWhiteSpace(PushoverUserKey);

        public bool TelegramReady => TelegramOn && !string.IsNullOrWhiteSpace(TelegramBotToken) && !string.IsNullOrWhiteSpace(TelegramChatId);

        public bool AnyReady => PushoverReady || TelegramReady;

        /// <summary>True when images are wanted and there is somewhere for them to go.</summary>
        public bool ImagesOn => NightFrontImageModes.Canonicalize(ImageMode) != NightFrontImageModes.Off && AnyReady;

        /// <summary>The interval, never below <see cref="MinImageIntervalSeconds"/>, so a 0 or negative value cannot mean "always".</summary>
        public TimeSpan ImageInterval => TimeSpan.FromSeconds(Math.Max(MinImageIntervalSeconds, ImageIntervalSeconds));

        /// <summary>The credentials that are not blank.</summary>
        public IEnumerable<string> Secrets()
        {
            // Lets callers blank these values out of text, for example an exception message before
            // it is logged.
            var values = new[] { PushoverAppToken, PushoverUserKey, TelegramBotToken, TelegramChatId };
            return values.Where(s => !string.IsNullOrWhiteSpace(s));
        }

        /// <summary>Never echo a token or chat id to the log.</summary>
        public override string ToString()
        {
            return $"NightFrontMessagingSettings(Pushover {(PushoverOn ? "on" : "off")}, Telegram {(TelegramOn ? "on" : "off")}, " +
                   $"images {NightFrontImageModes.Canonicalize(ImageMode)}, credentials <redacted>)";
        }

        /// <summary>
        /// The stored newline list of target ids back to the ids themselves: trimmed, blanks and
        /// duplicates dropped.
        /// </summary>
        public static IReadOnlyCollection<string> ParseIds(string? stored) =>
            (stored ?? string.Empty).Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim())
                .Where(s => s.Length > 0)
                .Distinct(StringComparer.Ordinal)
                .ToList();

        /// <summary>
        /// Collapses requested ids into the newline-separated form settings store, trimming each and
        /// dropping blanks and duplicates. Order is kept: it is the order they were toggled in.
        /// </summary>
        public static string FormatIds(IEnumerable<string>? ids) =>
            string.Join("\n", (ids ?? Enumerable.Empty<string>())
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Select(s => s.Trim())
                .Distinct(StringComparer.Ordinal));
    }
}
