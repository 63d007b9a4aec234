using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.Input;
using RenvaLix.NINA.Nightfront.Import;
using NINA.Core.Utility;
using NINA.Profile.Interfaces;

namespace RenvaLix.NINA.Nightfront.Sequencer;

/// <summary>
/// The filter-offset panel. Four things on one surface: whether this page is managing the
/// offsets, which filter is the reference, what the profile says now (Live) against what is
/// stored (Stored), and the history with Restore.
///
/// <para>Everything is read from the sidecar through <see cref="NightFrontFilterOffsetsStore"/>,
/// so a blank or unreadable file degrades to "nothing stored yet" plus a status message rather
/// than to an exception inside the page.</para>
/// </summary>
public class NightFrontFilterOffsetsOptions : INotifyPropertyChanged
{
    private readonly IProfileService profileService;
    private readonly Func<string> sidecarPath;
    private readonly Func<bool> manage;
    private readonly Func<string> reference;
    private readonly Func<NightFrontFilterOffsetsCommitter> committer;
    private readonly Func<DateTime> utcNow;
    private readonly Func<string> parfocalGroups;
    private readonly Action<string> saveParfocalGroups;
    private readonly Action<Action> scheduleRefresh;
    private string activeProfileId;

    /// <param name="profileService">Read on every <see cref="Refresh"/> for the filter list,
    /// the active profile, and the AutoFocus step size.</param>
    /// <param name="sidecarPath">The NightFront config path from the Setup tab; no config,
    /// no panel content: the sidecar has to sit beside something.</param>
    /// <param name="manage">Whether this page owns the filter offsets at all.</param>
    /// <param name="reference">The page's reference filter, by name.</param>
    /// <param name="committer">The shared committer, when the committer host is resolvable.</param>
    public NightFrontFilterOffsetsOptions(
        IProfileService profileService,
        Func<string> sidecarPath,
        Func<bool> manage,
        Func<string> reference,
        Func<NightFrontFilterOffsetsCommitter> committer,
        Func<DateTime> utcNow = null,
        Func<string> parfocalGroups = null,
        Action<string> saveParfocalGroups = null,
        Action<Action> scheduleRefresh = null)
    {
        this.profileService = profileService;
        this.sidecarPath = sidecarPath;
        this.manage = manage;
        this.reference = reference;
        this.committer = committer;
        // Defaults to the system clock. Passing a fixed clock lets the model's age-based text be
        // reproduced.
        this.utcNow = utcNow ?? (() => DateTime.UtcNow);
        // With no groups source, SafeGroups yields null, and Parse receives null rather than a
        // string.
        this.parfocalGroups = parfocalGroups ?? (() => null);
        this.saveParfocalGroups = saveParfocalGroups;
        // Defaults to a dispatcher-deferred repaint. A caller may pass an inline runner instead.
        this.scheduleRefresh = scheduleRefresh ?? RefreshLater;
    }

    public ObservableCollection<NightFrontFilterOffsetRow> Rows { get; } = new();

    public ObservableCollection<NightFrontFilterOffsetHistoryRow> History { get; } = new();

    /// <summary>
    /// Starts empty, so HasGroupLines reads false before the first Refresh without a null check.
    /// </summary>
    private IReadOnlyList<string> groupLines = Array.Empty<string>();
    /// <summary>
    /// The parfocal groups in force, one per line.
    /// </summary>
    public IReadOnlyList<string> GroupLines
    {
        get => groupLines;
        private set
        {
            Set(ref groupLines, value);
            RaisePropertyChanged(nameof(HasGroupLines));
        }
    }

    /// <summary>Whether there are group lines to show: the label stays collapsed with none.</summary>
    public bool HasGroupLines => groupLines.Count > 0;

    private string status = string.Empty;
    /// <summary>How the last Restore went, or what stopped a refresh; empty otherwise.</summary>
    public string Status
    {
        get => status;
        private set => Set(ref status, value);
    }

    private string caption;
    /// <summary>
    /// The lead sentence: what this page is doing about the offsets. Null before the first
    /// <see cref="Refresh"/>.
    /// </summary>
    public string Caption
    {
        get => caption;
        private set
        {
            Set(ref caption, value);
            RaisePropertyChanged(nameof(HasCaption));
        }
    }

    /// <summary>Whether there is a lead sentence: the slot collapses without one.</summary>
    public bool HasCaption => !string.IsNullOrEmpty(caption);

    private string limits;
    /// <summary>
    /// The pre-flight line, so the operator sees the limits before the run.
    /// </summary>
    public string Limits
    {
        get => limits;
        private set => Set(ref limits, value);
    }

