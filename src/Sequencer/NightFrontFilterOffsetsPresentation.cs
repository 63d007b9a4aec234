using System;
using System.Collections.Generic;
using System.Globalization;

namespace RenvaLix.NINA.Nightfront.Sequencer
{
    /// <summary>
    /// One filter's row in the Filter-offsets operator view. Every field is a string
    /// the view prints as-is.
    /// </summary>
    public sealed class NightFrontFilterOffsetRow
    {
        /// <summary>The filter shown on this row.</summary>
        public string Filter {get; init;}

        /// <summary>The filter's standing state as shown to the operator.</summary>
        public string Status {get; init;}

        /// <summary>The committed offset as displayed.</summary>
        public string Committed {get; init;}

        /// <summary>The preserved estimate as displayed.</summary>
        public string Estimate {get; init;}

        /// <summary>Bracket counter as displayed.</summary>
        public string Brackets {get; init;}

        /// <summary>The last bracket's description as displayed.</summary>
        public string LastBracket {get; init;}

        /// <summary>Comma-joined flags as displayed.</summary>
        public string Flags {get; init;}

        /// <summary>Set-aside bracket lines; empty when there are none.</summary>
        public List<string> SetAside {get; init;} = new();

        /// <summary>True when set-aside lines exist to be listed.</summary>
        public bool HasSetAside => SetAside.Count > 0;

        /// <summary>The tolerance line, or empty when there is none. <see cref="HasTolerance"/> is the presence flag the view binds.</summary>
        public string Tolerance {get; init;} = string.Empty;

        /// <summary>True when a tolerance band is to be listed.</summary>
        public bool HasTolerance => !string.IsNullOrEmpty(Tolerance);

        /// <summary>The picker's choices, exposed per row for binding.</summary>
        public IReadOnlyList<string> GroupOptions => ParfocalGroupOptions;

        /// <summary>
        /// The declared parfocal group: <see cref="NoGroup"/>, or a number from 1 to 3.
        /// Anything the picker cannot offer (outside <see cref="ParfocalGroupOptions"/>)
        /// is stored as none.
        /// </summary>
        public string ParfocalGroup
        {
            get => parfocalGroup;
            set
            {
                // Any text that is not exactly 1, 2 or 3 after trimming gives 0 here, so null,
                // "none", "0", "+2", "02"-style padding is accepted but " 4" or "two" all collapse
                // to none rather than being rejected.
                var number = GroupNumber(value);
                // Invariant culture keeps the stored token identical to the entries in
                // ParfocalGroupOptions, so a picker bound to this property always finds its
                // selected item.
                var normalized = number == 0 ? NoGroup : number.ToString(CultureInfo.InvariantCulture);
                // Comparing the normalized form means setting "none", null or an out-of-range
                // value on a row already at none raises no event, and re-setting the same group is
                // silent too.
                if (normalized == parfocalGroup) return;
                parfocalGroup = normalized;
                // The handler receives the normalized token, never the raw value the caller
                // passed; it runs after the field is updated, so reading ParfocalGroup inside it
                // sees the new group.
                GroupChanged?.Invoke(this, normalized);
            }
        }

        /// <summary>
        /// Handler called with the row and its new group whenever the group changes.
        /// </summary>
        internal Action<NightFrontFilterOffsetRow, string> GroupChanged { get; set; }

        /// <summary>
        /// The picker's choices: <see cref="NoGroup"/> followed by 1, 2 and 3.
        /// </summary>
        public static IReadOnlyList<string> ParfocalGroupOptions {get;} = BuildGroupOptions();

        /// <summary>
        /// Built once into a static list that every row shares through GroupOptions, so all pickers
        /// bind the same instance; the range 1 to 3 here must match the bounds checked in
        /// GroupNumber.
        /// </summary>
        static IReadOnlyList<string> BuildGroupOptions()
        {
            // NoGroup comes first so it is the picker's first entry and lines up with the field
            // default.
            var options = new List<string> {NoGroup};
            for (var group = 1; group <= 3; group++) options.Add(group.ToString(CultureInfo.InvariantCulture));
            return options;
        }

