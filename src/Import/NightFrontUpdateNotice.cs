using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using CommunityToolkit.Mvvm.Input;
using RenvaLix.NINA.Nightfront.Activity;
using RenvaLix.NINA.Nightfront.Sequencer;
using Newtonsoft.Json.Linq;
using NINA.Core.Utility;
using NINA.Sequencer.Interfaces.Mediator;

namespace RenvaLix.NINA.Nightfront.Import
{
    /// <summary>
    /// The offer to install a newer NightFront plugin, and the single place the surfaces
    /// draw it from.
    ///
    /// The plugin never installs itself: the manifest names the address of an installer,
    /// the notice links to it, and a person closes NINA and runs it.
    ///
    /// The Setup panel draws <see cref="Line"/>. A toast announces the offer once per run;
    /// while a sequence is running the offer is recorded without a toast instead.
    /// </summary>
    public sealed class NightFrontUpdateNotice : INotifyPropertyChanged, IDisposable
    {
        /// <summary>How long the toast stays up: a day.</summary>
        public static readonly TimeSpan ToastLifetime = TimeSpan.FromHours(24);

        /// <summary>
        /// Each dependency is a delegate so the notice runs without NINA; the constructor swaps
        /// nulls for defaults.
        /// </summary>
        private readonly Func<bool>                                        enabled;
        private readonly string                                            runningVersion;
        private readonly Func<string, CancellationToken, Task<NightFrontFetchResult>> fetch;
        private readonly Func<bool>                                        sequenceRunning;
        private readonly Action<string>                                    announce;
        private readonly Action<string>                                    record;
        private readonly Action<string>                                    log;
        private readonly string                                            url;
        private readonly Func<CancellationToken, Task>                     windowReady;
        private readonly Action<Action>                                    post;
        private readonly Action<string>                                    launch;
        private readonly CancellationTokenSource                           cancel = new CancellationTokenSource();

        /// <summary>
        /// 0 or 1 via Interlocked: whether a check has been claimed, so Start and EnabledChanged
        /// never both run one.
        /// </summary>
        private int        scheduled;
        // Set once the offer has been toasted or recorded, so it lands only once.
        private int        toasted;
        private Task      startTask;
        private Task      enableTask;
        /// <summary>
        /// Volatile because the pool task writes it and UI bindings read it on another thread.
        /// </summary>
        private volatile NightFrontUpdateOffer offer;
        private string     status = string.Empty;
        private ICommand   openDownloadCommand;
        private ICommand   openNotesCommand;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The notice. Missing dependencies other than the fetch fall back to defaults; the
        /// <see cref="Interlocked.Exchange"/> guard keeps the announce-once contract.
        /// </summary>
        /// <param name="windowReady">
        /// Waits until NINA's window is up before the toast is announced.
        /// Null announces on the first answer (tests).
        /// </param>
        public NightFrontUpdateNotice(
            Func<bool>                                        enabled,
            string                                            runningVersion,
            Func<string, CancellationToken, Task<NightFrontFetchResult>> fetch,
            Func<bool>                                        sequenceRunning,
            Action<string>                                    announce,
            Action<string>                                    log = null,
            string                                            url = null,
            Func<CancellationToken, Task>                     windowReady = null,
            Action<Action>                                    post = null,
            Action<string>                                    launch = null,
            Action<string>                                    record = null)
        {
            this.enabled         = enabled ?? (() => true);
            this.runningVersion  = runningVersion;
            // The fetch is the one dependency with no sensible default, so it alone is required.
            this.fetch           = fetch ?? throw new ArgumentNullException(nameof(fetch));
            this.sequenceRunning = sequenceRunning ?? (() => false);
            this.announce        = announce ?? (_ => { });
            this.record          = record ?? (_ => { });
            this.log             = log ?? (_ => { });
            // A blank address falls back to the built-in manifest address.
            this.url             = string.IsNullOrWhiteSpace(url) ? NightFrontUpdateCheck.DefaultUrl : url;
            this.windowReady     = windowReady ?? (_ => Task.CompletedTask);
            // By default property notifications go through the UI thread poster, since the check
            // runs off it.
            this.post            = post ?? NightFrontUiThread.Post;
            this.launch          = launch ?? ShellOpen;
        }

