using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.Serialization;
using System.Threading;
using System.Threading.Tasks;
using RenvaLix.NINA.Nightfront.Activity;
using RenvaLix.NINA.Nightfront.Import;
using Newtonsoft.Json;
using NINA.Astrometry.Interfaces;
using NINA.Core.Enum;
using NINA.Core.Model;
using NINA.Core.Utility;
using NINA.Equipment.Equipment.MyCamera;
using NINA.Equipment.Equipment.MyFocuser;
using NINA.Equipment.Interfaces;
using NINA.Equipment.Interfaces.Mediator;
using NINA.Profile.Interfaces;
using NINA.Sequencer.Container;
using NINA.Sequencer.Conditions;
using NINA.Sequencer.Container.ExecutionStrategy;
using NINA.Sequencer.DragDrop;
using NINA.Sequencer.SequenceItem;
using NINA.Sequencer.SequenceItem.Autofocus;
using NINA.Sequencer.SequenceItem.Camera;
using NINA.Sequencer.SequenceItem.Focuser;
using NINA.Sequencer.SequenceItem.Utility;
using NINA.Sequencer.Trigger;
using NINA.WPF.Base.Interfaces.Mediator;
using NINA.WPF.Base.Interfaces.ViewModel;

namespace RenvaLix.NINA.Nightfront.Sequencer;

/// <summary>
/// A sequence container for one transit: it runs its items as written, pauses dithering and
/// re-centering while it runs, holds autofocus triggers around ingress and egress, records the
/// focuser position before the defocus and returns the focuser afterwards, and puts the camera's
/// setpoint back to what it was before the transit's cool.
/// </summary>
[Export(typeof(ISequenceContainer))]
[JsonObject(MemberSerialization.OptIn)]
public class NightFrontTransitContainer : DeepSkyObjectContainer
{
    /// <summary>
    /// The reservation kind of a transit, also used as the activity-log and notice category.
    /// </summary>
    public const string TransitKind = "transit";

    /// <summary>Bounds the focuser's move back after the transit.</summary>
    internal static readonly TimeSpan RestoreTimeout = TimeSpan.FromMinutes(2);

    /// <summary>
    /// How long before ingress the autofocus hold opens when the plan states no lead of its own.
    /// </summary>
    internal static readonly TimeSpan DefaultAutofocusLead = TimeSpan.FromMinutes(10);

    // Per-transit cooling state, keyed by (profile, reservation, night) and shared by every container
    // instance of this process.
    private static readonly ConcurrentDictionary<(string Profile, string ReservationId, DateTime Night), CoolingState> SharedCooling = new ConcurrentDictionary<(string Profile, string ReservationId, DateTime Night), CoolingState>();

    // Shared entries older than this are dropped whenever a shared state is looked up.
    private static readonly TimeSpan SharedStateLifetime = TimeSpan.FromDays(3);

    /// <summary>
    /// Execute takes this lock around the increment of runningTransits.
    /// </summary>
    internal static readonly object RunStartLock = new object();

    /// <summary>
    /// Per-transit night state (whether the container was reached, why it ended early, which
    /// notices were already given). It uses the same key as SharedCooling, so all containers with
    /// one reservation id share it for a night.
    /// </summary>
    private static readonly ConcurrentDictionary<(string Profile, string ReservationId, DateTime Night), NightState> SharedNights = new ConcurrentDictionary<(string Profile, string ReservationId, DateTime Night), NightState>();

    // How long the notice about a setpoint put back after a NINA restart stays up.
    private static readonly TimeSpan RestartNoticeLifetime = TimeSpan.FromSeconds(30);

    /// <summary>
    /// These copies of the constructor's services let Clone build a new container with the same
    /// services. The base class gets the same values, except the focuser mediator.
    /// </summary>
    private readonly IProfileService profileService;

    private readonly INighttimeCalculator nighttimeCalculator;

    private readonly IFramingAssistantVM framingAssistantVM;

    private readonly IApplicationMediator applicationMediator;

    private readonly IPlanetariumFactory planetariumFactory;

    private readonly ICameraMediator cameraMediator;

    private readonly IFilterWheelMediator filterWheelMediator;

    private readonly IFocuserMediator focuserMediator;

    /// <summary>
    /// The hooked items, all among this container's top-level items. Attach, AttachAutofocus and
    /// AttachCooling set them, and ReattachHooks finds them again by index after a load or a clone.
    /// </summary>
    private WaitForTime waitItem;
    private ISequenceItem autofocusItem;
    private MoveFocuserRelative defocusItem;
    private MoveFocuserRelative restoreItem;

    /// <summary>
    /// coolItem going RUNNING fires OnCoolChanged, which records the decision. restoreSetpointItem
    /// is either retargeted to the recorded setpoint or skipped.
    /// </summary>
    private CoolCamera coolItem;
    private CoolCamera restoreSetpointItem;

    // The restore setpoint's value as the plan stated it, put back on the item after each run.
    private double? exportedRestoreTemperature;

    // Hook positions and plan values read from a saved sequence, applied after deserialization.
    private HookSlots savedSlots;
    /// <summary>
    /// This becomes true as soon as any hook index setter runs during deserialization. If it stays
    /// false, the saved sequence has no index keys and is treated as legacy.
    /// </summary>
    private bool savedSlotsRead;
    /// <summary>
    /// These plan values come from the saved sequence. ReattachHooks applies them once the items
    /// exist.
    /// </summary>
    private int? savedRestoreSteps;
    private double? savedRestoreTemperature;
    /// <summary>
    /// ReattachHooks resets this, so each reattach warns about its missing hooks at most once.
    /// </summary>
    private bool missingHooksWarned;

    /// <summary>
    /// Holds one entry for each trigger that PauseTriggers took over in this run. It is always read
    /// and changed under pauseLock and emptied by ResumeTriggers.
    /// </summary>
    private readonly List<PausedTrigger> paused = new List<PausedTrigger>();
    private readonly object pauseLock = new object();
    /// <summary>
    /// The items and triggers subscribed to by PauseTriggers. They are kept so that ResumeTriggers
    /// can remove exactly those handlers again.
    /// </summary>
    private readonly List<INotifyPropertyChanged> watched = new List<INotifyPropertyChanged>();
    private readonly List<INotifyPropertyChanged> watchedTriggers = new List<INotifyPropertyChanged>();
    /// <summary>
    /// Triggers seen RUNNING since the pause began. A later non-disabled status marks the end of a
    /// run. Reference equality keeps each trigger instance tracked separately.
    /// </summary>
    private readonly HashSet<ISequenceTrigger> runningTriggers = new HashSet<ISequenceTrigger>(ReferenceEqualityComparer.Instance);

    // The camera status's set point read when the setpoint restore item started running.
    private double restoreStaleStatusSetPoint = double.NaN;

    /// <summary>
    /// ownCooling and ownNight serve a container without a reservation id. They are private to this
    /// instance and replaced when the night changes.
    /// </summary>
    private CoolingState ownCooling;
    private DateTime? ownCoolingNight;
    /// <summary>
    /// The cooling state that PrepareCooling picked for the current run. OnCoolChanged and
    /// RestoreSetpointAsync both act on it.
    /// </summary>
    private CoolingState cooling;

    /// <summary>
    /// A process-wide count of executing transit containers, changed only through Interlocked in
    /// Execute.
    /// </summary>
    private static int runningTransits;
    private NightState ownNight;
    private DateTime? ownNightStart;
    /// <summary>
    /// The last autofocus hold reason that was announced; null means the triggers were last
    /// announced as released.
    /// </summary>
    private string autofocusHeldFor;

    /// <summary>
    /// This is false until the first JudgeAutofocusPause of a run, so the first judgement is
    /// announced only when it holds the triggers.
    /// </summary>
    private bool autofocusGateJudged;
    /// <summary>
    /// The value of Defocused captured when the triggers were paused. It is used for every
    /// judgement in the rest of the run.
    /// </summary>
    private bool runDefocused;
    /// <summary>
    /// The plan's relative restore amount captured at Attach. OnRestoreChanged overwrites the
    /// item's RelativePosition during a run, so Execute writes this value back afterwards.
    /// </summary>
    private int? exportedRestoreSteps;

    /// <summary>
    /// Creates a new transit container bound to its profile service, night calculator, framing
    /// assistant, application mediator, planetarium factory, camera mediator, filter wheel mediator,
    /// and focuser mediator.
    /// </summary>
    [ImportingConstructor]
    public NightFrontTransitContainer(IProfileService profileService, INighttimeCalculator nighttimeCalculator, IFramingAssistantVM framingAssistantVM, IApplicationMediator applicationMediator, IPlanetariumFactory planetariumFactory, ICameraMediator cameraMediator, IFilterWheelMediator filterWheelMediator, IFocuserMediator focuserMediator) : base(profileService, nighttimeCalculator, framingAssistantVM, applicationMediator, planetariumFactory, cameraMediator, filterWheelMediator)
    {
        // All eight services are kept here; the focuser mediator is the only one not passed to the
        // base constructor.
        this.profileService = profileService;
        this.nighttimeCalculator = nighttimeCalculator;
        this.framingAssistantVM = framingAssistantVM;
        this.applicationMediator = applicationMediator;
        this.planetariumFactory = planetariumFactory;
        this.cameraMediator = cameraMediator;
        this.filterWheelMediator = filterWheelMediator;
        this.focuserMediator = focuserMediator;
    }

    /// <summary>
    /// The plan's reservation id for this transit; it keys the transit's shared and persisted state.
    /// </summary>
    [JsonProperty]
    public string ReservationId { get; set; }

    /// <summary>
    /// The kind of the plan's reservation, carried through a save.
    /// </summary>
    [JsonProperty]
    public string ReservationKind { get; set; } = TransitKind;

    /// <summary>
    /// The start of the transit's window in UTC; once it has passed, the opening wait is skipped.
    /// </summary>
    [JsonProperty]
    public DateTime? WindowStartUtc { get; set; }

    /// <summary>
    /// The end of the transit's window in UTC; a container reached after it is skipped.
    /// </summary>
    [JsonProperty]
    public DateTime? WindowEndUtc { get; set; }