    /// <summary>
    /// Starts empty for the same reason: HasSetupNote counts it directly.
    /// </summary>
    private IReadOnlyList<string> setupNote = Array.Empty<string>();
    /// <summary>
    /// Why the setup note is showing, one reason per line. Empty keeps the heading collapsed.
    /// </summary>
    public IReadOnlyList<string> SetupNote
    {
        get => setupNote;
        private set
        {
            Set(ref setupNote, value);
            RaisePropertyChanged(nameof(HasSetupNote));
        }
    }

    /// <summary>Whether there is anything for the setup heading to sit above.</summary>
    public bool HasSetupNote => setupNote.Count > 0;

    /// <summary>The setup note's heading.</summary>
    public string SetupHeading => "Setup for filter offsets";

    /// <summary>Whether the history pane has anything to show: a header over no rows is noise.</summary>
    public bool HasHistory => History.Count > 0;

    private ICommand refreshCommand;
    /// <summary>Re-read the sidecar and the profile into the panel.</summary>
    public ICommand RefreshCommand =>
        refreshCommand ??= new RelayCommand(Refresh);

    private ICommand restoreCommand;
    /// <summary>Put back a row's prior values; only restorable rows are enabled.</summary>
    public ICommand RestoreCommand =>
        restoreCommand ??= new AsyncRelayCommand<NightFrontFilterOffsetHistoryRow>(
            RestoreAsync, row => row != null && row.CanRestore && !restoring);

    private bool restoring;

    /// <summary>
    /// Rebuild the rows, the history, and the panel's one status line from the profile, the
    /// filter wheel, and the sidecar. Safe to call repeatedly: nothing here throws out to the
    /// page that hosts it.
    /// </summary>
    public void Refresh()
    {
        try
        {
            var profile = profileService?.ActiveProfile;
            var filters = profile?.FilterWheelSettings?.FilterWheelFilters;
            var live = new List<NightFrontLiveFilter>();
            var autoFocusFlagged = new List<string>();
            if (filters != null)
            {
                // Null entries in the profile's filter list are skipped rather than passed to the
                // model.
                foreach (var filter in filters.Where(f => f != null))
                {
                    live.Add(new NightFrontLiveFilter(filter.Name, filter.FocusOffset));
                    if (filter.AutoFocusFilter)
                    {
                        autoFocusFlagged.Add(filter.Name);
                    }
                }
            }

            // What stopped the stored offsets from being read, if anything; it takes the
            // caption's place.
            string status = null;
            NightFrontFilterOffsetsProfile stored = null;
            // Kept in a field because OnGroupChanged saves against the profile seen by the last
            // Refresh. It is null when there is no profile or its Id cannot be read.
            activeProfileId = profile == null ? null : SafeId(profile);
            string path = SafePath();
            if (path == null)
            {
                status = "No NightFront config to sit beside: set the NightFront config on the Setup tab.";
            }
            else
            {
                // Only this load failure reaches the caption. A missing path or a failed read
                // leaves stored null, so every filter shows with nothing stored.
                var document = NightFrontFilterOffsetsStore.TryLoad(path, out var readFailure);
                if (document == null)
                {
                    // readFailure may be null, which leaves just the prefix ending in a colon.
                    status = "The filter-offsets file could not be read: " + readFailure?.Message;
                }
                else if (activeProfileId != null)
                {
                    // A document with no entry for this profile leaves stored null, the same as an
                    // empty file.
                    document.Profiles.TryGetValue(activeProfileId, out stored);
                }
            }

            // manage() and reference() are called unguarded. If they throw, control jumps to the
            // catch, and Rows and History keep their previous contents.
            var model = NightFrontFilterOffsetsOptionsModel.Build(new NightFrontFilterOffsetsOptionsInput
            {
                Manage = manage(),
                Reference = reference(),
                Live = live,
                AutoFocusFlagged = autoFocusFlagged,
                UseFilterOffsets = Try(() => profile?.FocuserSettings?.UseFilterWheelOffsets),
                Stored = stored,
                NowUtc = utcNow(),
                AutoFocusStepSize = TryStepSize(profile),
                ParfocalGroups = activeProfileId == null
                    ? new Dictionary<string, int>()
                    : NightFrontParfocalGroupsSetting.Parse(SafeGroups(), activeProfileId),
            });

            foreach (var filterRow in model.Rows)
            {
                // Wired before the rows reach the bound collection, so every row the grid shows
                // can report a group edit.
                filterRow.GroupChanged = OnGroupChanged;
            }

            Replace(Rows, model.Rows);
            Replace(History, model.History);
            // HasHistory is computed and not tied to History's own change events, so it must be
            // raised by hand after each Replace.
            RaisePropertyChanged(nameof(HasHistory));

            SetupNote = model.SetupNote;
            // A load problem takes the caption's place, so the operator sees why nothing is stored
            // instead of the usual sentence.
            Caption = status ?? model.Caption;
            Limits = model.Limits;
            GroupLines = model.GroupLines;
        }
        catch (Exception ex)
        {
            Logger.Warning("NightFront filter offsets: the Options page could not refresh: " + ex.Message);
            // Reported through Status, not Caption, and the previous rows stay on screen.
            Status = "Could not read the filter offsets: " + ex.Message;
        }
    }

