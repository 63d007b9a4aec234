using RenvaLix.NINA.Nightfront.Import;
using NINA.Core.Enum;
using NINA.Core.Model;
using NINA.WPF.Base.Mediator;
using Newtonsoft.Json.Linq;
using System;
using System.ComponentModel.Composition;
using System.Threading;
using System.Windows;
using NINA.Core.Utility.Notification;
using System.Threading.Tasks;
using NINA.Core.Model.Equipment;
using NINA.Equipment.Interfaces;
using NINA.Equipment.Interfaces.Mediator;
using NINA.Core.Utility;
using NINA.Profile.Interfaces;
using NINA.Sequencer.Container;
using NINA.Sequencer.SequenceItem;
using NINA.Sequencer.Trigger;
using NINA.WPF.Base.Interfaces.Mediator;
using NINA.WPF.Base.ViewModel;
using NINA.WPF.Base.Interfaces.ViewModel;
using NINA.Astrometry;
using NINA.Equipment.Equipment.MyRotator;
using NINA.Equipment.Model;
using NINA.Core.Locale;
using System.ComponentModel.Design;

namespace RenvaLix.NINA.Nightfront.Sequencer {
    /// <summary>
    /// A fill either installs a plan or reports, through the outcome, why the container was left
    /// alone.
    /// </summary>
    internal interface INightFrontNightFiller {
        Task<NightFrontReplanOutcome> FillAsync(
            NightFrontContainer container,
            bool replanNonGaPlans,
            DateTime? planUntil,
            IProgress<ApplicationStatus> progress,
            CancellationToken token);
    }

    /// <summary>
    /// Why the filler left the container untouched.
    /// </summary>
    public enum NightFrontFillNightReason {
        /// <summary>
        /// Refill is listed first, among the decline reasons, so its meaning comes from how callers
        /// use it rather than from this list.
        /// </summary>
        Refill,
        SwitchedOff,
        /// <summary>No planner is available.</summary>
        NoFiller,
        Cancelled,
        /// <summary>
        /// AlreadyStopped differs from Cancelled: the run ended before the fill, instead of the
        /// token being cancelled during it.
        /// </summary>
        AlreadyStopped,
        NoPlanLoaded,
        /// <summary>The fill worked but did not finish.</summary>
        StoppedBeforeFinishing,
        /// <summary>Conditions were unsafe, so it declined rather than overwrite the plan.</summary>
        Unsafe,
        /// <summary>
        /// LimitReached, NoExposureSinceLastRefill and TooSoon are pacing checks on how often
        /// refills are allowed.
        /// </summary>
        LimitReached,
        NoExposureSinceLastRefill,
        TooSoon,
        /// <summary>No usable end of night, so the target windows could not be measured.</summary>
        NightEndUnknown,
        /// <summary>
        /// TooLittleTimeLeft differs from NightEndUnknown: the end of the night is known but too
        /// close.
        /// </summary>
        TooLittleTimeLeft,
        /// <summary>The plan's enclosing time condition is shut, so a rebuild cannot change anything.</summary>
        EnclosingTimeConditionShut,
        /// <summary>The plan is hand-built.</summary>
        HandBuilt,
        /// <summary>The transit finder is exposing right now, and the refill is
        /// standing clear of it.</summary>
        TransitRunning,
        /// <summary>A moving-target visit is under way, and the refill is standing clear
        /// of it.</summary>
        MovingVisitUnderWay,
        /// <summary>The filler could not produce a replacement.</summary>
        RefillFailed,
        /// <summary>No target was choosable.</summary>
        NothingToFill,
    }

    /// <summary>
    /// AllFiltersVisited and NothingDue both end the run without any failure; the budget and
    /// failure reasons stop it early.
    /// </summary>
    public enum NightFrontFilterOffsetsStopReason {
        AllFiltersVisited,
        BudgetSpent,
        BudgetTooShort,
        RepeatedFailures,
        SidecarUnavailable,
        NothingDue,
    }

    /// <summary>
    /// Kept apart from the decline reasons: these are what one replan attempt ended with, with
    /// Installed and Unchanged as the two outcomes where it ran to completion.
    /// </summary>
    internal enum NightFrontReplanOutcomeKind {
        CliMissing,
        NoConfig,
        DeclinedNonGa,
        DeclinedTransitRunning,
        DeclinedMovingVisit,
        /// <summary>
        /// CliBusy differs from CliFailed in that the tool was never run this time, so trying again
        /// later may still succeed.
        /// </summary>
        CliBusy,
        CliFailed,
        NothingToPlan,
        NoPlan,
        Installed,
        Unchanged,
    }
}