    /// <summary>
    /// The observing night's end.
    /// </summary>
    [JsonProperty]
    public DateTime? NightEndUtc { get; set; }

    /// <summary>
    /// The transit's ingress in UTC.
    /// </summary>
    [JsonProperty]
    public DateTime? IngressEarliestUtc { get; set; }

    /// <summary>
    /// The transit's egress in UTC.
    /// </summary>
    [JsonProperty]
    public DateTime? EgressLatestUtc { get; set; }

    /// <summary>
    /// How many seconds before ingress the autofocus hold opens; absent or negative, the default lead
    /// applies.
    /// </summary>
    [JsonProperty]
    public int? AutofocusLeadSeconds { get; set; }

    /// <summary>
    /// Negative values fall back to the default lead. For example, 300 gives a 5-minute lead, while
    /// null or -60 gives the default 10 minutes.
    /// </summary>
    internal TimeSpan AutofocusLead => AutofocusLeadSeconds is int v && v >= 0
        ? TimeSpan.FromSeconds(v)
        : DefaultAutofocusLead;

    /// <summary>
    /// This is the time RestoreSetpointAsync waits for a setpoint restore before it warns. It
    /// starts at RestoreTimeout and can be set on the instance.
    /// </summary>
    internal TimeSpan SetpointRestoreTimeout { get; set; } = RestoreTimeout;

    /// <summary>
    /// Sweeps expired entries out of the map, then returns the entry for the key, creating it when
    /// absent. A null profile is stored under the empty string. Under a race,
    /// ConcurrentDictionary.GetOrAdd may call create more than once but keeps only one result.
    /// </summary>
    private static T SharedState<T>(ConcurrentDictionary<(string Profile, string ReservationId, DateTime Night), T> map, string profile, string reservationId, DateTime night, Func<T> create)
        where T : StampedState
    {
        // Age is measured from CreatedRealUtc, which for hydrated states is the creation time
        // saved in the store. An entry saved three days ago is therefore dropped even if it was
        // loaded just now.
        var threshold = DateTime.UtcNow - SharedStateLifetime;
        // Enumerating a ConcurrentDictionary while removing from it is allowed; the loop sees a
        // moment-to-moment view, not a fixed snapshot.
        foreach (var stale in map)
        {
            if (stale.Value.CreatedRealUtc < threshold)
            {
                map.TryRemove(stale.Key, out _);
            }
        }
        return map.GetOrAdd((profile ?? string.Empty, reservationId, night), _ => create());
    }

    /// <summary>
    /// With a reservation id, every container and run for that reservation and night gets the same
    /// state. Without one, the state is local and a new one is made when the night key changes.
    /// </summary>
    internal CoolingState CoolingFor(DateTime night)
    {
        if (!string.IsNullOrEmpty(ReservationId))
        {
            return SharedCoolingFor(ReservationId, night);
        }

        if (ownCooling is null || ownCoolingNight != night)
        {
            ownCooling = new CoolingState();
            ownCoolingNight = night;
        }

        return ownCooling;
    }

    /// <summary>
    /// Uses the profile id currently held by NightFrontTransitNightStore.
    /// </summary>
    internal static CoolingState SharedCoolingFor(string reservationId, DateTime night)
    {
        return SharedCoolingFor(NightFrontTransitNightStore.ProfileId, reservationId, night);
    }

    internal static CoolingState SharedCoolingFor(string profile, string reservationId, DateTime night)
    {
        return SharedState(
            SharedCooling,
            profile,
            reservationId,
            night,
            () => CoolingState.Hydrate(profile, reservationId, night));
    }

    /// <summary>
    /// Removes the in-memory transit state held for one reservation.
    /// </summary>
    internal static void ForgetInMemory(string reservationId)
    {
        // Drops every night and profile entry of the reservation from both maps. The store's saved
        // entries are not touched here, so a later lookup hydrates them again.
        foreach (var key in SharedCooling.Keys.Where(k => k.ReservationId == reservationId).ToList())
        {
            SharedCooling.TryRemove(key, out _);
        }

        foreach (var key in SharedNights.Keys.Where(k => k.ReservationId == reservationId).ToList())
        {
            SharedNights.TryRemove(key, out _);
        }
    }

    /// <summary>
    /// Whether any transit container of this process is executing right now.
    /// </summary>
    internal static bool AnyRunning => Volatile.Read(ref runningTransits) > 0;

    /// <summary>
    /// The key is the date of the observing night that contains nowUtc, as
    /// NightFrontMetadataPaths.ObservingNight computes it.
    /// </summary>
    internal NightState NightFor(DateTime nowUtc)
    {
        var night = NightFrontMetadataPaths.ObservingNight(NightFrontUtc.AsUtc(nowUtc)).Date;
        if (!string.IsNullOrEmpty(ReservationId))
        {
            // The id and profile are copied into locals so the factory lambda hydrates with the
            // values of this call.
            var reservationId = ReservationId;
            var profile = NightFrontTransitNightStore.ProfileId;
            return SharedState(
                SharedNights,
                profile,
                reservationId,
                night,
                () => NightState.Hydrate(profile, reservationId, night));
        }

        // Without a reservation id the night state is local to this instance, and a new one is
        // made when the night key changes.
        if (ownNight is null || ownNightStart != night)
        {
            ownNight = new NightState();
            ownNightStart = night;
        }

        return ownNight;
    }

    // Names the failed step of the first top-level container that ended with a failed item, or null
    // when there is none.
    internal string TransitSetEndedEarly()
    {
        // Only direct child containers are examined, and within each only its direct items. A
        // container still CREATED or RUNNING is ignored, even if one of its items has failed.
        foreach (var inner in GetItemsSnapshot().OfType<ISequenceContainer>())
        {
            if (inner.Status == SequenceEntityStatus.FINISHED || inner.Status == SequenceEntityStatus.SKIPPED || inner.Status == SequenceEntityStatus.FAILED)
            {
                // The null-conditional guards against a child that returns no snapshot. The first
                // failed item in item order is the one named.
                var reason = inner.GetItemsSnapshot()?.FirstOrDefault(i => i.Status == SequenceEntityStatus.FAILED);
                if (reason is not null)
                {
                    // For an item named "Take Exposure" this returns "its Take Exposure step
                    // failed". An item without a name is reported by its type name.
                    return $"its {reason.Name ?? reason.GetType().Name} step failed";
                }
            }
        }

        return null;
    }

    // The setpoint the camera was set to before the transit's cool, the target of the restore.
    internal double? RecordedSetpoint => cooling?.Decision?.RestoreTo;

    // When the transit's cool item started running in this run.
    internal DateTime? CoolStartedUtc { get; private set; }

    /// <summary>
    /// The settle anchor is the same moment as the cool start, so it is null until the cool item
    /// begins running in the current run.
    /// </summary>
    internal DateTime? SettleAnchorUtc => CoolStartedUtc;

    // The last setpoint restore that was started without being waited for.
    internal Task LastUnwaitedRestore { get; private set; }

    // The focuser position read when the defocus item started running.
    internal int? RecordedFocuserPosition { get; private set; }

    // The triggers currently held by this container.
    internal IReadOnlyList<ISequenceTrigger> PausedTriggers
    {
        // Builds a new list under the lock, so callers can enumerate it while holds change.
        get
        {
            lock (pauseLock)
            {
                return paused.Where(p => p.Held).Select(p => p.Trigger).ToList();
            }
        }
    }

    /// <summary>
    /// Handlers are removed from the old items before the new ones are subscribed. Repeated
    /// attaches, from a reload, a clone or a replan, therefore never leave two handlers on one
    /// item.
    /// </summary>
    internal void Attach(WaitForTime wait, MoveFocuserRelative defocus, MoveFocuserRelative restore)
    {
        waitItem = wait;
        if (defocusItem is not null)
        {
            defocusItem.PropertyChanged -= OnDefocusChanged;
        }

        if (restoreItem is not null)
        {
            restoreItem.PropertyChanged -= OnRestoreChanged;
        }

        defocusItem = defocus;
        restoreItem = restore;
        // Takes the restore item's current relative amount as the plan amount. ReattachHooks may
        // then replace it with a saved value.
        exportedRestoreSteps = restore?.RelativePosition;
        if (defocusItem is not null)
        {
            defocusItem.PropertyChanged += OnDefocusChanged;
        }

        if (restoreItem is not null)
        {
            restoreItem.PropertyChanged += OnRestoreChanged;
        }
    }

    /// <summary>
    /// The autofocus item needs no handler of its own: PauseTriggers subscribes to every item
    /// below, and OnWatchedItemChanged recognises this one by reference.
    /// </summary>
    internal void AttachAutofocus(ISequenceItem autofocus) => autofocusItem = autofocus;

    /// <summary>
    /// Swaps the cool and setpoint-restore hooks with the same unsubscribe-then-subscribe order as
    /// Attach, and keeps the restore item's current temperature as the plan value.
    /// </summary>
    internal void AttachCooling(CoolCamera cool, CoolCamera restoreSetpoint)
    {
        if (coolItem is not null)
        {
            coolItem.PropertyChanged -= OnCoolChanged;
        }

        if (restoreSetpointItem is not null)
        {
            restoreSetpointItem.PropertyChanged -= OnRestoreSetpointChanged;
        }

        coolItem = cool;
        restoreSetpointItem = restoreSetpoint;
        exportedRestoreTemperature = restoreSetpoint?.Temperature;
        if (coolItem is not null)
        {
            coolItem.PropertyChanged += OnCoolChanged;
        }

        if (restoreSetpointItem is not null)
        {
            restoreSetpointItem.PropertyChanged += OnRestoreSetpointChanged;
        }
    }

    // When the setpoint restore item starts, the camera status's set point is captured; when it
    // finishes, the commanded setpoint is noted against that earlier reading.
    private void OnRestoreSetpointChanged(object sender, PropertyChangedEventArgs e)
    {
        // Acts only on Status changes. RUNNING captures the camera's status set point before the
        // restore commands the camera, and FINISHED passes the commanded temperature and that
        // earlier reading to NoteSetpoint.
        if (e.PropertyName != nameof(ISequenceItem.Status))
        {
            return;
        }

        if (restoreSetpointItem?.Status == SequenceEntityStatus.RUNNING)
        {
            restoreStaleStatusSetPoint = StatusSetPointOrNaN(cameraMediator);
        }
        else if (restoreSetpointItem?.Status == SequenceEntityStatus.FINISHED)
        {
            NightFrontTransitCooling.NoteSetpoint(cameraMediator, restoreSetpointItem.Temperature, DateTime.UtcNow, restoreStaleStatusSetPoint);
        }
    }