    private async Task RestoreAsync(NightFrontFilterOffsetHistoryRow row)
    {
        // Resolved on each call. A null committer makes Restore a silent no-op.
        var committer = this.committer();
        if (row == null || committer == null)
        {
            return;
        }

        // Set before the await and raised at once, so the buttons grey out before the first yield.
        restoring = true;
        (RestoreCommand as IRelayCommand)?.NotifyCanExecuteChanged();
        try
        {
            // This text shows while the await is pending; the committer's message then replaces
            // it.
            Status = "Restoring…";
            Status = (await committer.RestoreAsync(row.Id)).Message;
        }
        catch (Exception ex)
        {
            // Nothing observes the command's task, so report the failure here.
            Logger.Error($"NightFront filter offsets: Restore failed: {ex}");
            Status = "Restore failed: " + ex.Message;
        }
        finally
        {
            // Cleared in finally so a thrown restore cannot leave every Restore button disabled.
            restoring = false;
            (RestoreCommand as IRelayCommand)?.NotifyCanExecuteChanged();
            // The history and the stored values both changed under us: rebuild rather than
            // patch.
            Refresh();
        }
    }

    /// <summary>
    /// A filter's parfocal group was changed on the page. Saves the whole setting back and
    /// repaints.
    /// </summary>
    private void OnGroupChanged(NightFrontFilterOffsetRow row, string value)
    {
        // Without a profile id or a save action there is nowhere to write the group, so the edit
        // is dropped and nothing repaints.
        if (row?.Filter == null || activeProfileId == null || saveParfocalGroups == null)
        {
            return;
        }

        try
        {
            // Group 0 means no parfocal group, as the status text below shows.
            var group = NightFrontFilterOffsetRow.GroupNumber(value);
            saveParfocalGroups(NightFrontParfocalGroupsSetting.With(
                SafeGroups(), activeProfileId, row.Filter, group));

            // The group number is formatted invariantly, so it reads "2" whatever the UI culture.
            Status = group == 0
                ? row.Filter + " is in no parfocal group."
                : row.Filter + " is in parfocal group " + group.ToString(CultureInfo.InvariantCulture) + ".";
        }
        catch (Exception ex)
        {
            Logger.Warning("NightFront filter offsets: could not save the parfocal group: " + ex.Message);
            Status = "Could not save the parfocal group: " + ex.Message;
        }

        // Repaint once the edit has left the handler that raised it.
        scheduleRefresh(Refresh);
    }

    /// <summary>
    /// Repaint on a later pass of the dispatcher — never from the handler that raised the
    /// edit: the ComboBox is still committing inside it.
    /// </summary>
    private static void RefreshLater(Action refresh)
    {
        // There is no dispatcher without a running WPF Application. The refresh then runs inline.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher != null)
        {
            dispatcher.BeginInvoke(refresh);
        }
        else
        {
            refresh();
        }
    }

    private string SafeGroups()
    {
        // A throwing groups source is treated the same as having no groups setting.
        try { return parfocalGroups(); }
        catch { return null; }
    }

    private string SafePath()
    {
        try
        {
            var path = sidecarPath();
            // A blank or whitespace-only path counts as no config, so the panel never tries to
            // load a sidecar from it.
            return string.IsNullOrWhiteSpace(path) ? null : path;
        }
        catch
        {
            return null;
        }
    }

    private static string SafeId(IProfile profile)
    {
        try { return profile.Id.ToString(); }
        catch { return null; }
    }

    private static double TryStepSize(IProfile profile)
    {
        // A missing focuser or a failed read gives 0, which the model receives as the step size.
        try { return profile?.FocuserSettings?.AutoFocusStepSize ?? 0; }
        catch { return 0; }
    }

    /// <summary>
    /// Null stands for "could not read", kept distinct from false.
    /// </summary>
    private static bool? Try(Func<bool?> read)
    {
        try { return read(); }
        catch { return null; }
    }

    /// <summary>
    /// Fill an observable collection in place, so a grid bound to it repaints on the one
    /// <see cref="Refresh"/>.
    /// </summary>
    private static void Replace<T>(ObservableCollection<T> target, List<T> source)
    {
        // Clear then Add sends one Reset followed by one Add per item. An empty source leaves the
        // collection empty.
        target.Clear();
        foreach (var item in source)
        {
            target.Add(item);
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    private void Set<T>(ref T field, T value, [CallerMemberName] string name = null)
    {
        // Raises the event even when the value is unchanged, so bindings repaint on every Refresh.
        field = value;
        RaisePropertyChanged(name);
    }

    private void RaisePropertyChanged([CallerMemberName] string name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