        /// <summary>
        /// The notice NINA sees: it reads the manifest address, logs through NINA's logger,
        /// and waits for NINA's window before <see cref="Start"/> announces.
        /// </summary>
        public static NightFrontUpdateNotice Create(ISequenceMediator sequenceMediator, Func<bool> enabled, string runningVersion)
        {
            // The agent string is built once and captured, so every fetch from this notice sends
            // the same one.
            string agent = NightFrontUpdateCheck.UserAgent(runningVersion);
            return new NightFrontUpdateNotice(
                enabled,
                runningVersion,
                (address, token) => NightFrontManifestFetcher.FetchAsync(address, agent, token),
                SequenceRunningFrom(sequenceMediator),
                Announce,
                message => Logger.Info("NightFront: " + message),
                NightFrontUpdateCheck.ManifestUrl(),
            windowReady: NightFrontMainWindowReady.WhenReadyAsync,
            record: RecordOnly);
        }

        /// <summary>
        /// Shows the offer as a plugin-update notification that stays up for
        /// <see cref="ToastLifetime"/>.
        /// </summary>
        internal static void Announce(string message) =>
            NightFrontNotify.Information(message, "plugin-update", ToastLifetime);

        /// <summary>
        /// Used while a sequence runs: writes to the activity log instead of a balloon.
        /// </summary>
        internal static void RecordOnly(string message) =>
            NightFrontActivityLog.Record("plugin-update", "info",
                NightFrontActivityText.FromNotification(message));

        /// <summary>
        /// A null mediator reads as no sequence running, so the toast is allowed.
        /// </summary>
        internal static Func<bool> SequenceRunningFrom(ISequenceMediator sequenceMediator) =>
            () => sequenceMediator != null && sequenceMediator.IsAdvancedSequenceRunning();

        // -- what the page draws -------------------------------------------------

        /// <summary>The offer, or null before the first answer names a newer release.</summary>
        public NightFrontUpdateOffer Offer => offer;

        /// <summary>The Setup panel's wording; empty until an offer is in hand.</summary>
        public string Line => HasLine ? offer.Line : string.Empty;

        /// <summary>Whether there is a line to draw at all.</summary>
        public bool HasLine => offer != null && SafeEnabled();

        /// <summary>Whether the download button has something to open.</summary>
        public bool HasDownload => HasLine && offer.InstallerUrl != null;

        /// <summary>Whether the notes button has something to open.</summary>
        public bool HasNotes => HasLine && offer.NotesUrl != null;

        /// <summary>What the last button press did, in words; empty before one.</summary>
        public string Status
        {
            get { return status; }
            // Null becomes empty so HasStatus and the binding see one "nothing" value.
            private set { status = value ?? string.Empty; Raise(nameof(Status)); Raise(nameof(HasStatus)); }
        }

        /// <summary>Whether a status line should show.</summary>
        public bool HasStatus => !string.IsNullOrEmpty(status);

        /// <summary>Opens the plugin's own download address; a person runs it after closing NINA.</summary>
        public ICommand OpenDownloadCommand =>
            openDownloadCommand ?? (openDownloadCommand = new RelayCommand(
                () => Status = Open(offer?.InstallerUrl) ?? string.Empty));

        /// <summary>Opens the notes address in the browser.</summary>
        public ICommand OpenNotesCommand =>
            openNotesCommand ?? (openNotesCommand = new RelayCommand(
                () => Status = Open(offer?.NotesUrl) ?? string.Empty));

        // -- the check -----------------------------------------------------------

