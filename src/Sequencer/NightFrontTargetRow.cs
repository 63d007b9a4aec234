using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using RenvaLix.NINA.Nightfront.Import;

namespace RenvaLix.NINA.Nightfront.Sequencer { 
    /// <summary>One row in the target-filter grid: either a mosaic group header, a target header, or a filter row.</summary>
    public class NightFrontTargetRow : INotifyPropertyChanged {
        /// <summary>The opacity a target header carries while it is effectively disabled.</summary>
        internal const double DimmedHeaderOpacity = 0.45;

        /// <summary>The Enable button's tooltip text.</summary>
        internal const string EnableToolTipText = "Keep this target in the Active column but take it out of (or put it back into) tonight's rotation - every panel, for a mosaic. Written to the NightFront config through nightfront-cli.exe. Unavailable while Requested edits are unsaved, or when the page is showing the export snapshot session-config.json.";

        /// <summary>Appended to the Enable button's tooltip on a transit host.</summary>
        internal const string HostDisabledClause = " A transit host: while it is disabled, its reserved transit is not run. It stays Active and disabled after its transits end, until a new reservation enables it.";

        /// <summary>
        /// Builds a target header row. When mosaic is given, the row is registered as one of its
        /// panels, and its caption names the Active/Planned state only where that state contradicts
        /// the column. An inactive target always counts as enabled here; only an Active target with
        /// Enabled=false does not.
        /// </summary>
        public static NightFrontTargetRow Header(NightFrontConfigTarget target, NightFrontTargetRow mosaic, bool plannedColumn = false) {
            // Progress sums over every filter of the target. For example, 7200 s planned and 1800
            // s remaining gives a CompletionFraction of 1 - 1800/7200 = 0.75 and 0.5 h remaining.
            // Nothing planned gives null, so no division by zero occurs.
            var plannedSeconds = target.Filters.Sum(f => f.PlannedSeconds);
            var remainingSeconds = target.Filters.Sum(f => f.RemainingSeconds);
            var header = new NightFrontTargetRow {
                Kind = RowKind.Target,
                TargetName = target.Name,
                ExpansionKey = target.NormalizedName ?? target.Name ?? string.Empty,
                HeaderCaption = BuildHeaderCaption(target, isPanel: mosaic != null, plannedColumn),
                CompletionFraction = plannedSeconds > 0 ? 1.0 - (double)remainingSeconds / plannedSeconds : null,
                TargetRemainingHours = remainingSeconds / 3600.0,
                mosaicRow = mosaic,
                InPlannedColumn = plannedColumn,
                ConfigTarget = target,
                MosaicId = target.MosaicId,
                IsTargetEnabled = !target.IsActive || target.Enabled,
                IsDimmed = EffectivelyDisabled(target),
                IsFrameable = IsFrameableTarget(target),
                IsMovingTarget = target.IsMoving,
                IsTransitHost = IsActiveTransitHost(target),
                IsTimeBound = IsTimeBoundTarget(target),
            };
            // Registering under the mosaic lets its expansion flips reach this header and its
            // filters, and lets its "edited" caption see their edits.
            mosaic?.children.Add(header);
            return header;
        }

        /// <summary>True when an Active target carries Enabled=false.</summary>
        internal static bool EffectivelyDisabled(NightFrontConfigTarget target) =>
            target != null && target.IsActive && !target.Enabled;

        /// <summary>An Active target flagged as a transit host.</summary>
        internal static bool IsActiveTransitHost(NightFrontConfigTarget target) => target != null && target.IsTransitHost && target.IsActive;

        /// <summary>A target whose placement is bound to a particular night: a comet or asteroid, or a transit host
        /// (computed or marked).</summary>
        internal static bool IsTimeBoundTarget(NightFrontConfigTarget target) =>
            target != null && (target.IsMoving || target.IsTransitHost || target.IsMarkedTransitHost);

        /// <summary>Whether "NINA: Frame" can act on a target: it has coordinates and a finite rotation angle in the
        /// config.</summary>
        internal static bool IsFrameableTarget(NightFrontConfigTarget target) =>
            target != null && target.HasCoordinates && double.IsFinite(target.RotationAngleDeg);