    /// <summary>
    /// Returns NaN when there is no camera mediator, the camera is not connected, or reading its
    /// info throws. Callers can therefore treat NaN as "unknown".
    /// </summary>
    private static double StatusSetPointOrNaN(ICameraMediator camera)
    {
        try
        {
            var info = camera?.GetInfo();
            return info is { Connected: true } ? info.TemperatureSetPoint : double.NaN;
        }
        catch (Exception)
        {
            return double.NaN;
        }
    }

    // The hook roles that could not be attached after a reload, or null when all were found.
    internal string MissingHooks { get; private set; }

    /// <summary>
    /// Returns the item's position among the top-level items, or null for a null item or one that
    /// is no longer a direct child, for example after being moved into a nested container.
    /// </summary>
    private int? IndexOfItem(ISequenceItem item)
    {
        if (item is null)
        {
            return null;
        }

        var children = GetItemsSnapshot().ToList();
        var index = children.IndexOf(item);
        return index < 0 ? null : index;
    }

    // The hooked items' positions among the container's top-level items, saved with the sequence.
    [JsonProperty]
    public int? WaitItemIndex { get => IndexOfItem(waitItem); set { savedSlots = savedSlots with { Wait = value }; savedSlotsRead = true; } }

    /// <summary>
    /// These properties follow the pattern of WaitItemIndex. The getter reports the live position
    /// when the sequence is saved. The setter runs during load, when items may not be attached yet,
    /// so it only stashes the value in savedSlots and marks that index keys were present.
    /// </summary>
    [JsonProperty]
    public int? DefocusItemIndex { get => IndexOfItem(defocusItem); set { savedSlots = savedSlots with { Defocus = value }; savedSlotsRead = true; } }

    [JsonProperty]
    public int? RestoreItemIndex { get => IndexOfItem(restoreItem); set { savedSlots = savedSlots with { Restore = value }; savedSlotsRead = true; } }

    [JsonProperty]
    public int? CoolItemIndex { get => IndexOfItem(coolItem); set { savedSlots = savedSlots with { Cool = value }; savedSlotsRead = true; } }

    [JsonProperty]
    public int? RestoreSetpointItemIndex { get => IndexOfItem(restoreSetpointItem); set { savedSlots = savedSlots with { RestoreSetpoint = value }; savedSlotsRead = true; } }

    [JsonProperty]
    public int? AutofocusItemIndex { get => IndexOfItem(autofocusItem); set { savedSlots = savedSlots with { Autofocus = value }; savedSlotsRead = true; } }

    // The plan's restore amount, kept across a save.
    [JsonProperty]
    public int? ExportedRestoreSteps { get => exportedRestoreSteps; set => savedRestoreSteps = value; }

    /// <summary>
    /// Same pattern as ExportedRestoreSteps: the saved plan temperature is only stashed here, and
    /// ReattachHooks applies it.
    /// </summary>
    [JsonProperty]
    public double? ExportedRestoreTemperature { get => exportedRestoreTemperature; set => savedRestoreTemperature = value; }

    // Re-attaches the hooked items after NINA loads a saved sequence; a sequence saved without the
    // index keys only gets its wait item back.
    [OnDeserialized]
    public void ReattachAfterReload(StreamingContext context)
    {
        HookSlots slots;
        // When any index key was read, the saved slots are used as they stand, including slots
        // that stayed null.
        if (savedSlotsRead)
        {
            slots = savedSlots;
        }
        else
        {
            // A legacy sequence only has its first top-level WaitForTime found again. Its focuser
            // and cooling items stay unhooked and are reported as missing.
            var wait = GetItemsSnapshot().ToList().FindIndex(i => i is WaitForTime);
            slots = new HookSlots(wait < 0 ? (int?)null : wait, null, null, null, null, null);
        }

        ReattachHooks(slots, savedRestoreSteps, savedRestoreTemperature, legacy: !savedSlotsRead);
    }

    /// <summary>
    /// Looks each stated slot up in the current top-level items and reattaches what matches. It
    /// then applies the saved plan values and records the roles that could not be found, which
    /// WarnMissingHooksOnce reports at the next run.
    /// </summary>
    internal void ReattachHooks(HookSlots slots, int? restoreSteps, double? restoreTemperature, bool legacy = false)
    {
        var items = GetItemsSnapshot().ToList();
        var missing = new List<string>();

        // A slot that is stated but no longer holds an item of the expected type is reported as missing.
        T HookAt<T>(int? index, string role) where T : class
        {
            // A null slot means the role was never stated, so nothing is added to the missing list
            // for it.
            if (index is not int i)
            {
                return null;
            }

            // For example, with four top-level items a Cool slot of 5 is out of range, and a Cool
            // slot of 2 pointing at a MoveFocuserRelative has the wrong type; both report "cool"
            // as missing.
            if (i >= 0 && i < items.Count && items[i] is T hit)
            {
                return hit;
            }

            missing.Add(role);
            return null;
        }

        // Each Attach call clears the hooks of the roles it covers, so a role whose slot is
        // missing ends up null rather than keeping an earlier item.
        Attach(HookAt<WaitForTime>(slots.Wait, "wait"), HookAt<MoveFocuserRelative>(slots.Defocus, "defocus"), HookAt<MoveFocuserRelative>(slots.Restore, "focus restore"));
        AttachCooling(HookAt<CoolCamera>(slots.Cool, "cool"), HookAt<CoolCamera>(slots.RestoreSetpoint, "setpoint restore"));
        AttachAutofocus(HookAt<RunAutofocus>(slots.Autofocus, "start autofocus"));

        // The saved plan amount replaces whatever the deserialized item holds, and becomes the
        // amount Execute writes back after each run.
        if (restoreItem is not null && restoreSteps is int savedSteps)
        {
            exportedRestoreSteps = savedSteps;
            restoreItem.RelativePosition = savedSteps;
        }

        if (restoreSetpointItem is not null && restoreTemperature is double savedTemp)
        {
            exportedRestoreTemperature = savedTemp;
            restoreSetpointItem.Temperature = savedTemp;
        }

        // In a legacy sequence, any top-level focuser move or cool item runs unhooked, so the
        // whole group is reported as one missing role.
        if (legacy && items.Any(t => t is MoveFocuserRelative || t is CoolCamera))
        {
            missing.Add("focuser and cooling");
        }

        // For example, missing cool and setpoint-restore slots give "cool, setpoint restore". An
        // empty list gives null, which means no warning.
        MissingHooks = missing.Count == 0 ? null : string.Join(", ", missing);
        missingHooksWarned = false;
    }

    /// <summary>
    /// Called at the start of each run that gets past the skip checks. It warns at most once for
    /// each ReattachHooks, in both the log and the notice area.
    /// </summary>
    private void WarnMissingHooksOnce()
    {
        if (MissingHooks is null || missingHooksWarned)
        {
            return;
        }

        missingHooksWarned = true;

        var message = $"{Name}: " +
                      $"reloaded from a saved sequence, this transit runs its {MissingHooks} step(s) as NINA's plain steps " +
                      $"(no absolute focus return or setpoint restore for them); the next Nightly Update or Replan loads it again with NightFront's handling";
        Logger.Warning($"NightFront: {message}.");
        NightFrontNotify.Warning($"NightFront: {message}.", TransitKind);
    }

