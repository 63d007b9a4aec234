using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace RenvaLix.NINA.Nightfront.Activity {
    /// <summary>
    /// One ACTIVITY row as the dock draws it: a time, the message, and — for a plan entry — a
    /// disclosure that reveals the target table underneath. Whether the table is shown is
    /// driven by IsExpanded.
    /// </summary>
    public sealed class NightFrontActivityEntryView : INotifyPropertyChanged {
        private bool isExpanded;

        public NightFrontActivityEntryView(NightFrontActivityEntry entry) {
            Entry = entry;
            // A null Targets list is treated as empty, so the entry gets no rows and HasTable
            // stays false.
            Rows = (entry.Targets ?? new List<NightFrontActivityPlanTarget>())
                .Select(target => new NightFrontActivityPlanRowView(target))
                .ToList();
        }

        public NightFrontActivityEntry Entry { get; }

        public string TimeText => NightFrontActivityText.Clock(Entry.Time);
        public string Text => Entry.Text;
        public string Kind => Entry.Kind;

        /// <summary>Keyed off the entry's Level.</summary>
        public bool IsWarning => Entry.IsWarningOrError;
        /// <summary>
        /// Everything other than a warning or error counts as info, including a null or
        /// unrecognised Level.
        /// </summary>
        public bool IsInfo => !IsWarning;

        public string RepeatText => NightFrontActivityText.Repeats(Entry.Repeats);
        public bool HasRepeats => Entry.Repeats > 0;

        /// <summary>Only an entry with target rows carries a table, so an ordinary note never
        /// draws a disclosure that opens nothing.</summary>
        public bool HasTable => Rows.Count > 0;
        public IReadOnlyList<NightFrontActivityPlanRowView> Rows { get; }

        public bool IsExpanded {
            get => isExpanded;
            set {
                // Skipping an unchanged value avoids extra PropertyChanged events and the UI
                // re-evaluating bindings for nothing.
                if (isExpanded == value) return;
                isExpanded = value;
                // CallerMemberName makes this raise "IsExpanded".
                Raise();
                // ExpandGlyph is computed from isExpanded, so it must be raised together with it
                // or the disclosure glyph goes stale.
                Raise(nameof(ExpandGlyph));
            }
        }

        /// <summary>
        /// With no table, the glyph stays empty whatever IsExpanded holds.
        /// </summary>
        public string ExpandGlyph => HasTable ? NightFrontActivityText.ExpandGlyph(isExpanded) : string.Empty;

        /// <summary>The repeat count can change in place on an existing entry, so this refreshes
        /// just that rather than rebuilding the list.</summary>
        internal void Refresh() {
            // Only the repeat properties are raised. A change to Text, Level or Targets on the
            // entry is not reflected until a new view is built.
            Raise(nameof(RepeatText));
            Raise(nameof(HasRepeats));
        }

        public event PropertyChangedEventHandler PropertyChanged;
        private void Raise([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// One target line of the table: a name, a window, and the planned filters as text.
    /// </summary>
    public sealed class NightFrontActivityPlanRowView {
        public NightFrontActivityPlanRowView(NightFrontActivityPlanTarget target) {
            Name = target.Name;
            Window = NightFrontActivityText.Window(target.Start, target.End);
            Filters = NightFrontActivityText.FilterLine(target.Filters, false);
        }

        public string Name { get; }
        public string Window { get; }
        public string Filters { get; }
    }

    /// <summary>
    /// One FLATS row: the description of the flat set, a status text — for the done ones, the
    /// wall-clock time the set finished — and whether it is done.
    /// </summary>
    public sealed class NightFrontActivityFlatRow {
        public NightFrontActivityFlatRow(string text, string status, bool done) {
            Text = text;
            // Null becomes empty so that HasStatus can read Length without a null check.
            Status = status ?? string.Empty;
            IsDone = done;
        }

        public string Text { get; }
        public string Status { get; }
        public bool IsDone { get; }
        public bool HasStatus => Status.Length > 0;

        /// <summary>The check mark a done row carries.</summary>
        public string Glyph => IsDone ? "✓" : string.Empty;
    }

    /// <summary>
    /// The FLATS tab as the dock draws it: the open slots first, then the night's done slots,
    /// each with the time it finished.
    /// </summary>
    public sealed class NightFrontActivityFlatsView {
        public static readonly NightFrontActivityFlatsView Empty =
            new NightFrontActivityFlatsView(new List<NightFrontActivityFlatRow>(), new List<NightFrontActivityFlatRow>());

        public NightFrontActivityFlatsView(
            IReadOnlyList<NightFrontActivityFlatRow> queued,
            IReadOnlyList<NightFrontActivityFlatRow> doneTonight) {
            Queued = queued;
            DoneTonight = doneTonight;
        }

        /// <summary>Still to capture, ordered by rotator angle, then filter, then camera set.</summary>
        public IReadOnlyList<NightFrontActivityFlatRow> Queued { get; }

        /// <summary>Completed within this observing night. A flat done on an earlier night does
        /// not show here.</summary>
        public IReadOnlyList<NightFrontActivityFlatRow> DoneTonight { get; }

        public bool IsEmpty => Queued.Count == 0 && DoneTonight.Count == 0;
    }
}
