using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Threading;
using RenvaLix.NINA.Nightfront.Import;
using RenvaLix.NINA.Nightfront.Sequencer;
using Newtonsoft.Json;
using NINA.Core.Utility;
using NINA.Sequencer.SequenceItem;

namespace RenvaLix.NINA.Nightfront.Activity;

/// <summary>
/// The plugin's own log of what NightFront did during the night — every warning, refusal, clamp
/// and exposure adjustment — saved to a file the pilot can find later instead of digging through
/// NINA.log. It never grows without limit: at <see cref="MaxEntriesPerNight"/> entries the log
/// stops adding; when the observing night changes it starts a fresh file and forgets the old entries.
/// </summary>
/// <remarks>
/// <para><b>Keeping the sequence going is the first rule.</b> Every write is wrapped in
/// <c>try/catch</c> and the work happens on a background thread; a failed folder, a busy file or
/// a locked file becomes a short note for the panel, never an exception in the sequence.</para>
/// </remarks>
public sealed class NightFrontActivityLog : INotifyPropertyChanged {
    /// <summary>The log this flow writes to; see <see cref="UseForThisFlow"/>.</summary>
    private static readonly AsyncLocal<NightFrontActivityLog> flowOverride = new();

    private static readonly AsyncLocal<string> firingCause = new();

    /// <summary>The most entries one night-file holds.</summary>
    public const int MaxEntriesPerNight = 1000;

    private static volatile NightFrontActivityLog registered;

    /// <summary>
    /// The log NightFront's situations report to: this flow's own log when one is set, otherwise
    /// the most recently registered one. Null when neither exists.
    /// </summary>
    public static NightFrontActivityLog Current => flowOverride.Value ?? registered;

    /// <summary>
    /// Raised whenever a log is registered, or the registered log is unregistered, so a listener
    /// can re-read <see cref="Current"/>.
    /// </summary>
    /// <remarks>
    /// <para><b>Threading:</b> raised synchronously on whichever thread performs the
    /// registration or unregistration. A listener that needs its own thread must marshal
    /// itself.</para>
    /// </remarks>
    public static event EventHandler RegistrationChanged;

    internal static void Register(NightFrontActivityLog log) {
        // The last registration wins; the log it replaces is not notified.
        registered = log;
        RaiseRegistrationChanged();
    }

    internal static void Unregister(NightFrontActivityLog log) {
        // Only the log that is still registered may clear the slot.
        if (ReferenceEquals(registered, log)) {
            registered = null;
            RaiseRegistrationChanged();
        }
        // Otherwise a newer log has already replaced this one; unregistering here would
        // drop the newer one.
    }

    private static void RaiseRegistrationChanged() {
        try {
            RegistrationChanged?.Invoke(null, EventArgs.Empty);
        } catch (Exception ex) {
            // A handler that throws must not unwind whichever unrelated thread happened to
            // close a panel or end a sequence.
            Logger.Warning($"NightFront: the activity panel could not follow the activity log: {ex.Message}");
        }
    }

    /// <summary>
    /// Makes <paramref name="log"/> the one this flow's situations report to until the returned
    /// scope is disposed, regardless of which log is registered.
    /// </summary>
    internal static IDisposable UseForThisFlow(NightFrontActivityLog log) {
        var previous = flowOverride.Value;
        flowOverride.Value = log;
        // Restoring the previous value instead of null lets scopes nest; Restore's Exchange makes
        // a second Dispose do nothing.
        return new Restore(() => flowOverride.Value = previous);
    }

    /// <summary>The cause this flow declared through <see cref="BeginFiringCause"/>, or null.</summary>
    public static string FiringCause => firingCause.Value;

    /// <summary>
    /// Scopes <see cref="FiringCause"/> to this flow until the returned scope is disposed.
    /// Asynchronous-flow-local, like <see cref="UseForThisFlow"/>: a concurrent
    /// alert on another flow reads its own cause.
    /// </summary>
    public static IDisposable BeginFiringCause(string cause) {
        var previous = firingCause.Value;
        firingCause.Value = cause;
        return new Restore(() => firingCause.Value = previous);
    }

    private sealed class Restore(Action undo) : IDisposable {
        /// <summary>
        /// Exchange clears the undo, so disposing twice cannot restore a stale value over a newer
        /// scope.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref undo, null)?.Invoke();
    }

    /// <summary>One night's entry buffer plus its saving flag.</summary>
    private sealed class NightBuffer(DateTime night) {
        /// <summary>The night (start date), already reduced to <c>.Date</c>.</summary>
        public DateTime Night { get; } = night;
        public List<NightFrontActivityEntryView> Entries { get; } = [];
        public bool CapNoted;
        /// <summary>Lines read from the night's file that this session could not understand.</summary>
        public List<string> Unread { get; } = [];
    }