    /// <summary>
    /// Returns null when the profile chain is incomplete or reading it throws. SetpointNoteLifetime
    /// receives this null as it is.
    /// </summary>
    private double? DevicePollingIntervalSeconds()
    {
        try
        {
            return profileService?.ActiveProfile?.ApplicationSettings?.DevicePollingInterval;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Gives three outcomes. Connected null means the status read threw. Connected false means
    /// there is no info or the camera is disconnected. Connected true carries the chosen on/off and
    /// set point, their source, and whether the camera cannot set a temperature.
    /// </summary>
    internal CoolerRead ReadCooler()
    {
        CoolerRead Plain(CameraInfo info)
        {
            // The reading from NINA's camera status. It is always available here and is the
            // fallback choice.
            var reading = new NightFrontTransitCooling.SetpointReading(info.CoolerOn, info.TemperatureSetPoint, "NINA's camera status");

            NightFrontTransitCooling.SetpointReading? driver = null;
            try
            {
                // The driver is read directly and only when connected. Any exception leaves driver
                // null.
                if (cameraMediator.GetDevice() is ICamera device && device.Connected)
                {
                    driver = new NightFrontTransitCooling.SetpointReading(device.CoolerOn, device.TemperatureSetPoint, "the camera driver");
                }
            }
            catch (Exception)
            {
                // A driver that cannot be read leaves the camera status to decide.
            }

            // The note lifetime depends on the device polling interval. Resolve weighs the driver
            // and status readings against recent setpoint notes and the cool's target.
            var lifetime = NightFrontTransitCooling.SetpointNoteLifetime(DevicePollingIntervalSeconds());
            // When Resolve returns null, the camera status reading is used.
            var chosen = NightFrontTransitCooling.Resolve(driver, reading, cameraMediator, DateTime.UtcNow, lifetime, coolItem?.Temperature).GetValueOrDefault(reading);
            return new CoolerRead(true, !info.CanSetTemperature, chosen.CoolerOn, chosen.SetPoint, chosen.Source);
        }

        CameraInfo info;
        try
        {
            info = cameraMediator?.GetInfo();
        }
        catch (Exception)
        {
            // A status read that throws gives an unknown connection state, which OnCoolChanged and
            // PrepareCooling both treat differently from a plain disconnect.
            return new CoolerRead(null, false, null, double.NaN, null);
        }

        if (info is null || !info.Connected)
        {
            return new CoolerRead(false, false, null, double.NaN, null);
        }

        return Plain(info);
    }

    /// <summary>
    /// Runs as the cool item starts. It timestamps the cool, locks the transit's decision on the
    /// first cool of the night, points the setpoint-restore item at that decision or skips it, and
    /// marks a restore as pending.
    /// </summary>
    private void OnCoolChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(ISequenceItem.Status) || coolItem?.Status != SequenceEntityStatus.RUNNING)
        {
            return;
        }

        // The start time is recorded even when no cooling state was prepared.
        CoolStartedUtc = UtcNow();
        var state = cooling;
        if (state is null)
        {
            return;
        }

        var read = ReadCooler();
        NightFrontTransitCooling.Decision decision = null;
        if (read.Connected == false)
        {
            // Without a connected camera there is nothing to restore unless an earlier run decided it.
            lock (state)
            {
                // When the state is still unlocked, no setpoint was recorded, so an unrun restore
                // item is skipped. When it is locked, an earlier cool decided the restore and
                // PrepareCooling has already set the item's target.
                if (!state.Locked && restoreSetpointItem is { Status: SequenceEntityStatus.CREATED })
                {
                    restoreSetpointItem.Skip();
                }
            }

            Logger.Info($"NightFront: {Name}: the camera is not connected, so the cool cannot move its setpoint; nothing is recorded yet.");
            return;
        }

        // A cooler that is on with no finite set point gives no reading to decide from.
        if (read.Connected == true && (read.CoolerOn != true || double.IsFinite(read.SetPoint)))
        {
            // This fresh reading can replace the decision PrepareCooling made only while the state
            // is still unlocked.
            decision = NightFrontTransitCooling.Decide(read.CoolerOn, read.SetPoint, coolItem.Temperature);
        }

        string detail = null;
        lock (state)
        {
            // Only the first cool of the transit records the decision; later runs keep it.
            if (!state.Locked)
            {
                if (decision is not null)
                {
                    // A null decision keeps PrepareCooling's decision. The description then says
                    // the value was read when the container started.
                    state.Decision = decision;
                }

                // Locking here, before CoolStarted, is what makes CoolStarted's Persist write the
                // entry, because Persist does nothing for an unlocked state.
                state.Locked = true;

                if (restoreSetpointItem is { Status: SequenceEntityStatus.CREATED })
                {
                    if (state.Decision?.RestoreTo is double to)
                    {
                        // The restore item is given the setpoint recorded before the cool. A
                        // decision without a restore target skips the item, so the plan's default
                        // temperature is never sent.
                        restoreSetpointItem.Temperature = to;
                    }
                    else
                    {
                        restoreSetpointItem.Skip();
                    }
                }

                detail = DescribeDecisionAtWindow(state.Decision, coolItem.Temperature, decision is null ? null : read.Source);
            }
        }

        // Runs on every cool start, including later runs of a locked state. Each call increments
        // the generation, marks a restore pending, and saves the state.
        state.CoolStarted();

        if (detail is not null)
        {
            Logger.Info($"NightFront: {detail}.");
            NightFrontActivityLog.Record(TransitKind, "info", detail);
        }
    }

    /// <summary>
    /// Builds the activity-log sentence for the locked decision. A null source means the decision
    /// came from the reading taken when the container started, not from the one taken as the cool
    /// began.
    /// </summary>
    private string DescribeDecisionAtWindow(NightFrontTransitCooling.Decision decision, double target, string source)
    {
        var dark = NightFrontTransitCooling.Format(target);
        var recorded = source is null
            ? "the camera could not be read as the cool started, so as read when the container started"
            : $"read from {source} as the cool started";
        if (decision is null)
        {
            return $"{Name}: cooling the camera to the dark set's {dark} °C; nothing to restore";
        }

        if (decision.AlreadyThere)
        {
            return $"{Name}: the camera is already set to the dark set's {dark} °C ({recorded}); cooling to it anyway, and nothing to restore after the window";
        }

        if (decision.RestoreTo is not double restore)
        {
            return $"{Name}: cooling the camera to the dark set's {dark} °C; {decision.NoRestoreReason}";
        }

        return $"{Name}: cooling the camera to the dark set's {dark} °C " +
               $"(set to {NightFrontTransitCooling.Format(restore)} °C before, {recorded}; restored after the window)";
    }

    // Reads the camera before the transit runs and records what the setpoint restore should return
    // to. Returns why the transit cannot run, or null.
    internal string PrepareCooling()
    {
        // Cleared on every run, so a cool start from an earlier run is never reported as this
        // run's.
        CoolStartedUtc = null;
        // Without a hooked cool item, or with one that already ran or was skipped, there is
        // nothing to prepare. This never rejects the transit.
        if (coolItem is null || coolItem.Status != SequenceEntityStatus.CREATED)
        {
            return null;
        }

        var night = NightFrontMetadataPaths.ObservingNight(NightFrontUtc.AsUtc(UtcNow())).Date;
        // Picks the shared or local state for the current observing night. OnCoolChanged and
        // RestoreSetpointAsync then act on it.
        cooling = CoolingFor(night);
        var target = coolItem.Temperature;
        var read = ReadCooler();
        // Rejects only a connected camera that reports it cannot set a temperature. An unknown or
        // disconnected camera goes ahead.
        if (read.Connected == true && read.CannotSet)
        {
            return NightFrontTransitCooling.CannotCoolReason(target);
        }

        // Decide is called even for a disconnected camera, with a null cooler state and a NaN set
        // point.
        var decision = NightFrontTransitCooling.Decide(read.CoolerOn, read.SetPoint, target);
        bool fresh;
        NightFrontTransitCooling.Decision current;
        lock (cooling)
        {
            cooling.Name = Name;
            cooling.WindowEndUtc = WindowEndUtc;
            cooling.DarkSetTemperatureC = target;
            // While the state is unlocked, each run overwrites the decision and clears any pending
            // restore. The state stays unlocked here, so OnCoolChanged's reading can still replace
            // the decision.
            fresh = !cooling.Locked;
            if (fresh)
            {
                cooling.Decision = decision;
                cooling.RestorePending = false;
            }

            current = cooling.Decision;
        }

        if (restoreSetpointItem is { Status: SequenceEntityStatus.CREATED })
        {
            // A fresh decision that finds the camera already at the target is left unskipped,
            // because OnCoolChanged re-decides as the cool starts. Any other decision without a
            // restore target skips the item.
            if (current.RestoreTo is double to)
            {
                restoreSetpointItem.Temperature = to;
            }
            else if (!fresh || !current.AlreadyThere)
            {
                restoreSetpointItem.Skip();
            }
        }

        // A locked state means a cool already ran tonight for this transit, possibly before a
        // restart. The rerun is logged with the decision kept from then.
        if (!fresh)
        {
            var dark = NightFrontTransitCooling.Format(target);
            var before = current.RestoreTo is double restore
                ? "set to " + NightFrontTransitCooling.Format(restore) + " °C before its first cool tonight; restored after the window"
                : "nothing to restore, as decided at its first cool tonight";
            var again = cooling.CarriedAcrossRestart ? "run again after NINA restarted" : "run again";
            var what = $"{Name}: {again}; cooling the camera to the dark set's {dark} °C ({before})";
            Logger.Info($"NightFront: {what}.");
            NightFrontActivityLog.Record(TransitKind, "info", what);
        }

        return null;
    }

    // Puts the camera's setpoint back to what it was before the transit's cool. With wait false the
    // restore is started and left to finish on its own.
    internal async Task RestoreSetpointAsync(string why, bool wait = true)
    {
        // Works only on the state PrepareCooling picked, so a run that never prepared cooling
        // restores nothing.
        var state = cooling;
        if (state is null)
        {
            return;
        }

        // The plan's restore item already finished while a restore was pending, so the pending
        // mark is cleared without commanding the camera again.
        if (restoreSetpointItem?.Status == SequenceEntityStatus.FINISHED && state.RestorePending)
        {
            // The plan's own restore item already put the setpoint back.
            state.MarkRestored();
            if (state.Decision?.RestoreTo is double closing)
            {
                AnnounceRestartRestore(state, Name, closing);
            }
        }

        // Returns when nothing is pending, the decision has no restore target, or there is no
        // camera mediator.
        if (!state.RestorePending || state.Decision?.RestoreTo is not double prior || cameraMediator is null)
        {
            return;
        }

        // The generation is captured before commanding. If a cool starts meanwhile and bumps it,
        // say from 3 to 4, ClearPending(3) leaves the newer pending mark in place.
        var generation = state.CurrentGeneration();
        var target = NightFrontTransitCooling.Format(prior);
        Task<bool> restore;
        try
        {
            restore = StartSetpointRestore(cameraMediator, prior);
        }
        catch (Exception e)
        {
            WarnRestore(prior, e.Message);
            return;
        }

        // A stopped sequence does not wait. The completion is handled in a continuation, which is
        // kept in LastUnwaitedRestore.
        if (!wait && !restore.IsCompleted)
        {
            var unwaited = $"{Name}: {why}; the camera's setpoint was set back to {target} °C without waiting for the sensor (the sequence was stopped)";
            Logger.Info($"NightFront: {unwaited}.");
            NightFrontActivityLog.Record(TransitKind, "info", unwaited);
            // The name is copied now, so the continuation reports under the name the container had
            // when the restore began.
            var name = Name;
            LastUnwaitedRestore = restore.ContinueWith(done =>
            {
                var failure = RestoreFailure(done);
                if (failure is null)
                {
                    state.ClearPending(generation);
                    AnnounceRestartRestore(state, name, prior);
                    return;
                }

                WarnRestore(prior, failure);
            }, TaskScheduler.Default);
            return;
        }

        // Waits up to SetpointRestoreTimeout. A timeout or a failure is only warned about and
        // leaves the restore pending.
        var failureReason = await AwaitSetpointRestoreAsync(restore, SetpointRestoreTimeout);
        if (failureReason is not null)
        {
            WarnRestore(prior, failureReason);
            return;
        }

        state.ClearPending(generation);
        // After a restart, the restart notice replaces the ordinary log line.
        if (AnnounceRestartRestore(state, Name, prior))
        {
            return;
        }

        var restored = $"{Name}: {why}; the camera's setpoint was put back to {target} °C";
        Logger.Info($"NightFront: {restored}.");
        NightFrontActivityLog.Record(TransitKind, "info", restored);
    }