        /// <summary>Builds the header-only group row for a mosaic's panel targets, summarising its panels and carrying the
        /// toggle that enables or disables them all at once.</summary>
        public static NightFrontTargetRow Mosaic(string mosaicName, List<NightFrontConfigTarget> panels, bool plannedColumn = false) {
            // Totals add up every filter of every panel, so the group's fraction weights each
            // panel by its planned time.
            var plannedSeconds = panels.Sum(p => p.Filters.Sum(f => f.PlannedSeconds));
            var remainingSeconds = panels.Sum(p => p.Filters.Sum(f => f.RemainingSeconds));
            // The first panel supplies the MosaicId, so panels must not be empty: panels[0] throws
            // on an empty list.
            var representative = panels[0];
            // Dimmed only when every Active panel is disabled. With no Active panels,
            // disabledCount is 0, so the row stays undimmed.
            var disabledCount = panels.Count(EffectivelyDisabled);
            var activeCount = panels.Count(p => p.IsActive);
            // Mosaic expansion keys start with the \x01 control character, so they cannot equal a
            // target's key built from its name. The id form is preferred, and the name form is
            // used only when MosaicId is blank.
            var mosaic = new NightFrontTargetRow {
                Kind = RowKind.Mosaic,
                TargetName = mosaicName,
                ExpansionKey = "\x01" + (!string.IsNullOrWhiteSpace(representative.MosaicId) ? "id:" + representative.MosaicId : "name:" + mosaicName),
                HeaderCaption = BuildMosaicCaption(panels, plannedColumn),
                CompletionFraction = plannedSeconds > 0 ? 1.0 - (double)remainingSeconds / plannedSeconds : null,
                TargetRemainingHours = remainingSeconds / 3600.0,
                InPlannedColumn = plannedColumn,
                MosaicId = representative.MosaicId,
                MosaicPanels = panels,
                IsTargetEnabled = disabledCount == 0,
                IsDimmed = disabledCount > 0 && disabledCount == activeCount,
                IsFrameable = !string.IsNullOrWhiteSpace(representative.MosaicId) && panels.All(IsFrameableTarget),
                IsTransitHost = panels.Any(IsActiveTransitHost),
                IsTimeBound = panels.Any(IsTimeBoundTarget),
            };
            // The group starts with no children; panel headers join it only through Header(target,
            // mosaic).
            return mosaic;
        }

        /// <summary>The grid row for one target filter: its requested subframes are editable in the Active column,
        /// everything else is a read-only display copy of the config.</summary>
        public static NightFrontTargetRow ForFilter(NightFrontConfigTarget target, NightFrontConfigFilterRow row, NightFrontTargetRow header, bool plannedColumn = false) {
            // header must be non-null, because the row adds itself to header's children. Both
            // requested fields are set from PlannedSubframes, so the row starts clean (IsDirty
            // false). Assigning the field directly skips the setter's IsEditable gate.
            var filter = new NightFrontTargetRow {
                Kind = RowKind.Filter,
                TargetName = target.Name,
                InPlannedColumn = plannedColumn,
                headerRow = header,
                Filter = row.Filter,
                ExposureSeconds = row.ExposureSeconds,
                Gain = row.Gain,
                MoonProfileName = row.MoonProfileName ?? string.Empty,
                AcceptedSubframes = row.AcceptedSubframes,
                CollectedSubframes = row.CollectedSubframes,
                RemainingSubframes = row.RemainingSubframes,
                RemainingHours = row.RemainingHours,
                originalRequested = row.PlannedSubframes,
                requestedSubframes = row.PlannedSubframes,
            };
            // Registering under the header makes this row's edits visible to HasDirtyDescendant,
            // and makes its visibility follow the header's expansion.
            header.children.Add(filter);
            return filter;
        }