    /// <summary>Per-run bookkeeping for one target.</summary>
    private sealed class TargetRun {
        /// <summary>True from a run's start-event until its end-event.</summary>
        public bool Open;
        /// <summary>True once a run's end-event was recorded.</summary>
        public bool Ended;
    }

    /// <summary>What one read of a night's file found.</summary>
    private sealed class FileRead {
        public bool Existed;
        public string Failure;
        public List<NightFrontActivityEntry> Entries { get; } = [];
        public List<string> Unread { get; } = [];
    }

    /// <summary>
    /// How long a read of tonight's file may take before the log gives up and records
    /// that the file could not be read, and leaves it as it is.
    /// </summary>
    public static readonly TimeSpan DefaultReadBudget = TimeSpan.FromSeconds(10);

    /// <summary>
    /// How long a teardown is willing to wait for the file to be brought up to date.
    /// </summary>
    public static readonly TimeSpan TeardownFlushBudget = TimeSpan.FromSeconds(3);

    /// <summary>
    /// How long a read of tonight's file may take before the log gives up on it. Read from the
    /// property on every read, so a test can shorten it.
    /// </summary>
    internal TimeSpan ReadBudget { get; set; } = DefaultReadBudget;

    private static readonly JsonSerializerSettings JsonSettings = new() {
        NullValueHandling = NullValueHandling.Ignore,
        DateParseHandling = DateParseHandling.DateTimeOffset,
        Formatting = Formatting.None,
    };

    private readonly object gate = new();
    private readonly object uiGate = new();
    private readonly object pinGate = new();
    private readonly Func<string> baseFolderProvider;
    private readonly Func<DateTime> clock;
    private readonly Func<Dispatcher> uiDispatcher;
    private readonly Dictionary<DateTime, NightBuffer> frozenNights = [];
    private readonly HashSet<string> readPaths = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> unwritablePaths = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Nights whose files still need writing. A night joins when its save fails and
    /// leaves after a later save of that night succeeds.
    /// </summary>
    private readonly HashSet<DateTime> unsavedNights = [];
    private NightBuffer current;
    /// <summary>
    /// Tonight's file when its read was given up on: every later save of that night knows the
    /// file must never be overwritten.
    /// </summary>
    private DateTime? unwritableNight;
    private bool dirty;
    private bool writerRunning;
    private bool loadPending;
    /// <summary>True once <see cref="Load"/> has read tonight's file.</summary>
    private bool loadFinished;
    /// <summary>True once <see cref="LoadTimedOut"/> has given up; Load then changes nothing.</summary>
    private bool loadTimedOut;
    private DateTime? problemLoggedForNight;
    private bool internalFailureLogged;
    /// <summary>
    /// Each target's current run, keyed weakly so a dropped target is forgotten. An end-event
    /// that reaches a target whose run is already over is not recorded again.
    /// </summary>
    private ConditionalWeakTable<object, TargetRun> targetRuns = new();
    /// <summary>
    /// Keyed by weak identity rather than by <c>==</c> or <c>GetHashCode</c>: the target's content
    /// is not a stable key.
    /// </summary>
    private readonly ConditionalWeakTable<object, int[]> handOffCounts = new();

    /// <summary>The mutable, observable view of the saved entries. UI thread only for writes.</summary>
    public ObservableCollection<NightFrontActivityEntryView> Entries { get; } = [];

    /// <summary>
    /// Completed once tonight's file has been read (true), or its read failed or was given up
    /// on (false).
    /// </summary>
    private readonly TaskCompletionSource<bool> loadCompletion =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    public NightFrontActivityLog(Func<string> baseFolderProvider,
        Func<DateTime> clock = null,
        Func<Dispatcher> uiDispatcher = null) {
        this.baseFolderProvider = baseFolderProvider;
        this.clock = clock ?? (() => DateTime.Now);
        this.uiDispatcher = uiDispatcher ?? (() => System.Windows.Application.Current?.Dispatcher);
        // The buffer starts on the observing night the clock gives at construction, not on the
        // calendar date, so a log created after midnight still belongs to the previous night.
        current = new NightBuffer(NightFrontMetadataPaths.ObservingNight(this.clock()).Date);
    }

    /// <summary>
    /// Called for every entry <see cref="Add"/> accepts, including the cap notice; condensed
    /// repeats are not forwarded. Null (the default) means nothing is listening.
    /// </summary>
    internal Action<NightFrontActivityEntry> Forwarder { get; set; }

    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>The snapshot of the saved entries, for the health card's warning summary.</summary>
    public IReadOnlyList<NightFrontActivityEntry> Snapshot() {
        lock (gate) {
            return current.Entries.Select(v => v.Entry).ToList();
        }
    }

    /// <summary>Records one plain entry in the current log, if there is one.</summary>
    public static void Record(string kind, string level, string text) =>
        Current?.Add(new NightFrontActivityEntry { Kind = kind, Level = level, Text = text });