    // Commands the camera back to the prior setpoint and notes the command against the status read
    // before it.
    internal static Task<bool> StartSetpointRestore(ICameraMediator camera, double prior)
    {
        // The status set point is read before the command, so NoteSetpoint can compare the
        // commanded value against it.
        var status = StatusSetPointOrNaN(camera);

        // The command is not tied to the sequence's token, so stopping the sequence does not
        // cancel it.
        var promise = camera.CoolCamera(prior, TimeSpan.Zero, new Progress<ApplicationStatus>(), CancellationToken.None);
        // A mediator that returns no task is treated as a restore that reported false, which
        // RestoreFailure turns into the sensor message.
        if (promise is null)
        {
            promise = Task.FromResult(false);
        }
        NightFrontTransitCooling.NoteSetpoint(camera, prior, DateTime.UtcNow, status);
        return promise;
    }

    // Waits for a setpoint restore up to the timeout; returns why it did not succeed, or null.
    internal static async Task<string> AwaitSetpointRestoreAsync(Task<bool> restore, TimeSpan timeout)
    {
        // Races the restore against a delay without cancelling the restore. A task that is already
        // complete skips the race.
        var timedOut = !restore.IsCompleted && await Task.WhenAny(restore, Task.Delay(timeout)) != restore;
        if (timedOut)
        {
            // Observes a later fault so it does not go unobserved.
            _ = restore.ContinueWith(done => done.Exception, TaskContinuationOptions.OnlyOnFaulted);
            // The timeout is shown in minutes with at most one decimal: 2 minutes gives "2 min"
            // and 90 seconds gives "1.5 min".
            return $"it did not finish within {timeout.TotalMinutes:0.#} min";
        }

        return RestoreFailure(restore);
    }

    // Says once that a setpoint was put back for a transit whose state was carried across a NINA
    // restart; returns whether it said so.
    internal static bool AnnounceRestartRestore(CoolingState state, string name, double prior)
    {
        // The flag is tested and cleared under the state's lock, so only one caller announces the
        // restart restore.
        lock (state)
        {
            if (!state.CarriedAcrossRestart)
            {
                return false;
            }

            state.CarriedAcrossRestart = false;
        }

        var what = $"{name ?? "A transit"}: NINA restarted during this transit tonight; the camera's setpoint was put back to {NightFrontTransitCooling.Format(prior)} °C, as it was before the transit's cool";
        Logger.Info($"NightFront: {what}.");
        NightFrontNotify.Information($"NightFront: {what}.", TransitKind, RestartNoticeLifetime);
        return true;
    }

    /// <summary>
    /// Turns a finished restore task into a reason. A fault gives its base exception's message, a
    /// cancellation gives "it was cancelled", a false result gives the sensor message, and true
    /// gives null for success.
    /// </summary>
    private static string RestoreFailure(Task<bool> done)
    {
        if (done.IsFaulted)
        {
            return done.Exception?.GetBaseException().Message ?? "it failed";
        }

        if (done.IsCanceled)
        {
            return "it was cancelled";
        }

        return done.Result ? null : "NINA reported that the sensor could not reach it";
    }

    private void WarnRestore(double prior, string why) => WarnRestore(Name, prior, why);

    /// <summary>
    /// Every setpoint restore warning goes to both the log and the notice area.
    /// </summary>
    internal static void WarnRestore(string name, double prior, string why)
    {
        var what = $"NightFront: {name}: the camera's setpoint could not be confirmed back at {NightFrontTransitCooling.Format(prior)} °C after the transit ({why}). Check the cooler before the next target.";
        Logger.Warning(what);
        NightFrontNotify.Warning(what, TransitKind);
    }

    /// <summary>The transit container containing <paramref name="item"/>, if any.</summary>
    internal static NightFrontTransitContainer Above(ISequenceItem item)
    {
        // Walks up through the parents, starting above the item itself. It returns null for a null
        // item or when no transit container is above it.
        ISequenceContainer current = item?.Parent;
        while (current is not null and not NightFrontTransitContainer)
        {
            current = current.Parent;
        }

        return current as NightFrontTransitContainer;
    }

    /// <summary>What the container says it is doing.</summary>
    public string Describe()
    {
        // Without a window end this is just the name. Otherwise the end is shown as hours and
        // minutes UTC, for example "Transit A until 23:40 UTC".
        if (WindowEndUtc is not DateTime end)
        {
            return Name;
        }

        return $"{Name} until {NightFrontUtc.AsUtc(end):HH:mm} UTC";
    }

    public override async Task Execute(IProgress<ApplicationStatus> progress, CancellationToken token)
    {
        // Counts the running transits for AnyRunning.
        lock (RunStartLock)
        {
            Interlocked.Increment(ref runningTransits);
        }

        // The finally block decrements even when the run throws or is cancelled, so AnyRunning
        // does not stay true after a failed transit.
        try
        {
            await ExecuteCounted(progress, token);
        }
        finally
        {
            Interlocked.Decrement(ref runningTransits);
        }
    }

    private async Task ExecuteCounted(IProgress<ApplicationStatus> progress, CancellationToken token)
    {
        // One clock reading is used for all the start checks, so they judge against the same
        // moment.
        var now = UtcNow();
        var state = NightFor(now);

        // The window-end notice is given once per night, and only when the container was never
        // reached tonight. A container that did run is skipped silently after its window.
        if (WindowEndUtc is DateTime end && now >= NightFrontUtc.AsUtc(end))
        {
            bool say;
            lock (state)
            {
                // For example, the first arrival after the window end with Reached false logs the
                // skip, while a second arrival in the same night does not.
                say = !state.Reached && !state.WindowEndedSaid;
                state.WindowEndedSaid = true;
            }

            if (say)
            {
                var skipped = $"{Name}: the transit window ended at {NightFrontUtc.AsUtc(end):HH:mm} UTC before its container was reached, so it was skipped";
                Logger.Info($"NightFront: {skipped}.");
                NightFrontActivityLog.Record(TransitKind, "info", skipped);
            }

            SkipCreatedItems();
            return;
        }

        // Reached is set after the window check, so a later pass that finds the window ended does
        // not claim the transit was never reached.
        state.Reached = true;

        // A transit that ended early tonight is not run again; said once per night.
        if (state.EndedEarly is string earlyWhy)
        {
            // The notice is once per night and state, and every pass still skips its unrun items.
            bool say;
            lock (state)
            {
                say = !state.StandAsideSaid;
                state.StandAsideSaid = true;
            }

            if (say)
            {
                var standAside = WindowEndUtc is DateTime windowEnd
                    ? $"{Name}: the transit ended early tonight ({earlyWhy}), so it is not run again before its window ends at {NightFrontUtc.AsUtc(windowEnd):HH:mm} UTC"
                    : $"{Name}: the transit ended early tonight ({earlyWhy}), so it is not run again";
                Logger.Info($"NightFront: {standAside}.");
                NightFrontActivityLog.Record(TransitKind, "info", standAside);
            }

            SkipCreatedItems();
            return;
        }

        // The missing-hooks warning comes only after the skip checks, so a skipped transit does
        // not warn.
        WarnMissingHooksOnce();

        // Once the window has opened, the opening wait is skipped.
        if (WindowStartUtc is DateTime start && now >= NightFrontUtc.AsUtc(start) && waitItem is { Status: SequenceEntityStatus.CREATED })
        {
            // Only an unrun wait is skipped. A wait that is already running is left alone.
            waitItem.Skip();
            Logger.Info($"NightFront: {Name}: the transit window opened at {NightFrontUtc.AsUtc(start):HH:mm} UTC; not waiting.");
        }

        // Cleared so that a position recorded by an earlier run is never used to return the
        // focuser after this one.
        RecordedFocuserPosition = null;

        var prepareRejection = PrepareCooling();
        if (prepareRejection is not null)
        {
            var message = $"{Name}: the transit is left out: {prepareRejection}";
            // For a shared state the rejection is warned once per state. Without a cooling state
            // it is warned on every run.
            if (cooling?.LeftOutWarned is not true)
            {
                if (cooling is not null)
                {
                    cooling.LeftOutWarned = true;
                }

                Logger.Warning($"NightFront: {message}.");
                NightFrontNotify.Warning($"NightFront: {message}.", TransitKind);
            }
            else
            {
                Logger.Info($"NightFront: {message} (said already tonight).");
            }

            SkipCreatedItems();
            return;
        }

        // The start autofocus is judged before the triggers are paused, so a transit reached
        // inside its autofocus hold skips it at once.
        SkipStartAutofocusIfTooLate(now);

        Exception runFailure = null;
        try
        {
            // PauseTriggers is inside the try so that its failure is also captured and the restore
            // and resume steps still run.
            PauseTriggers();
            await base.Execute(progress, token);
        }
        catch (Exception failure)
        {
            // The failure is kept rather than thrown, so the focus return, trigger resume and
            // setpoint restore all run first. It is rethrown at the end with its original stack.
            runFailure = failure;
        }

        // A failed step in a child container marks the transit as ended early for the night, so
        // later passes stand aside.
        var endedEarly = TransitSetEndedEarly();
        if (endedEarly is not null)
        {
            state.SetEndedEarly(endedEarly);
        }

        // The focuser is returned before the triggers are released, and the setpoint restore
        // follows both.
        await RestoreFocusAsync("the transit container ended");
        ResumeTriggers();

        // A cancelled sequence starts the restore without waiting for the sensor.
        await RestoreSetpointAsync("the transit container ended", !token.IsCancellationRequested);

        // Puts the plan's amounts back on the items that the handlers rewrote during the run, so
        // the next run and a save both start from the plan.
        if (restoreItem is not null && exportedRestoreSteps is int planSteps)
        {
            restoreItem.RelativePosition = planSteps;
        }

        if (restoreSetpointItem is not null && exportedRestoreTemperature is double planTemp)
        {
            restoreSetpointItem.Temperature = planTemp;
        }

        if (runFailure is not null)
        {
            ExceptionDispatchInfo.Capture(runFailure).Throw();
        }
    }