        /// <summary>
        /// The panel count is always the first part, for example "3 panels  ·  1 of 3 panels Active
        /// ·  2 of 3 panels disabled".
        /// </summary>
        private static string BuildMosaicCaption(List<NightFrontConfigTarget> panels, bool plannedColumn) {
            var parts = new List<string> { $"{panels.Count} panel{(panels.Count == 1 ? "" : "s")}" };
            // Name the panels whose placement contradicts this column.
            var anomalous = plannedColumn ? panels.Count(p => p.IsActive) : panels.Count(p => !p.IsActive);
            if (anomalous > 0) {
                parts.Add($"{anomalous} of {panels.Count} panels {(plannedColumn ? "Active" : "Planned")}");
            }
            var disabled = panels.Count(EffectivelyDisabled);
            if (disabled > 0) {
                parts.Add($"{disabled} of {panels.Count} panels disabled");
            }
            return string.Join("  ·  ", parts);
        }

        /// <summary>
        /// Returns an empty string when no part applies; CaptionLine then leaves the caption out.
        /// </summary>
        private static string BuildHeaderCaption(NightFrontConfigTarget target, bool isPanel = false, bool plannedColumn = false) {
            var parts = new List<string>();
            // A panel heading names its state only when that state contradicts its own column.
            if (isPanel && target.IsActive == plannedColumn) {
                parts.Add(target.IsActive ? "Active" : "Planned");
            }
            if (EffectivelyDisabled(target)) {
                parts.Add("disabled");
            }
            if (target.IsMoving) {
                parts.Add(string.IsNullOrWhiteSpace(target.MotionKind) ? "moving target" : target.MotionKind);
            }
            if (target.IsTemplateDriven) {
                parts.Add($"from template \"{target.TemplateName}\" — not editable here");
            }
            return string.Join("  ·  ", parts);
        }

        /// <summary>
        /// Until a row is attached, owner is null, and every owner callback is skipped.
        /// </summary>
        internal void Attach(NightFrontTargetsEditor editor) {
            owner = editor;
        }

        /// <summary>
        /// Setting the same value returns early, so no notifications go out and the owner is not
        /// called. After a real flip, descendants are refreshed before the owner is told.
        /// </summary>
        public bool IsExpanded {
            get => isExpanded;
            set {
                if (isExpanded == value) {
                    return;
                }

                isExpanded = value;
                RaisePropertyChanged();
                RaisePropertyChanged(nameof(ExpandGlyph));
                // Descendants' own flags did not change, so without this push their RowVisible
                // bindings would stay stale.
                NotifyDescendantVisibility();
                owner?.NoteExpansionChanged(this);
            }
        }

        /// <summary>Re-raises RowVisible on every descendant after an expansion flip: their own expansion flags are
        /// unchanged, so the flip must be pushed down explicitly. Depth-two rows hang off depth-one rows, so the walk
        /// is recursive.</summary>
        private void NotifyDescendantVisibility() {
            // The recursion reaches filter rows two levels under a mosaic.
            foreach (var child in children) {
                child.RaisePropertyChanged(nameof(RowVisible));
                child.NotifyDescendantVisibility();
            }
        }

        /// <summary>
        /// Sets the flag without raising change events or calling NoteExpansionChanged. Bindings
        /// pick it up only when they next read the row.
        /// </summary>
        internal void RestoreExpanded(bool expanded) => isExpanded = expanded;

        /// <summary>Whether this row is shown in the grid: a mosaic header always is; a target hides under a collapsed mosaic;
        /// a filter hides under either a collapsed target or a collapsed mosaic above that.</summary>
        public bool RowVisible =>
            Kind == RowKind.Mosaic || (Kind == RowKind.Target
                ? mosaicRow == null || mosaicRow.IsExpanded
                : headerRow != null && headerRow.RowVisible && headerRow.IsExpanded);

        /// <summary>The row's indent: mosaic rows and standalone targets sit flush, a target header under a mosaic one
        /// step in, and filter rows further in.</summary>
        public System.Windows.Thickness RowMargin =>
            Kind == RowKind.Mosaic ? new System.Windows.Thickness(0, 10, 0, 2)
            : Kind == RowKind.Target
                ? mosaicRow == null ? new System.Windows.Thickness(0, 10, 0, 2) : new System.Windows.Thickness(18, 2, 0, 2)
                : new System.Windows.Thickness(26, 1, 0, 1);