        /// <summary>
        /// Runs the plugin manifest check once in the background: the window appears first
        /// and then the toast — or, when a sequence is already running, only a record.
        /// </summary>
        public void Start()
        {
            // Only the first of Start or EnabledChanged schedules a check; later calls return.
            if (Interlocked.CompareExchange(ref scheduled, 1, 0) != 0) return;
            CancellationToken token = cancel.Token;
            startTask = Task.Run(async () =>
            {
                // Cancellation from Dispose is silent; any other failure is only logged, so the
                // background task never faults.
                try { await CheckAsync(announceToast: true, token).ConfigureAwait(false); }
                catch (OperationCanceledException) { }
                catch (Exception e) { Log("update check failed: " + e.GetType().Name + ": " + e.Message); }
            });
        }

        /// <summary>
        /// Called when the notice is turned on again. The Setup page's existing line returns
        /// at once; a check not yet scheduled runs in the background without a toast.
        /// </summary>
        public void EnabledChanged()
        {
            // Raised first so a line already held reappears the moment the notice is enabled
            // again.
            RaiseLine();
            // After Dispose or while still disabled no check starts and the guard stays free.
            if (cancel.IsCancellationRequested || !SafeEnabled()) return;
            if (Interlocked.CompareExchange(ref scheduled, 1, 0) != 0) return;
            CancellationToken token = cancel.Token;
            enableTask = Task.Run(async () =>
            {
                try { await CheckAsync(announceToast: false, token).ConfigureAwait(false); }
                catch (OperationCanceledException) { }
                catch (Exception e) { Log("update check failed: " + e.GetType().Name + ": " + e.Message); }
            });
        }

        /// <summary>
        /// For tests to await whichever background checks have started; unstarted ones count as
        /// done.
        /// </summary>
        internal Task Pending => Task.WhenAll(startTask ?? Task.CompletedTask, enableTask ?? Task.CompletedTask);

        /// <summary>Stops a check that is still waiting on the network or the window.</summary>
        public void Dispose()
        {
            // Cancel on a disposed source throws; this tolerates Dispose being called more than
            // once.
            try { cancel.Cancel(); }
            catch (Exception) { /* the source is already disposed */ }
        }