    /// <summary>
    /// Skips every direct item still CREATED. Items that already ran keep their status.
    /// </summary>
    private void SkipCreatedItems()
    {
        foreach (var item in GetItemsSnapshot())
        {
            if (item.Status == SequenceEntityStatus.CREATED)
            {
                item.Skip();
            }
        }
    }

    /// <summary>
    /// Runs as the defocus item starts, and records the focuser position that RestoreFocusAsync
    /// later returns to.
    /// </summary>
    private void OnDefocusChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(ISequenceItem.Status) || defocusItem is null)
        {
            return;
        }

        if (defocusItem.Status != SequenceEntityStatus.RUNNING)
        {
            return;
        }

        int? position = ReadPosition();
        if (position is int recorded)
        {
            RecordedFocuserPosition = recorded;
            Logger.Info($"NightFront: {Name}: recorded focuser position {recorded} before the transit defocus.");
            return;
        }

        // Without a recorded position, RestoreFocusAsync falls back to FallbackRestoreAsync.
        Logger.Warning($"NightFront: {Name}: the focuser position could not be read before the defocus; after the window it will be moved back by the plan's own relative step instead.");
    }

    /// <summary>
    /// As the plan's restore item starts, its relative amount is rewritten so it lands on the
    /// recorded position.
    /// </summary>
    private void OnRestoreChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(ISequenceItem.Status) || restoreItem?.Status != SequenceEntityStatus.RUNNING)
        {
            return;
        }

        // For example, recorded 12000 and current 12500 give a move of -500. Without both
        // positions, a finished defocus uses the plan amount; otherwise the move is 0.
        restoreItem.RelativePosition = RestoreSteps(RecordedFocuserPosition, ReadPosition(), defocusItem?.Status == SequenceEntityStatus.FINISHED, exportedRestoreSteps ?? restoreItem.RelativePosition);
    }

    // The move back is the recorded position minus the current one; without both, the plan's
    // exported amount when the defocus finished, else nothing.
    internal static int RestoreSteps(int? recorded, int? current, bool defocusFinished, int exportedSteps) => recorded is int r && current is int c
        ? r - c
        : defocusFinished ? exportedSteps : 0;

    // The relative move back when no position was recorded: only after a finished defocus and while
    // the restore item has not run (or was skipped); the negated defocus amount when there is no
    // restore item, else the plan's exported amount. Zero is nothing to undo.
    internal static int? FallbackRestoreSteps(SequenceEntityStatus? defocusStatus, int? defocusSteps, SequenceEntityStatus? restoreStatus, int? exportedRestoreSteps)
    {
        // For example, a finished defocus of +800 with no restore item gives -800. A CREATED or
        // SKIPPED restore item gives the plan's amount. A restore item that already ran or is
        // running gives null.
        if (defocusStatus != SequenceEntityStatus.FINISHED)
        {
            return null;
        }

        if (restoreStatus is not null and not SequenceEntityStatus.CREATED and not SequenceEntityStatus.SKIPPED)
        {
            return null;
        }

        // The negation keeps null, so a null defocus amount yields null.
        int? steps = restoreStatus is null ? -defocusSteps : exportedRestoreSteps;
        return steps is null or 0 ? null : steps;
    }

    /// <summary>
    /// Returns null when there is no mediator, the focuser is disconnected, or the read throws.
    /// </summary>
    private int? ReadPosition()
    {
        try
        {
            var info = focuserMediator?.GetInfo();
            return info is null || !info.Connected ? null : info.Position;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns the focuser to the absolute position recorded at the defocus, or falls back to a
    /// relative move. Failures only warn and are never thrown to Execute.
    /// </summary>
    internal async Task RestoreFocusAsync(string why)
    {
        if (RecordedFocuserPosition is not int recorded)
        {
            await FallbackRestoreAsync(why);
            return;
        }

        int? current = ReadPosition();
        // An equal position needs no move. A null current never equals the recorded position, so
        // it reaches the not-connected branch.
        if (current == recorded)
        {
            return;
        }

        if (current is null)
        {
            Logger.Warning($"NightFront: {Name}: {why} with the focuser not connected — it could not be returned to {recorded}.");
            return;
        }

        try
        {
            // The move is bounded by RestoreTimeout and is not tied to the sequence's token.
            using var timeout = new CancellationTokenSource(RestoreTimeout);
            await focuserMediator.MoveFocuser(recorded, timeout.Token);
            var restored = $"{Name}: {why}; the focuser was returned to {recorded} (it was at {current})";
            Logger.Info($"NightFront: {restored}.");
            NightFrontActivityLog.Record(TransitKind, "info", restored);
        }
        catch (Exception e)
        {
            // A failed or timed-out move only produces a notice; the run's own failure, if any, is
            // still rethrown by Execute.
            NightFrontNotify.Warning($"NightFront: {Name}: the focuser could not be returned to {recorded} after the transit ({e.Message}). Check focus before the next target.", TransitKind);
        }
    }

    private async Task FallbackRestoreAsync(string why)
    {
        // No move is made when FallbackRestoreSteps returns null or when there is no focuser
        // mediator.
        int? move = FallbackRestoreSteps(defocusItem?.Status, defocusItem?.RelativePosition, restoreItem?.Status, exportedRestoreSteps);
        if (move is null || focuserMediator is null)
        {
            return;
        }

        try
        {
            using var timeout = new CancellationTokenSource(RestoreTimeout);
            await focuserMediator.MoveFocuserRelative(move.Value, timeout.Token);
            var restored = $"{Name}: {why}; no focuser position was recorded before the defocus, so the focuser was moved back by the plan's {move.Value} steps";
            Logger.Info($"NightFront: {restored}.");
            NightFrontActivityLog.Record(TransitKind, "info", restored);
        }
        catch (Exception e)
        {
            NightFrontNotify.Warning($"NightFront: {Name}: the focuser could not be moved back by {move.Value} steps after the transit ({e.Message}). Check focus before the next target.", TransitKind);
        }
    }

    // Autofocus, dither and center-after-drift triggers are paused during the transit.
    internal static bool IsPausedDuringTransit(ISequenceTrigger trigger) => IsPausedTypeName(trigger?.GetType().FullName);

    /// <summary>
    /// Matches any type in NINA's autofocus trigger namespace, any type whose full name starts with
    /// the guider Dither prefix, and exactly the center-after-drift trigger. A null name matches
    /// nothing.
    /// </summary>
    internal static bool IsPausedTypeName(string fullName) => IsAutofocusTypeName(fullName) || (fullName ?? string.Empty).StartsWith("NINA.Sequencer.Trigger.Guider.Dither", StringComparison.Ordinal) || fullName == "NINA.Sequencer.Trigger.Platesolving.CenterAfterDriftTrigger";

    internal static bool IsAutofocusTypeName(string fullName)
    {
        // Matching is ordinal on the namespace prefix, so a trigger type from another namespace is
        // not treated as autofocus.
        return (fullName ?? string.Empty).StartsWith("NINA.Sequencer.Trigger.Autofocus.", StringComparison.Ordinal);
    }

    // With a hooked defocus item the transit counts as defocused; without one, when any top-level
    // item is a relative focuser move.
    internal bool Defocused
    {
        // A hooked defocus item always counts as defocused. Without one, any top-level relative
        // focuser move counts, whatever its amount.
        get
        {
            if (defocusItem is null)
            {
                return GetItemsSnapshot().Any(i => i is MoveFocuserRelative);
            }

            return true;
        }
    }

    /// <summary>
    /// The span is half-open: from ingress, inclusive, to egress, exclusive. It is false whenever
    /// either time is missing.
    /// </summary>
    internal bool InProtectedSpan(DateTime nowUtc) => IngressEarliestUtc is DateTime s && EgressLatestUtc is DateTime e && nowUtc >= NightFrontUtc.AsUtc(s) && nowUtc < NightFrontUtc.AsUtc(e);

    // The autofocus hold runs from the lead before ingress until egress.
    internal bool InAutofocusHold(DateTime nowUtc) => IngressEarliestUtc is DateTime s && EgressLatestUtc is DateTime e && nowUtc >= NightFrontUtc.AsUtc(s) - AutofocusLead && nowUtc < NightFrontUtc.AsUtc(e);

    /// <summary>
    /// The start autofocus is too late whenever the autofocus hold applies. For example, with
    /// ingress at 22:00 and a 10-minute lead, that is from 21:50 until egress.
    /// </summary>
    internal bool StartAutofocusTooLate(DateTime nowUtc) => InAutofocusHold(nowUtc);

    /// <summary>
    /// Skips an unrun start autofocus inside the hold. A running one is cancelled only when
    /// atItsStart says this call came from its own status change.
    /// </summary>
    internal void SkipStartAutofocusIfTooLate(DateTime nowUtc, bool atItsStart = false)
    {
        var autofocus = autofocusItem;
        if (autofocus is null || !StartAutofocusTooLate(nowUtc))
        {
            return;
        }

        // A running autofocus is only cancelled as it starts.
        var status = autofocus.Status;
        // Items already finished, failed or skipped are left alone. So is a running autofocus
        // unless this call came from its own start.
        if (status is not SequenceEntityStatus.CREATED and not SequenceEntityStatus.RUNNING || (status == SequenceEntityStatus.RUNNING && !atItsStart))
        {
            return;
        }

        autofocus.Skip();
        var action = status == SequenceEntityStatus.RUNNING ? "cancelled as it starts" : "skipped";
        var what = InProtectedSpan(nowUtc)
            ? $"{Name}: the transit is already between ingress and egress, so its start autofocus is {action}"
            : $"{Name}: its start autofocus could not finish before ingress (no autofocus starts after {NightFrontUtc.AsUtc(IngressEarliestUtc.Value) - AutofocusLead:HH:mm} UTC), so it is {action}";
        Logger.Info($"NightFront: {what}.");
        NightFrontActivityLog.Record(TransitKind, "info", what);
    }

    /// <summary>
    /// Uses the live Defocused value, while JudgeAutofocusPause uses the value captured at the
    /// pause.
    /// </summary>
    internal string AutofocusPauseReason(DateTime nowUtc)
    {
        return AutofocusPauseReason(nowUtc, Defocused);
    }

    // Why the autofocus triggers are held right now, or null when they may run.
    private string AutofocusPauseReason(DateTime nowUtc, bool defocused)
    {
        // Reasons are checked in a fixed order: defocused, no ingress or egress, start autofocus
        // not yet run, then the time spans. Null means the triggers may run.
        if (defocused)
        {
            return "the transit is defocused";
        }

        if (IngressEarliestUtc is null || EgressLatestUtc is null)
        {
            return "the plan states no ingress and egress for it";
        }

        // The triggers are held while the start autofocus is still CREATED or RUNNING.
        if (autofocusItem is { Status: SequenceEntityStatus.CREATED or SequenceEntityStatus.RUNNING })
        {
            return "until its start autofocus has run";
        }

        // Between ingress and egress the protected-span reason wins. The lead before ingress gets
        // the hold reason.
        return InProtectedSpan(nowUtc) ? "between ingress and egress"
            : InAutofocusHold(nowUtc) ? "until after egress, so none runs into the transit"
            : null;
    }

    /// <summary>
    /// Collects the triggers of this container and every ancestor and takes over the paused kinds.
    /// It then subscribes to the items and triggers below so the autofocus hold is re-judged as the
    /// run proceeds.
    /// </summary>
    internal void PauseTriggers()
    {
        var defocused = Defocused;
        var triggers = new List<ISequenceTrigger>();
        ISequenceContainer current = this;
        // Walks up from this container to the root, adding each triggerable level's triggers.
        while (current is not null)
        {
            if (current is ITriggerable triggerable)
            {
                triggers.AddRange(triggerable.GetTriggersSnapshot() ?? Enumerable.Empty<ISequenceTrigger>());
            }

            current = current.Parent;
        }

        // Lists every item at every depth below this container, including nested containers, for
        // status watching.
        var below = ItemsBelow();
        // The triggers of this container's ancestors and of the items below it, each watched once.
        var watchTriggers = triggers.Concat(below.OfType<ITriggerable>().SelectMany(t => t.GetTriggersSnapshot() ?? Enumerable.Empty<ISequenceTrigger>())).OfType<INotifyPropertyChanged>().Distinct<INotifyPropertyChanged>(ReferenceEqualityComparer.Instance).ToList();

        lock (pauseLock)
        {
            runDefocused = defocused;
            foreach (var trigger in triggers)
            {
                // Skips triggers of other kinds, triggers already disabled by the user, and
                // triggers already taken over in this run.
                if (!IsPausedDuringTransit(trigger) || trigger.Status == SequenceEntityStatus.DISABLED || paused.Any(p => ReferenceEquals(p.Trigger, trigger)))
                {
                    continue;
                }

                var entry = new PausedTrigger { Trigger = trigger, Autofocus = IsAutofocusTypeName(trigger.GetType().FullName) };
                paused.Add(entry);

                // Autofocus triggers are held by JudgeAutofocusPause; the others for the whole run.
                if (!entry.Autofocus)
                {
                    // Dither and center-after-drift triggers are disabled for the whole run.
                    // Autofocus entries start released and are judged just below.
                    Hold(entry);
                }
            }

            var plain = paused.Where(p => !p.Autofocus).ToList();
            if (plain.Count > 0)
            {
                var what = $"{Name}: paused {string.Join(", ", plain.Select(p => p.Trigger.Name ?? p.Trigger.GetType().Name))} for the transit";
                Logger.Info($"NightFront: {what}.");
                NightFrontActivityLog.Record(TransitKind, "info", what);
            }

            // Resets the announcement state, so each run judges and announces the autofocus hold
            // afresh.
            autofocusGateJudged = false;
            autofocusHeldFor = null;

            // This call takes pauseLock again on the same thread, which C#'s Monitor-based lock
            // allows.
            JudgeAutofocusPause(UtcNow());

            foreach (var watchable in below)
            {
                watchable.PropertyChanged += OnWatchedItemChanged;
                watched.Add(watchable);
            }

            // Clears any running marks left from an earlier run before the new trigger
            // subscriptions start.
            runningTriggers.Clear();

            foreach (var trigger in watchTriggers)
            {
                trigger.PropertyChanged += OnWatchedTriggerChanged;
                watchedTriggers.Add(trigger);
            }
        }
    }

    // Holds or releases the paused autofocus triggers by the current pause reason, and says so when
    // the judgement changes.
    internal void JudgeAutofocusPause(DateTime nowUtc)
    {
        // Does nothing without paused autofocus entries, so a transit whose ancestors have no
        // autofocus triggers never logs a hold.
        lock (pauseLock)
        {
            var autofocuses = paused.Where(p => p.Autofocus).ToList();
            if (autofocuses.Count == 0)
            {
                return;
            }

            var reason = AutofocusPauseReason(nowUtc, runDefocused);
            foreach (var entry in autofocuses)
            {
                // A hold goes only to entries that are released and not disabled. Release touches
                // only held entries, so repeated judgements do not change statuses.
                if (reason is not null && !entry.Held)
                {
                    // A disabled autofocus needs no hold.
                    if (entry.Trigger.Status != SequenceEntityStatus.DISABLED)
                    {
                        Hold(entry);
                    }
                }
                else if (reason is null && entry.Held)
                {
                    Release(entry);
                }
            }

            // Only a change between held and released is announced. Moving from one hold reason to
            // another, such as from the lead hold to the protected span, is not logged.
            if (autofocusGateJudged && (reason is null) == (autofocusHeldFor is null))
            {
                return;
            }

            bool first = !autofocusGateJudged;
            autofocusGateJudged = true;
            autofocusHeldFor = reason;
            // A first judgement that releases is not announced, since nothing was held before.
            if (first && reason is null)
            {
                return;
            }

            var names = string.Join(", ", autofocuses.Select(p => p.Trigger.Name ?? p.Trigger.GetType().Name));
            var what = reason is not null
                ? $"{Name}: paused {names} ({reason})"
                : $"{Name}: {names} may run again (outside ingress to egress)";
            Logger.Info($"NightFront: {what}.");
            NightFrontActivityLog.Record(TransitKind, "info", what);
        }
    }

    /// <summary>
    /// Saves the trigger's status before disabling it, so Release can put it back.
    /// </summary>
    private static void Hold(PausedTrigger entry)
    {
        entry.Prior = entry.Trigger.Status;
        entry.Trigger.Status = SequenceEntityStatus.DISABLED;
        entry.Held = true;
    }

    /// <summary>
    /// Restores only a trigger that is still DISABLED. A status someone else changed during the
    /// hold is kept.
    /// </summary>
    private static void Release(PausedTrigger entry)
    {
        if (entry.Trigger.Status == SequenceEntityStatus.DISABLED)
        {
            entry.Trigger.Status = entry.Prior;
        }

        entry.Held = false;
    }

    /// <summary>
    /// Walks depth-first through nested containers. It adds each container before its own items and
    /// skips null snapshots.
    /// </summary>
    private List<INotifyPropertyChanged> ItemsBelow()
    {
        var found = new List<INotifyPropertyChanged>();
        void Walk(ISequenceContainer container)
        {
            foreach (var item in container.GetItemsSnapshot() ?? Enumerable.Empty<ISequenceItem>())
            {
                if (item is INotifyPropertyChanged watchable)
                {
                    found.Add(watchable);
                }

                if (item is ISequenceContainer nested)
                {
                    Walk(nested);
                }
            }
        }

        Walk(this);
        return found;
    }

    /// <summary>
    /// Any status change below re-judges the start autofocus and the hold. Errors are logged rather
    /// than thrown into the item that raised the event.
    /// </summary>
    private void OnWatchedItemChanged(object sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(ISequenceItem.Status))
        {
            return;
        }

        try
        {
            var now = UtcNow();
            // atItsStart is true only for the hooked autofocus item's own change, which lets a
            // just-started autofocus be cancelled.
            SkipStartAutofocusIfTooLate(now, sender is not null && ReferenceEquals(sender, autofocusItem));
            JudgeAutofocusPause(now);
        }
        catch (Exception ex)
        {
            Logger.Error($"NightFront: {Name}: judging the transit's autofocus failed: {ex}");
        }
    }

    // Re-judges the autofocus pause when a watched trigger finishes a run.
    private void OnWatchedTriggerChanged(object sender, PropertyChangedEventArgs e)
    {
        // Only Status changes of real triggers count.
        if (e.PropertyName != "Status" || sender is not ISequenceTrigger trigger)
        {
            return;
        }

        try
        {
            var status = trigger.Status;
            lock (pauseLock)
            {
                // A trigger going RUNNING is only noted here. Judging waits until that run ends.
                if (status == SequenceEntityStatus.RUNNING)
                {
                    runningTriggers.Add(trigger);
                    return;
                }

                // A change to DISABLED, including one made by Hold, is ignored. So is any change
                // from a trigger not seen running.
                if (status == SequenceEntityStatus.DISABLED || !runningTriggers.Remove(trigger))
                {
                    return;
                }
            }

            var now = UtcNow();
            SkipStartAutofocusIfTooLate(now);

            JudgeAutofocusPause(now);
        }
        catch (Exception ex)
        {
            Logger.Error($"NightFront: {Name}: judging the transit's autofocus after a trigger failed: {ex}");
        }
    }

    /// <summary>
    /// Unsubscribes every handler added by PauseTriggers and releases every held trigger. It also
    /// empties all run bookkeeping, so the next PauseTriggers starts clean.
    /// </summary>
    internal void ResumeTriggers()
    {
        lock (pauseLock)
        {
            foreach (var watchable in watched)
            {
                watchable.PropertyChanged -= OnWatchedItemChanged;
            }

            watched.Clear();
            foreach (var watchable in watchedTriggers)
            {
                watchable.PropertyChanged -= OnWatchedTriggerChanged;
            }

            watchedTriggers.Clear();
            runningTriggers.Clear();

            // The resume message is logged only when something was actually held.
            var anyHeld = paused.Any(p => p.Held);
            foreach (var entry in paused.Where(p => p.Held))
            {
                Release(entry);
            }

            if (anyHeld)
            {
                Logger.Info($"NightFront: {Name}: resumed the triggers paused for the transit.");
            }

            // Entries for autofocus triggers that were never held are dropped too.
            paused.Clear();
        }
    }

    /// <summary>
    /// Copies the transit's settings and clock and clones each condition, item and trigger in
    /// order. It then reattaches the hooks by the original indices, which point at the copies
    /// because the order is the same.
    /// </summary>
    public override object Clone()
    {
        var clone = new NightFrontTransitContainer(profileService, nighttimeCalculator, framingAssistantVM, applicationMediator, planetariumFactory, cameraMediator, filterWheelMediator, focuserMediator)
        {
            Icon = Icon,
            Name = Name,
            Category = Category,
            Description = Description,
            ReservationId = ReservationId,
            ReservationKind = ReservationKind,
            WindowStartUtc = WindowStartUtc,
            WindowEndUtc = WindowEndUtc,
            NightEndUtc = NightEndUtc,
            IngressEarliestUtc = IngressEarliestUtc,
            EgressLatestUtc = EgressLatestUtc,
            AutofocusLeadSeconds = AutofocusLeadSeconds,
            UtcNow = UtcNow
        };

        // Only the target's name, coordinates and position angle are copied, onto the target the
        // new container already has.
        if (Target is not null)
        {
            clone.Target.TargetName = Target.TargetName;
            clone.Target.InputCoordinates = Target.InputCoordinates?.Clone();
            clone.Target.PositionAngle = Target.PositionAngle;
        }

        foreach (var condition in GetConditionsSnapshot())
        {
            clone.Add((ISequenceCondition)condition.Clone());
        }

        foreach (var item in GetItemsSnapshot())
        {
            clone.Add((ISequenceItem)item.Clone());
        }

        foreach (var trigger in GetTriggersSnapshot())
        {
            clone.Add((ISequenceTrigger)trigger.Clone());
        }

        // The clone's plan amounts and temperature are taken from the exported values, not from
        // the items' current values.
        clone.ReattachHooks(new HookSlots(IndexOfItem(waitItem), IndexOfItem(defocusItem), IndexOfItem(restoreItem), IndexOfItem(coolItem), IndexOfItem(restoreSetpointItem), IndexOfItem(autofocusItem)), exportedRestoreSteps, exportedRestoreTemperature);
        // A missing-hooks report from the original overrides the clone's own result. The clone's
        // warned flag stays reset, so it warns again on its first run.
        if (MissingHooks is not null)
        {
            clone.MissingHooks = MissingHooks;
        }

        return clone;
    }

    /// <summary>
    /// Bookkeeping for one taken-over trigger: whether it is autofocus, whether it is currently
    /// held, and the status to restore on release.
    /// </summary>
    private sealed class PausedTrigger
    {
        public ISequenceTrigger Trigger;
        public bool Autofocus;
        public bool Held;
        public SequenceEntityStatus Prior;
    }

    /// <summary>
    /// The clock used for every time check in the container. Clone copies it to the new instance.
    /// </summary>
    internal Func<DateTime> UtcNow { get; set; } = static () => DateTime.UtcNow;

    /// <summary>
    /// Cooling state shared by all runs of one transit on one night. Field changes are guarded by
    /// locking the instance, and a locked decision is saved to the night store.
    /// </summary>
    internal sealed class CoolingState : StampedState
    {
        public NightFrontTransitCooling.Decision Decision;
        public string Name;
        public DateTime? WindowEndUtc;
        public double? DarkSetTemperatureC;
        public bool CarriedAcrossRestart;
        /// <summary>
        /// Set by the first cool start of the night. Once locked, the decision and restore target
        /// are no longer replaced.
        /// </summary>
        public bool Locked;

        // A cool has started and its setpoint has not been put back yet.
        public volatile bool RestorePending;

        // Incremented by every cool start; a restore clears the pending mark only for the generation
        // it began at.
        public int Generation;

        /// <summary>
        /// Not saved by Persist, so after a restart the left-out warning is given again.
        /// </summary>
        public bool LeftOutWarned;

        public CoolingState(DateTime? createdRealUtc = null) : base(createdRealUtc)
        {
        }

        /// <summary>
        /// Each cool start advances the generation and saves the state, so a restore begun before
        /// this start cannot clear its pending mark.
        /// </summary>
        public void CoolStarted()
        {
            lock (this)
            {
                Generation++;
                RestorePending = true;
                Persist();
            }
        }

        /// <summary>
        /// Clears the pending mark whatever the generation. It saves only when the mark was
        /// actually set.
        /// </summary>
        public void MarkRestored()
        {
            lock (this)
            {
                if (RestorePending)
                {
                    RestorePending = false;
                    Persist();
                }
            }
        }

        public int CurrentGeneration()
        {
            lock (this)
            {
                return Generation;
            }
        }

        /// <summary>
        /// Clears the mark only when no cool has started since the restore captured its generation.
        /// </summary>
        public void ClearPending(int generation)
        {
            lock (this)
            {
                if (Generation == generation && RestorePending)
                {
                    RestorePending = false;
                    Persist();
                }
            }
        }

        // Saves a locked decision of a container that has a reservation id.
        public void Persist()
        {
            // Only a locked state with a reservation id is saved. Local states and unlocked
            // decisions stay in memory.
            if (string.IsNullOrEmpty(ReservationId) || !Locked)
            {
                return;
            }

            var entry = KeyEntry();
            entry.Name = Name;
            entry.WindowEndUtc = WindowEndUtc;
            entry.DarkSetTemperatureC = DarkSetTemperatureC;
            entry.Locked = Locked;
            entry.AlreadyThere = Decision?.AlreadyThere ?? false;
            entry.RestoreTo = Decision?.RestoreTo;
            entry.NoRestoreReason = Decision?.NoRestoreReason;
            entry.RestorePending = RestorePending;
            entry.Generation = Generation;
            NightFrontTransitNightStore.SaveCooling(entry);
        }

        // Loads the saved state of this transit and night; a locked decision whose restore is still
        // pending is marked as carried across a restart.
        public static CoolingState Hydrate(string profile, string reservationId, DateTime night)
        {
            // Loads any saved entry for this profile, reservation and night key. A missing entry
            // gives a fresh, unlocked state stamped now.
            var existing = NightFrontTransitNightStore.Load(profile, reservationId, NightFrontTransitNightStore.NightKey(night), DateTime.UtcNow);
            var state = new CoolingState(existing?.CreatedRealUtc)
            {
                ReservationId = reservationId,
                Night = night,
                ProfileId = profile
            };
            if (existing is { HasCooling: true, Locked: true })
            {
                state.Locked = true;
                state.Decision = new NightFrontTransitCooling.Decision { AlreadyThere = existing.AlreadyThere, RestoreTo = existing.RestoreTo, NoRestoreReason = existing.NoRestoreReason };
                state.RestorePending = existing.RestorePending;
                state.Generation = existing.Generation;
                state.Name = existing.Name;
                state.WindowEndUtc = existing.WindowEndUtc;
                state.DarkSetTemperatureC = existing.DarkSetTemperatureC;
                // The restart flag is set only when a restore was pending and had a target. This
                // is what lets AnnounceRestartRestore report that NINA restarted during the
                // transit.
                state.CarriedAcrossRestart = existing.RestorePending && existing.RestoreTo.HasValue;
            }

            return state;
        }
    }

    /// <summary>
    /// Night-level state for one transit. Only EndedEarly is loaded from and saved to the store;
    /// the reached and notice flags live in memory only.
    /// </summary>
    internal sealed class NightState : StampedState
    {
        public volatile string EndedEarly;
        public volatile bool Reached;
        public bool WindowEndedSaid;
        public bool StandAsideSaid;

        public NightState(DateTime? createdRealUtc = null) : base(createdRealUtc)
        {
        }

        /// <summary>
        /// Only EndedEarly is carried over from a saved entry. The creation stamp comes from the
        /// entry when there is one.
        /// </summary>
        public static NightState Hydrate(string profile, string reservationId, DateTime night)
        {
            var existing = NightFrontTransitNightStore.Load(profile, reservationId, NightFrontTransitNightStore.NightKey(night), DateTime.UtcNow);
            return new NightState(existing?.CreatedRealUtc)
            {
                ReservationId = reservationId,
                Night = night,
                ProfileId = profile,
                EndedEarly = existing?.EndedEarly
            };
        }

        // Records why the transit ended early; saved when the container has a reservation id.
        public void SetEndedEarly(string why)
        {
            // The in-memory value is set even without a reservation id, so a local state still
            // stands aside for the rest of its night.
            EndedEarly = why;
            if (!string.IsNullOrEmpty(ReservationId))
            {
                var entry = KeyEntry();
                entry.EndedEarly = why;
                NightFrontTransitNightStore.SaveEndedEarly(entry);
            }
        }
    }

    /// <summary>
    /// The base of both shared states. Its creation stamp drives SharedState's three-day expiry,
    /// and its key fields build store entries.
    /// </summary>
    internal abstract class StampedState
    {
        public readonly DateTime CreatedRealUtc;
        public string ReservationId;
        public DateTime Night;
        public string ProfileId;

        /// <summary>
        /// A hydrated state keeps the store's creation time, so its age counts from when the entry
        /// was first created, not from when it was loaded.
        /// </summary>
        protected StampedState(DateTime? createdRealUtc) => CreatedRealUtc = createdRealUtc ?? DateTime.UtcNow;

        /// <summary>
        /// Builds a store entry holding only the key fields and creation stamp. Persist and
        /// SetEndedEarly fill in the rest.
        /// </summary>
        internal NightFrontTransitNightStore.Entry KeyEntry()
        {
            return new NightFrontTransitNightStore.Entry
            {
                ProfileId = ProfileId,
                ReservationId = ReservationId,
                Night = NightFrontTransitNightStore.NightKey(Night),
                CreatedRealUtc = CreatedRealUtc
            };
        }
    }

    // The positions of the hooked items among the container's top-level items.
    internal readonly record struct HookSlots(int? Wait, int? Defocus, int? Restore, int? Cool, int? RestoreSetpoint, int? Autofocus = null);

    /// <summary>
    /// One camera reading as ReadCooler reports it. SetPoint is NaN whenever the camera could not
    /// be read.
    /// </summary>
    internal readonly record struct CoolerRead(bool? Connected, bool CannotSet, bool? CoolerOn, double SetPoint, string Source);
}