    /// <summary>
    /// Records a plan entry in the current log, with the table of the installed plan when one
    /// is given, and names the panel's bar after it.
    /// </summary>
    public static void RecordPlan(string kind, string source, string outcome, string level,
        IEnumerable<ISequenceItem> installed, DateTime madeAt, string cause = null, string text = null) {
        var log = Current;
        if (log == null) return;
        try {
            var targets = installed == null ? null : NightFrontActivityPlanTable.From(installed, madeAt);
            log.Add(new NightFrontActivityEntry {
                Kind = kind,
                Level = level,
                Text = text ?? NightFrontActivityText.PlanEntry(source, cause, outcome),
                Outcome = outcome,
                Targets = targets,
            });
            // Only an entry with a plan table renames the bar. A text-only plan entry leaves the
            // current label alone.
            if (targets != null) log.PinnedLabel = NightFrontActivityText.PlanLabel(source, madeAt);
        } catch (Exception ex) {
            // The entry may already be stored when labelling fails; the failure is only noted,
            // never thrown to the sequence.
            log.ReportInternalFailure(ex);
        }
    }

    private void RequestScrollToLatest() {
        scrollToLatestRequest++;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ScrollToLatestRequest)));
    }

    /// <summary>The most recent problem with keeping the saved log up to date, or null.</summary>
    public string SaveProblem => saveProblem;

    /// <summary>
    /// Increments once for each request to move the panel's view to the newest entry. Notifies
    /// the panel rather than giving the log a UI type.
    /// </summary>
    public int ScrollToLatestRequest => scrollToLatestRequest;

    private string saveProblem;
    private int scrollToLatestRequest;

    // What's running now — the panel's bar name, and the container the bar aligns to.
    private WeakReference<NightFrontContainer> pinned;
    private string pinnedLabel;
    /// <summary>Called under the pin lock just before a pin is forgotten.</summary>
    internal Action AfterForgetCheck { get; set; }
    // Safe to read from a background writer while another thread pins the same object.
    public NightFrontContainer PinnedContainer =>
        pinned is { } p && p.TryGetTarget(out var container) ? container : null;
    public string PinnedLabel {
        get => pinnedLabel;
        private set {
            pinnedLabel = value;
            PostRaise(nameof(PinnedLabel));
        }
    }

    /// <summary>
    /// Tell the log which container the queue it was armed with will run, replacing any
    /// pinned label.
    /// </summary>
    public void NotePlanContainer(NightFrontContainer container) {
        if (container == null) return;
        bool labelChanged, pinChanged;
        lock (pinGate) {
            labelChanged = pinnedLabel != null; pinnedLabel = null;
            // The label is cleared even when the pin does not change; a plan label loses to the
            // container whenever a new queue is armed.
            pinChanged = !ReferenceEquals(PinnedContainer, container);
            if (pinChanged) pinned = new WeakReference<NightFrontContainer>(container);
        }
        RaisePin(labelChanged, pinChanged);
    }

    private void RaisePin(bool labelChanged, bool pinChanged) {
        if (labelChanged) PostRaise(nameof(PinnedLabel));
        if (pinChanged) PostRaise(nameof(PinnedContainer));
    }

    /// <summary>
    /// The tree says something is running, so that wins over any pinned label. A pin
    /// on the SAME container is left alone.
    /// </summary>
    public void NoteRunningContainer(NightFrontContainer container) {
        if (container == null) return;
        bool labelChanged;
        lock (pinGate) {
            // Re-noting the pinned container returns early, so a label the plan set for it is
            // kept.
            if (ReferenceEquals(PinnedContainer, container)) return;
            labelChanged = pinnedLabel != null; pinnedLabel = null;
            pinned = new WeakReference<NightFrontContainer>(container);
        }
        RaisePin(labelChanged, true);
    }

    /// <summary>
    /// Release the pin on <b>THIS</b> container, named. A pin on a different container is left
    /// alone.
    /// </summary>
    public void ForgetPinnedContainer(NightFrontContainer container) {
        if (container == null) return;
        lock (pinGate) {
            // A DIFFERENT container's pin is its own run's business.
            if (!ReferenceEquals(PinnedContainer, container)) return;
            // The hook runs after the identity check and before the pin is cleared, with pinGate
            // held. A pin made concurrently on another thread waits, so it cannot be cleared by
            // mistake.
            AfterForgetCheck?.Invoke();
            pinned = null;
            pinnedLabel = null;
        }
        RaisePin(true, true);
    }

    /// <summary>
    /// Where a night's activity file lives: <c>{config}/nina-logs/NightFront activity (night
    /// yyyy-MM-dd).jsonl</c>. "nina-logs" is NINA's own folder for its own logs, so the
    /// record stays next to NINA.log.
    /// </summary>
    public string PathFor(DateTime nightStart) {
        string folder = SafeFolder();
        return folder == null ? null : Path.Combine(folder, FileNameFor(nightStart));
    }

    /// <summary>The file NAME a night's log uses — one place for both the writer and the sender.</summary>
    public static string FileNameFor(DateTime nightStart) =>
        $"NightFront activity (night {nightStart:yyyy-MM-dd}).jsonl";

    private string SafeFolder() {
        try {
            var baseFolder = baseFolderProvider?.Invoke();
            return string.IsNullOrWhiteSpace(baseFolder) ? null : Path.Combine(baseFolder, "nina-logs");
        } catch {
            return null;
        }
    }

    /// <summary>
    /// Record one entry. Night-rolls and condenses repeats, stops at the cap, appends to the
    /// per-night file off the UI thread. Never throws. Returns the entry as stored (the earlier
    /// one when condensed), or null when it was not recorded.
    /// </summary>
    public NightFrontActivityEntry Add(NightFrontActivityEntry entry) {
        if (entry == null || string.IsNullOrWhiteSpace(entry.Text)) return null;
        try {
            var now = clock();
            // A default Time is filled in from the log's clock. Parse refuses entries with a
            // default Time, so every saved line carries a real time.
            if (entry.Time == default) entry.Time = now;
            entry.Kind = string.IsNullOrWhiteSpace(entry.Kind) ? "warning" : entry.Kind;
            entry.Level = string.IsNullOrWhiteSpace(entry.Level) ? "info" : entry.Level;
            entry.Text = entry.Text.Trim();

            NightFrontActivityEntry stored;
            NightFrontActivityEntry toForward = null;
            bool start;
            Action post;
            NightFrontActivityEntryView newest;
            lock (gate) {
                // The roll happens under the same lock as the append, so an entry can never land
                // in the buffer of a night that has already finished.
                var roll = RollToUnlocked(now);
                var entries = current.Entries;
                newest = entries.Count > 0 ? entries[^1] : null;
                // Identical lines back to back — the same message repeated while a tight loop
                // spins — condense into one entry with a count, so one loop cannot push tonight's
                // earlier warnings out of memory. Only the previous entry condenses.
                if (newest != null && SameLine(newest.Entry, entry)) {
                    // Only the count and last time change, so the file written later still holds
                    // one line for the whole run of repeats.
                    newest.Entry.Repeats++;
                    newest.Entry.LastTime = entry.Time;
                    stored = newest.Entry;
                    post = Then(roll, () => { newest.Refresh(); RequestScrollToLatest(); });
                }
                else if (entries.Count >= MaxEntriesPerNight) {
                    // Once the cap notice is in place, further entries are dropped. The night roll
                    // still has to reach the panel, so it is posted before returning.
                    if (current.CapNoted) { Post(roll); return null; }
                    current.CapNoted = true;
                    // The cap notice is stored in place of the entry but returned as null, because
                    // the caller's entry was not recorded. It is still forwarded, as Forwarder's
                    // contract promises.
                    var notice = CapView(entry.Time);
                    entries.Add(notice);
                    stored = null;
                    toForward = notice.Entry;
                    post = Then(roll, () => { Entries.Add(notice); RequestScrollToLatest(); });
                }
                else {
                    var view = new NightFrontActivityEntryView(entry);
                    entries.Add(view);
                    stored = entry;
                    toForward = entry;
                    post = Then(roll, () => { Entries.Add(view); RequestScrollToLatest(); });
                }
                // UI work is queued while gate is still held, so the panel receives Clear, Add and
                // Refresh in the same order the buffer changed.
                Post(post);
                dirty = true;
                // The writer is held back while tonight's file is still being read. Writing
                // earlier would overwrite entries that the read has not yet merged in; Load or
                // LoadTimedOut starts the writer afterwards.
                start = !writerRunning && !loadPending;
                if (start) writerRunning = true;
            }
            if (start) StartWriter();
            if (toForward != null) Forwarder?.Invoke(toForward);
            return stored;
        } catch (Exception ex) {
            ReportInternalFailure(ex);
            return null;
        }
    }

    private static bool SameLine(NightFrontActivityEntry a, NightFrontActivityEntry b) {
        // Entries carrying the plan's tables are never condensed.
        if (a.Targets != null || b.Targets != null) return false;
        return string.Equals(a.Kind, b.Kind, StringComparison.Ordinal)
            && string.Equals(a.Level, b.Level, StringComparison.Ordinal)
            && string.Equals(a.Text, b.Text, StringComparison.Ordinal)
            && string.Equals(a.Outcome, b.Outcome, StringComparison.Ordinal);
    }

    private static Action Then(Action first, Action second) =>
        first == null ? second : second == null ? first : () => { first(); second(); };

    private static NightFrontActivityEntryView CapView(DateTimeOffset time) =>
        new(new NightFrontActivityEntry {
            Time = time, Kind = "warning", Level = "warning", Text = NightFrontActivityText.CapReached(MaxEntriesPerNight),
        });

    /// <summary>
    /// A cap notice is recognised by its kind and text, so a notice read back from the file counts
    /// as the night's notice and is never added a second time.
    /// </summary>
    private static bool IsCapNotice(NightFrontActivityEntry entry) =>
        string.Equals(entry.Kind, "warning", StringComparison.Ordinal)
        && string.Equals(entry.Text, NightFrontActivityText.CapReached(MaxEntriesPerNight), StringComparison.Ordinal);

    /// <summary>
    /// Starts a fresh buffer when the observing night changes. Memory-only, so it cannot block
    /// or throw: a finished night with unsaved entries is frozen for its own final save. Returns
    /// the work that clears the panel, or null when the night is unchanged.
    /// </summary>
    private Action RollToUnlocked(DateTime now) {
        var night = NightFrontMetadataPaths.ObservingNight(now).Date;
        if (night == current.Night) return null;
        // A night with nothing unsaved is dropped outright; only a dirty night is frozen, and
        // WriterLoop saves frozen nights before the current one.
        if (dirty) {
            // The finished night's history is frozen for that night's own save.
            frozenNights[current.Night] = current;
            dirty = false;
        }
        current = new NightBuffer(night);
        // Run bookkeeping is per night, so a target that started last night can start again
        // tonight and be recorded.
        targetRuns = new ConditionalWeakTable<object, TargetRun>();
        return () => {
            Entries.Clear();
            RequestScrollToLatest();
        };
    }

    private NightBuffer BufferForUnlocked(DateTime nightStart) {
        if (current.Night == nightStart) return current;
        return frozenNights.TryGetValue(nightStart, out var buffer) ? buffer : null;
    }

    /// <summary>
    /// Merges a night's file into its buffer: entries not already in memory are added, all are
    /// ordered by time and capped, and unreadable lines are kept.
    /// </summary>
    private static void MergeInto(NightBuffer buffer, IReadOnlyList<NightFrontActivityEntry> fromFile,
        IReadOnlyList<string> unreadFromFile) {
        // Dedup uses time, kind, level and text only, so a condensed entry from memory and the
        // same line from the file count as one. Repeats and Outcome do not take part.
        var inMemory = new HashSet<(DateTimeOffset, string, string, string)>(buffer.Entries.Select(v => Key(v.Entry)));
        var merged = fromFile
            .Where(e => !inMemory.Contains(Key(e)))
            .Select(e => new NightFrontActivityEntryView(e))
            .Concat(buffer.Entries)
            .OrderBy(v => v.Entry.Time)
            .ToList();
        var notices = merged.Where(v => IsCapNotice(v.Entry)).ToList();
        var ordinary = merged.Where(v => !IsCapNotice(v.Entry)).ToList();
        // The cap counts ordinary entries only; with 1005 merged entries the first 1000 by time
        // are kept, plus a single cap notice timed at the 1001st entry when no notice exists yet.
        var kept = ordinary.Take(MaxEntriesPerNight).ToList();
        if (ordinary.Count > MaxEntriesPerNight) {
            kept.Add(notices.FirstOrDefault() ?? CapView(ordinary[MaxEntriesPerNight].Entry.Time));
        } else if (notices.Count > 0) {
            kept.Add(notices[0]);
        }
        buffer.Entries.Clear();
        buffer.Entries.AddRange(kept);
        buffer.CapNoted = kept.Any(v => IsCapNotice(v.Entry));

        var unread = unreadFromFile.ToList();
        var fromThisFile = new HashSet<string>(unread, StringComparer.Ordinal);
        // Unreadable lines from the file come first and memory's copies are added only if missing,
        // so merging twice never duplicates a line that is rewritten verbatim.
        unread.AddRange(buffer.Unread.Where(line => !fromThisFile.Contains(line)));
        buffer.Unread.Clear();
        buffer.Unread.AddRange(unread);
    }

    private static (DateTimeOffset, string, string, string) Key(NightFrontActivityEntry e) =>
        (e.Time, e.Kind, e.Level, e.Text);

    private Action Rebuild(NightBuffer buffer) {
        var views = buffer.Entries.ToList();
        return () => {
            Entries.Clear();
            foreach (var view in views) Entries.Add(view);
            RequestScrollToLatest();
        };
    }

    public void TargetStarted(object target, string name) {
        if (target == null || !NoteRun(target, true)) return;
        Add(new NightFrontActivityEntry {
            Kind = "target-start", Level = "info", Text = NightFrontActivityText.TargetStarted(name),
        });
    }

    public void TargetEnded(object target, string name, int completed, int planned, bool replaced) {
        if (target == null || !NoteRun(target, false)) return;
        // For a replaced target the counts recorded at the hand-off win over the caller's, since
        // by the time the run ends they may describe the replacement.
        if (replaced && handOffCounts.TryGetValue(target, out var counts)) {
            completed = counts[0];
            planned = counts[1];
        }
        Add(new NightFrontActivityEntry {
            Kind = "target-end",
            Level = "info",
            Text = replaced
                ? NightFrontActivityText.TargetReplaced(name, completed, planned)
                : NightFrontActivityText.TargetFinished(name, completed, planned),
        });
    }

    public void NoteHandOff(object target, int completed, int planned) {
        if (target == null) return;
        try {
            handOffCounts.AddOrUpdate(target, new[] { completed, planned });
        } catch (Exception ex) {
            ReportInternalFailure(ex);
        }
    }

    private bool NoteRun(object target, bool starting) {
        lock (gate) {
            // Rolling here as well as in Add means a start or end after midnight checks tonight's
            // fresh run table, not last night's.
            Post(RollToUnlocked(clock()));
            var run = targetRuns.GetValue(target, _ => new TargetRun());
            if (starting) {
                if (run.Open) return false;
                run.Open = true;
                return true;
            }
            // An end with no start is still recorded once, because Ended is false at first. Only a
            // second end after the run closed is refused.
            if (!run.Open && run.Ended) return false;
            run.Open = false;
            run.Ended = true;
            return true;
        }
    }

    /// <summary>Reads tonight's file in the background; gives up after <see cref="ReadBudget"/>.</summary>
    public void Start() {
        DateTime loadNight;
        lock (gate) {
            loadPending = true;
            loadNight = NightFrontMetadataPaths.ObservingNight(clock()).Date;
        }
        Task.Run(() => {
            try {
                Load(loadNight);
            } catch (Exception ex) {
                ReportInternalFailure(ex);
                lock (gate) {
                    loadFinished = true;
                    loadPending = false;
                    Monitor.PulseAll(gate);
                }
                loadCompletion.TrySetResult(false);
            }
        });
        // The timeout races the read. Whichever side takes gate first wins; the other sees
        // loadFinished or loadTimedOut and changes nothing.
        Task.Delay(ReadBudget).ContinueWith(_ => LoadTimedOut(loadNight), TaskScheduler.Default);
    }

    internal Task<bool> Loaded => loadCompletion.Task;

    private void LoadTimedOut(DateTime loadNight) {
        bool start;
        lock (gate) {
            if (loadFinished || loadTimedOut) return;
            loadTimedOut = true;
            loadPending = false;
            // After giving up, this night's file is never written this session, even though its
            // buffer stays dirty. That is what keeps entries the read never saw from being lost.
            unwritableNight = loadNight;
            // Marking the night unsaved up front makes Flush report false for it even when no
            // write is ever attempted.
            unsavedNights.Add(loadNight);
            start = (dirty || frozenNights.Count > 0) && !writerRunning;
            if (start) writerRunning = true;
            Monitor.PulseAll(gate);
        }
        ReportProblem(loadNight, null,
            $"tonight's earlier entries could not be read within {ReadBudget.TotalSeconds:0.#} s, so tonight's file is not overwritten");
        if (start) StartWriter();
        loadCompletion.TrySetResult(false);
    }

    private void Load(DateTime loadNight) {
        string path = PathFor(loadNight);
        var read = ReadFile(path);
        bool start = false;
        bool givenUp;
        lock (gate) {
            loadFinished = true;
            // The timeout already released loadPending and possibly started the writer. Merging
            // now could race that state, so a late read is reported and discarded.
            givenUp = loadTimedOut;
            if (!givenUp) {
                // The read may have spanned midnight, so the buffer is looked up by the load's
                // night; it may now be frozen or gone, in which case there is nothing to merge
                // into.
                var post = RollToUnlocked(clock());
                var buffer = BufferForUnlocked(loadNight);
                if (read.Failure != null) {
                    // Without a readable file this path is never overwritten, so entries written
                    // by an earlier session cannot be replaced by this session's shorter list.
                    if (path != null) unwritablePaths.Add(path);
                } else if (buffer != null) {
                    MergeInto(buffer, read.Entries, read.Unread);
                    if (read.Existed) readPaths.Add(path);
                    // Only tonight's buffer is mirrored in the panel; a merged frozen night is
                    // saved but not shown.
                    if (ReferenceEquals(buffer, current)) post = Then(post, Rebuild(buffer));
                }
                Post(post);
                loadPending = false;
                start = (dirty || frozenNights.Count > 0) && !writerRunning;
                if (start) writerRunning = true;
                Monitor.PulseAll(gate);
            }
        }
        if (givenUp) {
            Logger.Info($"NightFront: the activity log's reload of '{path}' finished after it had been given up on; tonight's file is still left as it is.");
            return;
        }
        if (read.Failure != null) {
            ReportProblem(loadNight, path,
                $"tonight's earlier entries in '{path}' could not be read ({read.Failure}), so that file is not overwritten");
        } else if (read.Unread.Count > 0) {
            Logger.Warning($"NightFront: {read.Unread.Count} line(s) of the activity log '{path}' could not be read; they are kept in the file as they are.");
        }
        if (start) StartWriter();
        loadCompletion.TrySetResult(true);
    }

    private static FileRead ReadFile(string path) {
        var read = new FileRead();
        if (path == null) return read;
        try {
            if (!File.Exists(path)) return read;
            read.Existed = true;
            // FileShare.ReadWrite and Delete let the read go ahead while the writer or another
            // process holds the file.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            using var reader = new StreamReader(stream, Encoding.UTF8);
            string line;
            while ((line = reader.ReadLine()) != null) {
                if (string.IsNullOrWhiteSpace(line)) continue;
                var entry = Parse(line);
                if (entry != null) read.Entries.Add(entry);
                else read.Unread.Add(line);
            }
        } catch (Exception ex) {
            read.Failure = NightFrontAtomicWrite.Describe(ex);
        }
        return read;
    }

    private FileRead ReadFileWithin(string path) {
        var task = Task.Run(() => ReadFile(path));
        if (task.Wait(ReadBudget)) return task.Result;
        // A read that overruns counts as an existing but unreadable file, so SaveNight refuses to
        // write rather than assume the file is empty.
        return new FileRead {
            Existed = true,
            Failure = $"reading it took longer than {ReadBudget.TotalSeconds:0.#} s",
        };
    }

    internal static NightFrontActivityEntry Parse(string line) {
        try {
            var entry = JsonConvert.DeserializeObject<NightFrontActivityEntry>(line, JsonSettings);
            return entry != null && !string.IsNullOrWhiteSpace(entry.Text) && entry.Time != default
                ? entry
                : null;
        } catch {
            return null;
        }
    }

    private static string SerializeUnlocked(NightBuffer buffer) {
        var sb = new StringBuilder();
        // Unreadable lines are written back first and unchanged, so a line a newer format wrote is
        // kept and never silently dropped.
        foreach (var line in buffer.Unread) sb.Append(line).Append('\n');
        foreach (var view in buffer.Entries) {
            sb.Append(JsonConvert.SerializeObject(view.Entry, JsonSettings)).Append('\n');
        }
        return sb.ToString();
    }

    private void StartWriter() {
        try {
            Task.Run(WriterLoop);
        } catch (Exception ex) {
            lock (gate) {
                writerRunning = false;
                Monitor.PulseAll(gate);
            }
            ReportInternalFailure(ex);
        }
    }

    private void WriterLoop() {
        while (true) {
            NightBuffer buffer;
            lock (gate) {
                // Frozen nights go first. A night's buffer is handed out at most once per round,
                // because it is removed here or its dirty flag is cleared.
                if (frozenNights.Count > 0) {
                    var first = frozenNights.First();
                    frozenNights.Remove(first.Key);
                    buffer = first.Value;
                } else if (dirty && !loadPending) {
                    dirty = false;
                    buffer = current;
                } else {
                    writerRunning = false;
                    Monitor.PulseAll(gate);
                    return;
                }
            }
            bool saved;
            try {
                saved = SaveNight(buffer);
            } catch (Exception ex) {
                ReportProblem(buffer.Night, null, NightFrontAtomicWrite.Describe(ex));
                saved = false;
            }
            lock (gate) {
                // A night leaves the unsaved set only through a successful save of that night, so
                // one failure keeps Flush reporting false until a retry succeeds.
                if (saved) unsavedNights.Remove(buffer.Night);
                else unsavedNights.Add(buffer.Night);
            }
        }
    }

    private bool SaveNight(NightBuffer buffer) {
        string folder = SafeFolder();
        if (folder == null) {
            ReportProblem(buffer.Night, null, "no NightFront config or data folder is set");
            return false;
        }
        string path = Path.Combine(folder, FileNameFor(buffer.Night));
        bool mustRead;
        lock (gate) {
            if (unwritableNight == buffer.Night || unwritablePaths.Contains(path)) return false;
            // A path is read once per session. After that this process's buffer is taken as the
            // whole file and written over it.
            mustRead = !readPaths.Contains(path);
        }
        bool created = false;
        if (mustRead) {
            var read = ReadFileWithin(path);
            if (read.Failure != null) {
                lock (gate) {
                    unwritablePaths.Add(path);
                }
                ReportProblem(buffer.Night, path,
                    $"the earlier entries in '{path}' could not be read ({read.Failure}), so that file is not overwritten");
                return false;
            }
            if (read.Existed) {
                lock (gate) {
                    MergeInto(buffer, read.Entries, read.Unread);
                    readPaths.Add(path);
                    // The panel is rebuilt after a merge, so entries from the file appear next to
                    // the ones recorded this session.
                    if (ReferenceEquals(buffer, current)) Post(Rebuild(buffer));
                }
            } else {
                // The path is marked as read only after the write succeeds; if the write fails,
                // the next save reads again in case another process created the file meanwhile.
                created = true;
            }
        }
        string text;
        lock (gate) {
            // Serialising under gate gives a consistent snapshot, because Add can append to the
            // same list from another thread.
            text = SerializeUnlocked(buffer);
        }
        try {
            Directory.CreateDirectory(folder);
        } catch (Exception ex) {
            ReportProblem(buffer.Night, path, NightFrontAtomicWrite.Describe(ex));
            return false;
        }
        var failure = NightFrontAtomicWrite.TryWriteText(path, text);
        if (failure != null) {
            ReportProblem(buffer.Night, path, NightFrontAtomicWrite.Describe(failure));
            return false;
        }
        bool cleared;
        lock (gate) {
            if (created) readPaths.Add(path);
            // A problem clears only on a successful save of tonight; a good save of an older
            // frozen night does not hide a problem that tonight still has.
            cleared = saveProblem != null && ReferenceEquals(buffer, current);
        }
        if (cleared) {
            saveProblem = null;
            PostRaise(nameof(SaveProblem));
        }
        return true;
    }

    private void ReportProblem(DateTime problemNight, string path, string why) {
        bool log;
        lock (gate) {
            // NINA.log gets one warning per night however often saving fails, while the panel's
            // text keeps showing the newest reason.
            log = problemLoggedForNight != problemNight;
            problemLoggedForNight = problemNight;
        }
        saveProblem = NightFrontActivityText.NotSaved(why);
        if (log) {
            Logger.Warning($"NightFront: the activity log{(path == null ? "" : " '" + path + "'")} is not being saved: {why}. " +
                "The panel still shows tonight's entries; nothing in the sequence is affected.");
        }
        PostRaise(nameof(SaveProblem));
    }

    private void ReportInternalFailure(Exception ex) {
        // This is logged only once per log instance, so a repeating fault cannot flood NINA.log.
        // The unlocked flag at worst allows a duplicate warning.
        if (internalFailureLogged) return;
        internalFailureLogged = true;
        try {
            Logger.Warning($"NightFront: the activity log could not record an entry: {ex.Message}");
        } catch {
            // Logging must never throw into the sequence.
        }
    }

    /// <summary>
    /// Waits up to <paramref name="budget"/> for every pending entry to be saved. True when
    /// nothing is left unsaved.
    /// </summary>
    public bool Flush(TimeSpan budget) {
        var deadline = DateTime.UtcNow + budget;
        lock (gate) {
            while (true) {
                bool pending = dirty || frozenNights.Count > 0;
                // A save can fail without leaving anything dirty; the failed night stays in
                // unsavedNights, so Flush reports false even though nothing is queued.
                if (!writerRunning && !loadPending && !pending) return unsavedNights.Count == 0;
                // Nothing is running or pending, yet entries are still unsaved, for example after
                // StartWriter failed and cleared writerRunning. Flush restarts the writer itself
                // rather than waiting the whole budget for a writer that will never come.
                if (!writerRunning && !loadPending && pending) {
                    writerRunning = true;
                    StartWriter();
                }
                var left = deadline - DateTime.UtcNow;
                if (left <= TimeSpan.Zero) return false;
                // Every path that clears writerRunning or loadPending calls PulseAll on gate, so
                // this wait wakes as soon as the state changes instead of sleeping until the
                // deadline.
                Monitor.Wait(gate, left);
            }
        }
    }

    private void Post(Action action) {
        if (action == null) return;
        Dispatcher dispatcher;
        try {
            dispatcher = uiDispatcher?.Invoke();
        } catch {
            dispatcher = null;
        }
        // When there is no dispatcher, or it is shutting down, the work runs inline. Under uiGate
        // this still never runs two UI actions at once.
        if (dispatcher != null && !dispatcher.HasShutdownStarted) {
            // BeginInvoke keeps the caller, often the sequence thread, from waiting on the UI
            // thread.
            dispatcher.BeginInvoke(new Action(() => RunUi(action)));
            return;
        }
        RunUi(action);
    }

    private void RunUi(Action action) {
        lock (uiGate) {
            try {
                // A throwing panel update is swallowed and noted once, so a UI fault never reaches
                // the thread that recorded the entry.
                action();
            } catch (Exception ex) {
                ReportInternalFailure(ex);
            }
        }
    }

    private void PostRaise(string propertyName) =>
        Post(() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName)));
}