        /// <summary>
        /// Exceptions other than cancellation are handled here, but the callers still guard against
        /// any that escape.
        /// </summary>
        internal async Task CheckAsync(bool announceToast, CancellationToken token)
        {
            if (!SafeEnabled())
            {
                // Disabled: release the guard so turning it on again can run the check.
                Interlocked.Exchange(ref scheduled, 0);
                // No fetch while disabled, and the offer is left untouched.
                return;
            }
            // Marked as scheduled for callers that reach the check directly too.
            Interlocked.Exchange(ref scheduled, 1);
            NightFrontFetchResult result;
            // Only a cancellation this token asked for passes through; any other failure,
            // including a timeout surfacing as cancellation, is logged.
            try { result = await fetch(url, token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
            catch (Exception exception)
            {
                Log("update check: " + url + " could not be read (" + exception.GetType().Name + ": " + exception.Message + ")");
                return;
            }
            // A fetch returning null is treated as a failed read rather than a crash.
            result = result ?? NightFrontFetchResult.Failed("no answer");
            if (!result.IsOk)
            {
                Log("update check: " + url + " could not be read (" + (result.Failure ?? "no answer") + ")");
                return;
            }

            NightFrontPluginRelease read = NightFrontUpdateManifest.ReadPlugin(result.Text);
            NightFrontUpdateOffer found  = NightFrontUpdateCheck.OfferFor(read, runningVersion);
            // Written before the null check, so a later check that finds nothing clears an earlier
            // offer from the panel.
            offer = found;
            RaiseLine();
            if (found == null)
            {
                Log(read == null
                    ? "update check: " + url + " names no plugin release this version can read"
                    : "update check: no newer plugin than " + runningVersion + " (the manifest names " + read.Version + ")");
                return;
            }
            Log("update check: plugin " + found.Version + " is available (this is " + runningVersion + ")");
            // Only the startup check announces.
            if (announceToast) await AnnounceAsync(found, token).ConfigureAwait(false);
        }

        /// <summary>
        /// Waits for NINA's window first so the toast is not lost before the UI exists.
        /// </summary>
        private async Task AnnounceAsync(NightFrontUpdateOffer found, CancellationToken token)
        {
            try { await windowReady(token).ConfigureAwait(false); }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
            catch (Exception e) { Log("update check: NINA's window could not be waited for (" + e.GetType().Name + ": " + e.Message + ")"); }

            // Null (the probe threw) counts as not running, so the toast still goes out.
            if (ReadSequenceRunning() == true)
            {
                Log("update check: a sequence is running, so no toast (the Setup page shows the line)");
                // No toast: record the offer without a balloon, once.
                RecordWithoutToast(found);
                return;
            }
            // Re-checked after the wait because the notice may have been turned off meanwhile.
            if (!SafeEnabled()) return;
            // Shares the toasted flag with RecordWithoutToast: the first to set it lands, the
            // other is skipped.
            if (Interlocked.Exchange(ref toasted, 1) != 0) return;
            try { announce(found.Line); }
            catch (Exception e) { Log("update check: the toast could not be shown (" + e.GetType().Name + ": " + e.Message + ")"); }
        }

        /// <summary>
        /// Records the offer when the toast is held off by a running sequence. Guarded by
        /// the same Interlocked as the toast so exactly one of the two lands.
        /// </summary>
        private void RecordWithoutToast(NightFrontUpdateOffer found)
        {
            if (!SafeEnabled()) return;
            if (Interlocked.Exchange(ref toasted, 1) != 0) return;
            try { record(found.Line); }
            catch (Exception e) { Log("update check: the panel entry could not be recorded (" + e.GetType().Name + ": " + e.Message + ")"); }
        }

        /// <summary>
        /// Null means the running-state probe threw, distinct from a real false.
        /// </summary>
        private bool? ReadSequenceRunning()
        {
            try { return sequenceRunning(); }
            catch (Exception) { return null; /* presume idle and toast once */ }
        }

        private bool SafeEnabled()
        {
            // A throwing enabled probe reads as disabled, hiding the line rather than failing.
            try { return enabled(); }
            catch (Exception) { return false; }
        }

        // -- helpers -------------------------------------------------------------

        /// <summary>Opens an address in the default handler; returns the failure in words, or null.</summary>
        internal string Open(string address)
        {
            // Only absolute https addresses with a host are handed to the shell; anything else
            // yields a message.
            if (!NightFrontUpdateManifest.IsHttps(address)) return "There is no https address to open for this.";
            try { launch(address); return null; }
            catch (Exception e) { return "The browser could not be opened (" + e.Message + "). The address is " + address; }
        }

        private static void ShellOpen(string address)
        {
            var theInfo = new ProcessStartInfo(address) { UseShellExecute = true };
            // The process handle is disposed at once; the opened browser keeps running.
            Process.Start(theInfo)?.Dispose();
        }

        private void Log(string message)
        {
            // A throwing logger is swallowed so logging never stops a check.
            try { log(message); } catch (Exception) { /* a log line never breaks the notice */ }
        }

        // -- raising the notifications off the path that called us ---------------

        private void RaiseLine()
        {
            // All four are raised together because each derives from offer and the enabled state.
            Raise(nameof(Line));
            Raise(nameof(HasLine));
            Raise(nameof(HasDownload));
            Raise(nameof(HasNotes));
        }

        /// <summary>
        /// Raises on the UI thread: the check runs in a thread pool task.
        /// </summary>
        private void Raise(string property) =>
            post(() => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(property)));
    }
}