        public bool IsMosaicRow => Kind == RowKind.Mosaic;

        /// <summary>True when this header sits under the given mosaic row. A standalone target's mosaicRow is null, so
        /// it matches no mosaic at all.</summary>
        internal bool BelongsTo(NightFrontTargetRow mosaic) => ReferenceEquals(mosaicRow, mosaic);

        // True when this row lives in the read-only "Planned" column rather than the editable "Active" one.
        public bool InPlannedColumn { get; private set; }

        /// <summary>
        /// This is the single gate for edits: the RequestedSubframes setter and the template
        /// selector both use it.
        /// </summary>
        public bool IsEditable => Kind == RowKind.Filter && !InPlannedColumn;

        /// <summary>The full config target behind this row, set on Kind=Target rows only (null on other rows).</summary>
        public NightFrontConfigTarget ConfigTarget { get; private set; }

        /// <summary>On a Mosaic group row, the panel targets behind it; null on every other row kind.</summary>
        public IReadOnlyList<NightFrontConfigTarget> MosaicPanels { get; private set; }

        /// <summary>The mosaicId of the target, or of a mosaic's first panel; null when the NightFront config states
        /// none.</summary>
        public string MosaicId { get; private set; }

        /// <summary>On a target header, true unless the target is Active and disabled; on a Mosaic group row, true when
        /// no panel is disabled.</summary>
        public bool IsTargetEnabled { get; private set; }

        /// <summary>Whether this header is effectively disabled: a target that is, or a Mosaic group whose every Active
        /// panel is.</summary>
        public bool IsDimmed { get; private set; }

        /// <summary>Opacity applied to header rows: <see cref="DimmedHeaderOpacity"/> when effectively disabled,
        /// 1 otherwise.</summary>
        public double HeaderOpacity => IsDimmed ? DimmedHeaderOpacity : 1.0;

        /// <summary>Whether "NINA: Frame" can act on this header: a target with coordinates and rotation, or a Mosaic
        /// group with a mosaicId whose every panel has them.</summary>
        public bool IsFrameable { get; private set; }

        /// <summary>Whether a Target header is a comet or asteroid.</summary>
        public bool IsMovingTarget { get; private set; }

        /// <summary>The mosaic group row or a standalone target header; filter rows and targets inside a mosaic are
        /// not.</summary>
        public bool IsGroupRoot => Kind == RowKind.Mosaic || (Kind == RowKind.Target && mosaicRow == null);

        /// <summary>On a target header, an Active transit host; on a Mosaic group row, a group holding one.</summary>
        public bool IsTransitHost { get; private set; }

        /// <summary>On a target header, a time-bound target (see IsTimeBoundTarget); on a Mosaic group row, a group
        /// holding one. These carry no Active/Planned move toggle.</summary>
        public bool IsTimeBound { get; private set; }

        /// <summary>The move toggle on an Active-column group root that is not time-bound.</summary>
        public bool ShowMoveToPlanned => IsGroupRoot && !InPlannedColumn && !IsTimeBound;

        /// <summary>The move toggle on a Planned-column group root that is not time-bound.</summary>
        public bool ShowMoveToActive => IsGroupRoot && InPlannedColumn && !IsTimeBound;

        /// <summary>The Enable button on an Active-column group root.</summary>
        public bool ShowEnableButton => IsGroupRoot && !InPlannedColumn;

        /// <summary>The Frame button on every header row.</summary>
        public bool ShowFrameButton => IsHeader;

        /// <summary>"→ Planned": states the destination of the move toggle.</summary>
        public string MoveToPlannedLabel => "→ Planned";

        /// <summary>"→ Active": the mirror of MoveToPlannedLabel for a row sitting in the Planned column.</summary>
        public string MoveToActiveLabel => "→ Active";

        /// <summary>The Frame button's label.</summary>
        public string FrameLabel => "Frame";

        /// <summary>The Enabled value a click on the Enable button would set.</summary>
        public bool SetsEnabledTo => !IsTargetEnabled;

