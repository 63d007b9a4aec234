using System;
using System.Collections.Generic;
using RenvaLix.NINA.Nightfront.Import;
using NINA.Equipment.Interfaces.Mediator;
using NINA.Profile.Interfaces;
using NINA.Sequencer.SequenceItem;

namespace RenvaLix.NINA.Nightfront.Sequencer;

/// <summary>
/// Inputs required to run a NightFront replan.
/// </summary>
internal sealed class NightFrontReplanRequest {
    /// <summary>Container to plan and then populate with the new sequence.</summary>
    public NightFrontContainer Container { get; init; } = null!;

    /// <summary>Optional anchor in the sequence tree.</summary>
    public ISequenceItem? TreeAnchor { get; init; }

    /// <summary>Folder holding the plan files.</summary>
    public string Folder { get; init; } = null!;

    /// <summary>Clear the container if there's nothing to plan right now.</summary>
    public bool EmptyContainerOnNothingToPlan { get; init; }

    /// <summary>
    /// Log subject used when the import fails.
    /// </summary>
    public string LogSubject { get; init; } = "replan";

    public bool ReplanNonGaPlans { get; init; }

    /// <summary>--variant value for the CLI; empty = stock.</summary>
    public string ExposureVariant { get; init; }

    /// <summary>
    /// This is only the requested option. Whether the import actually overfilled is reported by
    /// NightFrontReplanOutcome.Overfilled.
    /// </summary>
    public bool Overfill { get; init; }

    /// <summary>Plan window end for this trigger.</summary>
    public DateTime? PlanUntil { get; init; }

    public bool RequestInsidePlan { get; init; }

    public DateTime Now { get; init; }

    public NightFrontJsonImporter? Importer { get; init; }

    // Mediators passed through to the import.
    public IProfileService? ProfileService { get; init; }
    /// <summary>
    /// These mediators are optional on the request, and any of them may be left null.
    /// </summary>
    public IWeatherDataMediator? WeatherDataMediator { get; init; }
    public ISafetyMonitorMediator? SafetyMonitorMediator { get; init; }
    public IRotatorMediator? RotatorMediator { get; init; }
    public global::NINA.Equipment.Interfaces.Mediator.ICameraMediator? CameraMediator { get; init; }
}

/// <summary>
/// Result of a replan. The caller is responsible for deciding what to do with it.
/// </summary>
internal sealed class NightFrontReplanOutcome {
    public NightFrontReplanOutcomeKind Kind { get; init; }

    public NightFrontPlanAuthorship? Authorship { get; init; }

    /// <summary>Import result.</summary>
    public NightFrontPlanResult? Result { get; init; }

    /// <summary>CLI exit code.</summary>
    public int CliExitCode { get; init; }

    /// <summary>Output from the CLI.</summary>
    public string? CliOutput { get; init; }

    /// <summary>Path of the .txt the CLI was expected to write.</summary>
    public string? ExpectedCliPath { get; init; }

    /// <summary>Items produced by the importer.</summary>
    public IList<ISequenceItem> Imported { get; init; }

    public bool DiskUpdated { get; init; }

    /// <summary>Final plan .txt path this outcome reconciles to.</summary>
    public string? FinalOutputPath { get; init; }

    public string RunningTransit { get; init; }

    public string MovingVisit { get; init; }

    /// <summary>
    /// Defaults to empty rather than null, so an outcome that sets no suffix still yields a string
    /// that can be appended as is.
    /// </summary>
    public string MovingNotesSuffix { get; init; } = string.Empty;

    public bool KeptContinuation { get; init; }

    /// <summary>
    /// Uses the same empty default as the moving suffix.
    /// </summary>
    public string ReservationNotesSuffix { get; init; } = string.Empty;
    public string SiteNotesSuffix { get; init; } = string.Empty;

    /// <summary>
    /// Computed, not stored. It reads false both when there is no Result and when the Result did
    /// not overfill.
    /// </summary>
    public bool Overfilled => Result?.Overfill == true;
}