        /// <summary>
        /// Strict token -> group number: only the exact decimal numbers 1 through 3 are
        /// groups, so NoGroup and anything else binds as none, and the number always
        /// round-trips through the choices list.
        /// </summary>
        public static int GroupNumber(string value) =>
            int.TryParse(value?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var number)
                && number >= 1 && number <= 3
                ? number
                : 0;

        /// <summary>
        /// Starts at none, so a new row raises no GroupChanged until a real group is assigned.
        /// </summary>
        string parfocalGroup = NoGroup;

        /// <summary>No group declared - the default for every filter.</summary>
        public const string NoGroup = "none";
    }

    /// <summary>
    /// One history line of the Filter-offsets operator view.
    /// </summary>
    public sealed class NightFrontFilterOffsetHistoryRow
    {
        /// <summary>The measurement identity as displayed.</summary>
        public string Id {get; init;}

        /// <summary>When, as the pane renders it.</summary>
        public string When {get; init;}

        /// <summary>Which kind of measurement wrote the line.</summary>
        public string Kind {get; init;}

        /// <summary>The line's state.</summary>
        public string State {get; init;}

        /// <summary>What the measurement changed, as one line.</summary>
        public string Changes {get; init;}

        /// <summary>True when the row offers the restore control.</summary>
        public bool CanRestore {get; init;}
    }

    /// <summary>
    /// The inputs from which the Filter-offsets operator view is built.
    /// </summary>
    public sealed class NightFrontFilterOffsetsOptionsInput
    {
        /// <summary>Which reading mode the caller means.</summary>
        public bool Manage {get; init;}

        /// <summary>The offset correction reference; null when there is none.</summary>
        public string? Reference {get; init;}

        /// <summary>The "Use filter offsets" flag; null when it is not known.</summary>
        public bool? UseFilterOffsets {get; init;}

        /// <summary>The stored committed standing, or null when there is none.</summary>
        public Import.NightFrontFilterOffsetsProfile? Stored {get; init;}

        /// <summary>Live wheel filters in wheel order.</summary>
        public IReadOnlyList<Import.NightFrontLiveFilter> Live {get; init;} = Array.Empty<Import.NightFrontLiveFilter>();

        /// <summary>Filters flagged by autofocus.</summary>
        public IReadOnlyCollection<string> AutoFocusFlagged {get; init;} = Array.Empty<string>();

        /// <summary>Live focuser StepSize; 0 when not reported.</summary>
        public double AutoFocusStepSize {get; init;}

        /// <summary>The user's declared parfocal-group map, name → group number (1–3; 0 or absence = none).</summary>
        public IReadOnlyDictionary<string, int> ParfocalGroups {get; init;} = new Dictionary<string, int>();

        /// <summary>The caller's "now" in UTC.</summary>
        public DateTime NowUtc {get; init;}
    }

    /// <summary>
    /// What the Filter offsets operator view prints. All strings are operator-ready.
    /// </summary>
    public sealed class NightFrontFilterOffsetsOptionsView
    {
        /// <summary>The caption line above the table.</summary>
        public string? Caption { get; init; }

        /// <summary>The limits line of the view.</summary>
        public string? Limits { get; init; }

        /// <summary>
        /// One entry per filter row; each row's GroupChanged is the only hook by which a group
        /// chosen in the picker reaches the caller.
        /// </summary>
        public List<NightFrontFilterOffsetRow> Rows { get; init; } = new();

        /// <summary>
        /// History lines in the order the caller supplies them; this class neither sorts nor
        /// filters them.
        /// </summary>
        public List<NightFrontFilterOffsetHistoryRow> History { get; init; } = new();

        /// <summary>Setup note lines below the table; empty when there is nothing to note.</summary>
        public List<string> SetupNote { get; init; } = new();

        /// <summary>Parfocal group lines, one per declared group; empty when nothing is grouped.</summary>
        public List<string> GroupLines { get; init; } = new();
    }
}