        /// <summary>The action the Enable button takes: Enable/Disable, or Enable all/Disable all on a Mosaic group
        /// row.</summary>
        public string EnableButtonLabel => Kind switch
        {
            RowKind.Mosaic => IsTargetEnabled ? "Disable all" : "Enable all",
            _ => IsTargetEnabled ? "Disable" : "Enable",
        };

        /// <summary>The Enable button's tooltip, with the transit-host clause on a transit host.</summary>
        public string EnableToolTip =>
            IsTransitHost ? EnableToolTipText + HostDisabledClause : EnableToolTipText;

        /// <summary>Explains the Frame button, including when it is unavailable and why.</summary>
        public string FrameToolTip =>
            IsFrameable ? (Kind != RowKind.Mosaic
                ? "Show this target in NINA's Framing Assistant, at its stored rotation. Changes NINA's framing only; writes nothing to the config."
                : "Show this whole mosaic in NINA's Framing Assistant, at its stored rotation. Its grid is recovered from the stored panels (nightfront-cli.exe mosaic-grid), and every panel NINA draws is checked against them; a grid NINA cannot draw exactly is refused. Changes NINA's framing only; writes nothing to the config.")
            : IsMovingTarget ? "A comet or asteroid: its position changes night to night and comes from its orbit in NightFront, so the config holds no position to frame."
            : Kind != RowKind.Mosaic ? "The NightFront config states no usable coordinates or rotation for this target, so it cannot be framed."
            : string.IsNullOrWhiteSpace(MosaicId) ? "This mosaic has no mosaicId in the NightFront config, so its grid cannot be looked up to frame it whole. Frame its panels one at a time instead."
            : "Not every panel of this mosaic has coordinates and a rotation in the NightFront config, so it cannot be framed whole.";

        /// <summary>Disclosure glyph shown on a header row: ▼ when <see cref="IsExpanded"/> is true, ▶ otherwise.</summary>
        public string ExpandGlyph => IsExpanded ? "▼" : "▶";

        public bool IsHeader => Kind != RowKind.Filter;

        /// <summary>
        /// Defaults to Target; the three factories always set it explicitly.
        /// </summary>
        public RowKind Kind { get; private set; } = RowKind.Target;

        public string TargetName { get; private set; }

        /// <summary>
        /// Mosaic rows and target headers set this. Filter rows keep the empty default.
        /// </summary>
        public string ExpansionKey { get; private set; } = string.Empty;

        /// <summary>Read-only target facts shown on header rows only.</summary>
        public string HeaderCaption { get; private set; }

        /// <summary>Aggregate progress for this header's filter rows: one minus remaining over planned time, null when
        /// nothing is planned.</summary>
        public double? CompletionFraction { get; private set; }

        /// <summary>Total of un-collected time across this header's filter rows, in hours.</summary>
        public double TargetRemainingHours { get; private set; }

        /// <summary>A feasibility figure appended to the caption line; empty when there is none.</summary>
        public string FeasibilityCaption {
            get => feasibilityCaption;
            // Null is stored as empty. Change events are always raised, even when the value is the
            // same.
            internal set {
                feasibilityCaption = value ?? string.Empty;
                RaisePropertyChanged();
                RaisePropertyChanged(nameof(CaptionLine));
            }
        }

        /// <summary>The header row's one-line caption: config-state parts (panels/disabled/template), completion,
        /// remaining, the feasibility figure, and "edited" when a descendant has unsaved changes.</summary>
        public string CaptionLine {
            // Filter rows always get an empty caption line.
            get {
                if (!IsHeader) {
                    return string.Empty;
                }

                var parts = new List<string>();
                if (!string.IsNullOrWhiteSpace(HeaderCaption)) {
                    parts.Add(HeaderCaption);
                }
                if (CompletionFraction.HasValue) {
                    // The percentage is rounded to whole numbers, for example 0.754 shows "75%
                    // complete".
                    parts.Add($"{CompletionFraction.Value * 100.0:0}% complete");
                }
                // Under 0.05 h (3 minutes), remaining time is omitted; 0.06 h shows as "0.1 h
                // remaining".
                if (TargetRemainingHours > 0.05) {
                    parts.Add($"{TargetRemainingHours:0.0} h remaining");
                }
                if (!string.IsNullOrWhiteSpace(FeasibilityCaption)) {
                    parts.Add(FeasibilityCaption);
                }
                // The check is recursive, so a mosaic row reports "edited" for a filter edit two
                // levels down.
                if (HasDirtyDescendant) {
                    parts.Add("edited");
                }

                return string.Join("  ·  ", parts);
            }
        }

        /// <summary>
        /// Only filter rows can be dirty, because IsDirty is false on headers.
        /// </summary>
        private bool HasDirtyDescendant => children.Any(c => c.IsDirty || c.HasDirtyDescendant);

        /// <summary>
        /// Walks upward: a filter row to its target header, then the header to its mosaic. Raising
        /// CaptionLine on the filter row itself is harmless, since its value is always empty.
        /// </summary>
        internal void NotifyCaptionChanged() {
            RaisePropertyChanged(nameof(CaptionLine));
            headerRow?.NotifyCaptionChanged();
            mosaicRow?.NotifyCaptionChanged();
        }

        /// <summary>Target filter attributes shown on target filter rows only.</summary>
        public string Filter { get; private set; }

        public int ExposureSeconds { get; private set; }

        public int Gain { get; private set; }

        public string MoonProfileName { get; private set; }

        public int AcceptedSubframes { get; private set; }

        public int CollectedSubframes { get; private set; }

        public int RemainingSubframes { get; private set; }

        /// <summary>Un-collected exposure time for this filter, in hours.</summary>
        public double RemainingHours { get; private set; }

        /// <summary>
        /// The requested subframe count, starting at the config's <see cref="NightFrontConfigFilterRow.PlannedSubframes"/>.
        /// Editable on Active-column filter rows only, and never below zero.
        /// </summary>
        public int RequestedSubframes {
            get => requestedSubframes;
            // On non-editable rows, writes are silently dropped, and so are Planned-column filters
            // and headers.
            set {
                if (!IsEditable) {
                    return;
                }

                // Negative input is clamped, for example -5 becomes 0. A value that clamps to the
                // current count raises nothing.
                var clamped = Math.Max(0, value);
                if (clamped == requestedSubframes) {
                    return;
                }

                requestedSubframes = clamped;
                RaisePropertyChanged();
                // IsDirty is computed, so it needs its own change notification.
                RaisePropertyChanged(nameof(IsDirty));
                owner?.MarkDirty();
                // Lets the target header, and through it the mosaic, add or drop "edited" in its
                // caption.
                headerRow?.NotifyCaptionChanged();
            }
        }

        /// <summary>True when the requested count differs from the config's original value.</summary>
        public bool IsDirty => !IsHeader && requestedSubframes != originalRequested;

        /// <summary>The collected subframe count, empty when none were collected. Read-only.</summary>
        public string CollectedCaption => CollectedSubframes == 0 ? string.Empty : $"{CollectedSubframes}";

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// With no argument, CallerMemberName fills in the calling property's name.
        /// </summary>
        protected void RaisePropertyChanged([CallerMemberName] string propertyName = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

        /// <summary>Kind of grid row: a mosaic group, a target header, or a filter row.</summary>
        public enum RowKind { Mosaic, Target, Filter }

        private NightFrontTargetsEditor owner;

        /// <summary>
        /// Holds panel headers under a mosaic, and filter rows under a target header. Filter rows
        /// never have children.
        /// </summary>
        private readonly List<NightFrontTargetRow> children = new List<NightFrontTargetRow>();

        /// <summary>
        /// Set only on filter rows. RowVisible and NotifyCaptionChanged walk up through it.
        /// </summary>
        private NightFrontTargetRow headerRow;   // filter rows
        /// <summary>
        /// Null for standalone targets, which is what makes them group roots and indents them
        /// flush.
        /// </summary>
        private NightFrontTargetRow mosaicRow;   // target header rows under a mosaic

        private bool isExpanded;

        /// <summary>
        /// Never changed after ForFilter, so IsDirty compares against the config's planned count.
        /// </summary>
        private int originalRequested;
        private int requestedSubframes;

        private string feasibilityCaption = string.Empty;
    }
}
