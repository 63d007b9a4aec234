/*
 * A Run walks the parsed plan depth first. Item picks a builder by the short name of each node's
 * $type, Fill adds a container's children, conditions and triggers, and Built makes any other type
 * through NightFrontForeignTypes and fills its properties with Populate. The Run holds the state
 * of one import: target ids, moving-target lines, the no-wheel filter name and the default readout
 * mode, which is resolved lazily. Import copies that state onto the public properties only after
 * the whole tree is built. The services map is filled once in the constructor and serves both
 * NINA's own items and foreign importing constructors.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NINA.Astrometry;
using NINA.Astrometry.Interfaces;
using NINA.Core.Model.Equipment;
using NINA.Core.Utility.WindowService;
using NINA.Equipment.Interfaces;
using NINA.Equipment.Interfaces.Mediator;
using NINA.PlateSolving.Interfaces;
using NINA.Profile.Interfaces;
using NINA.Sequencer.Conditions;
using NINA.Sequencer.Container;
using NINA.Sequencer.SequenceItem;
using NINA.Sequencer.SequenceItem.Autofocus;
using NINA.Sequencer.SequenceItem.Camera;
using NINA.Sequencer.SequenceItem.FilterWheel;
using NINA.Sequencer.SequenceItem.Focuser;
using NINA.Sequencer.SequenceItem.Guider;
using NINA.Sequencer.SequenceItem.Imaging;
using NINA.Sequencer.SequenceItem.Platesolving;
using NINA.Sequencer.SequenceItem.Telescope;
using NINA.Sequencer.SequenceItem.Utility;
using NINA.Sequencer.Trigger;
using NINA.Sequencer.Utility.DateTimeProvider;
using NINA.WPF.Base.Interfaces;
using NINA.WPF.Base.Interfaces.Mediator;
using NINA.WPF.Base.Interfaces.ViewModel;
using RenvaLix.NINA.Nightfront.Sequencer;

namespace RenvaLix.NINA.Nightfront.Import {
    /// <summary>
    /// Turns a NightFront plan (NINA's sequence JSON) into NINA sequence items, with NightFront's
    /// conversions on the way.
    /// <para>
    /// The document is a container node; its <c>Items</c> are what the import returns. A target
    /// container at the root (as a reserved transit is written) is itself the one item returned.
    /// Every node names its type in <c>$type</c> ("full type name, assembly"); <c>Items</c>,
    /// <c>Conditions</c> and <c>Triggers</c> are arrays, or NINA's <c>{"$values": [...]}</c>. NINA's own
    /// containers, instructions and conditions are built here from their usual keys; any other type
    /// (NightFront's own, or another plug-in's) is built through its importing constructor from this
    /// importer's services, then filled from its keys.
    /// </para>
    /// <para>
    /// The conversions: a TimeCondition with <c>NightFrontUntilUtc</c> becomes a
    /// <see cref="NightFrontDatedTimeCondition"/> (its <c>ReservationId</c>, <c>MarksVisits</c> and
    /// <c>MarksMovingChunk</c> read from the node, the last false unless stated); a WaitForTime with
    /// <c>NightFrontTimeUtc</c> a <see cref="NightFrontDatedWaitForTime"/>; a container with
    /// <c>NightFrontExposureCycle</c> carries a <see cref="NightFrontExposureCycleTrigger"/>; every
    /// container gets its failing-segment and failing-pass guards; a target container's
    /// <c>NightFrontTargetId</c> becomes its target id; a target container with
    /// <c>NightFrontWindowStartUtc</c>/<c>NightFrontWindowEndUtc</c> becomes a
    /// <see cref="NightFrontTransitContainer"/> (its other keys read as the container's own), whose
    /// first WaitForTime, first and last MoveFocuserRelative (defocus, focus restore), first and last
    /// CoolCamera (cool, setpoint restore) and first RunAutofocus are attached as its hooks (or the
    /// items its <c>…ItemIndex</c> keys name, when it states them); an
    /// Orbitals container (its <c>ObjectType</c> 1 comet, 2 or 3 asteroid) is marked moving, and is
    /// imported as a target container at its planned position when Orbitals is not installed. A
    /// SetReadoutMode without a <c>Mode</c> restores the night's default mode. A SwitchFilter names
    /// its filter by <c>Filter.Name</c>, or, in the no-wheel form, by <c>NightFrontFilterName</c>.
    /// </para>
    /// </summary>
    public partial class NightFrontJsonImporter {
        /// <summary>
        /// The NightFront-specific keys read from plan nodes; NINA's own keys are spelled out where
        /// they are read.
        /// </summary>
        private const string TargetIdKey = "NightFrontTargetId";
        private const string UntilUtcKey = "NightFrontUntilUtc";
        private const string TimeUtcKey = "NightFrontTimeUtc";
        private const string WindowStartUtcKey = "NightFrontWindowStartUtc";
        private const string WindowEndUtcKey = "NightFrontWindowEndUtc";
        private const string FilterNameKey = "NightFrontFilterName";

        /// <summary>
        /// Keyed by the interface type each service is asked for. Service&lt;T&gt; looks up by that
        /// exact type, and the whole map goes to NightFrontForeignTypes.Construct, so foreign items
        /// draw from the same set.
        /// </summary>
        private readonly Dictionary<Type, object> services;
        /// <summary>
        /// Kept out of the map and called with ?. in Readout, so it may be null; modeless
        /// SetReadoutMode items then get mode 0.
        /// </summary>
        private readonly INightFrontReadoutModeDefaults readoutModeDefaults;

        public NightFrontJsonImporter(IProfileService profileService, ICameraMediator cameraMediator, IImagingMediator imagingMediator,
            IImageSaveMediator imageSaveMediator, IImageHistoryVM imageHistoryVM, IFilterWheelMediator filterWheelMediator,
            IGuiderMediator guiderMediator, IFocuserMediator focuserMediator, IAutoFocusVMFactory autoFocusVMFactory,
            ITelescopeMediator telescopeMediator, IRotatorMediator rotatorMediator, IDomeMediator domeMediator, IDomeFollower domeFollower,
            IPlateSolverFactory plateSolverFactory, IWindowServiceFactory windowServiceFactory, INighttimeCalculator nighttimeCalculator,
            IFramingAssistantVM framingAssistantVM, IApplicationMediator applicationMediator, IPlanetariumFactory planetariumFactory,
            IList<IDateTimeProvider> dateTimeProviders, INightFrontReadoutModeDefaults readoutModeDefaults, ISafetyMonitorMediator safetyMonitorMediator) {
            this.readoutModeDefaults = readoutModeDefaults;
            // Each constructor argument except the readout defaults is stored under its declared
            // interface; a null argument comes back as null from Service<T>.
            services = new Dictionary<Type, object> {
                [typeof(IProfileService)] = profileService,
                [typeof(ICameraMediator)] = cameraMediator,
                [typeof(IImagingMediator)] = imagingMediator,
                [typeof(IImageSaveMediator)] = imageSaveMediator,
                [typeof(IImageHistoryVM)] = imageHistoryVM,
                [typeof(IFilterWheelMediator)] = filterWheelMediator,
                [typeof(IGuiderMediator)] = guiderMediator,
                [typeof(IFocuserMediator)] = focuserMediator,
                [typeof(IAutoFocusVMFactory)] = autoFocusVMFactory,
                [typeof(ITelescopeMediator)] = telescopeMediator,
                [typeof(IRotatorMediator)] = rotatorMediator,
                [typeof(IDomeMediator)] = domeMediator,
                [typeof(IDomeFollower)] = domeFollower,
                [typeof(IPlateSolverFactory)] = plateSolverFactory,
                [typeof(IWindowServiceFactory)] = windowServiceFactory,
                [typeof(INighttimeCalculator)] = nighttimeCalculator,
                [typeof(IFramingAssistantVM)] = framingAssistantVM,
                [typeof(IApplicationMediator)] = applicationMediator,
                [typeof(IPlanetariumFactory)] = planetariumFactory,
                [typeof(IList<IDateTimeProvider>)] = dateTimeProviders,
                [typeof(ISafetyMonitorMediator)] = safetyMonitorMediator,
            };
        }

        /// <summary>The target id of each target container the last import built.</summary>
        public IReadOnlyDictionary<ISequenceItem, string> TargetIds { get; private set; } =
            new Dictionary<ISequenceItem, string>(ReferenceEqualityComparer.Instance);

        /// <summary>The last import's notes on its comets and asteroids, one per target that needs one.</summary>
        public IReadOnlyList<NightFrontMovingImportLine> MovingTargetLines { get; private set; } = Array.Empty<NightFrontMovingImportLine>();

        /// <summary>Whether the last import placed a comet or asteroid in the sequence.</summary>
        public bool MovingTargetsImported { get; private set; }

        /// <summary>
        /// The plan's items. Throws <see cref="NightFrontImportException"/> when the plan is not JSON or
        /// holds something this importer cannot build; nothing of the last import's results changes then.
        /// </summary>
        public IList<ISequenceItem> Import(string json) {
            JObject root;
            try {
                // Date parsing is off, so date-like values such as the UTC keys stay strings as
                // written. A null plan becomes empty text, which the reader rejects, so it ends in
                // the wrapped exception below.
                using var reader = new JsonTextReader(new StringReader(json ?? string.Empty)) { DateParseHandling = DateParseHandling.None };
                // A root that parses but is not an object, an array for instance, becomes a
                // JsonReaderException, so the catch wraps it like a syntax error.
                root = JToken.ReadFrom(reader) as JObject ?? throw new JsonReaderException("the plan is not a JSON object");
            } catch (JsonException ex) {
                throw new NightFrontImportException("The NightFront plan could not be read: " + ex.Message, ex);
            }

            // All results gather in the Run, so a throw while building leaves the three public
            // results as the previous import set them.
            var run = new Run(this, root);
            // The $type check comes first because IsTarget throws on a node without $type. A root
            // that is not a target container is not built itself, only its Items, so its own
            // conditions and triggers are not read.
            var items = root["$type"] != null && IsTarget(root) ? new List<ISequenceItem> { run.Item(root) } : Values(root["Items"]).Select(run.Item).ToList();
            // Assigned only after every item has been built.
            TargetIds = run.Ids;
            MovingTargetLines = run.MovingLines;
            MovingTargetsImported = run.MovingImported;
            return items;
        }

        /// <summary>
        /// The dictionary indexer throws KeyNotFoundException for a type the constructor did not
        /// register.
        /// </summary>
        private T Service<T>() => (T)services[typeof(T)];

        // The type named in a node's $type: its full name and its assembly.
        private static (string FullName, string Assembly) TypeOf(JObject node) {
            // Example: "NINA.Sequencer.SequenceItem.Imaging.TakeExposure, NINA.Sequencer" splits
            // at the first comma into that full name and "NINA.Sequencer". With no comma the
            // assembly is null, and Built then uses this plug-in's assembly.
            var text = (string)node["$type"] ?? throw new NightFrontImportException("A plan entry names no $type.");
            var comma = text.IndexOf(',');
            return comma < 0 ? (text.Trim(), null) : (text.Substring(0, comma).Trim(), text.Substring(comma + 1).Trim());
        }

        /// <summary>
        /// Example: "NINA.Sequencer.Container.SequentialContainer" gives "SequentialContainer". A
        /// name without a dot gives itself, since LastIndexOf returns -1.
        /// </summary>
        private static string ShortName(JObject node) {
            var fullName = TypeOf(node).FullName;
            return fullName.Substring(fullName.LastIndexOf('.') + 1);
        }

        /// <summary>
        /// NINA's target container is matched by short name in any namespace, the Orbitals
        /// container only by its exact full name.
        /// </summary>
        private static bool IsTarget(JObject node) =>
            ShortName(node) == "DeepSkyObjectContainer" || TypeOf(node).FullName == NightFrontOrbitals.ContainerTypeName;

        // An array, or NINA's {"$values": [...]} form of one; nothing when absent.
        private static IEnumerable<JObject> Values(JToken token) =>
            ((token as JObject)?["$values"] as JArray ?? token as JArray)?.OfType<JObject>() ?? Enumerable.Empty<JObject>();

        /// <summary>
        /// Only a JSON string counts; a number or boolean under the key gives null, not its text.
        /// </summary>
        private static string Text(JObject node, string key) => node[key] is JValue { Type: JTokenType.String } value ? (string)value : null;

        /// <summary>
        /// Only integer or float tokens count, so a quoted "5" or a missing key gives the fallback.
        /// The node itself may be null, as for an absent Binning.
        /// </summary>
        private static double Number(JObject node, string key, double fallback = 0) =>
            node?[key] is JValue { Type: JTokenType.Integer or JTokenType.Float } value ? (double)value : fallback;

        /// <summary>
        /// Math.Round rounds halves to even by default, so 2.5 becomes 2 and 3.5 becomes 4.
        /// </summary>
        private static int Whole(JObject node, string key, int fallback = 0) => (int)Math.Round(Number(node, key, fallback));

        /// <summary>
        /// Only a JSON true reads as true; the string "true" or the number 1 reads as false.
        /// </summary>
        private static bool Flag(JObject node, string key) => node[key] is JValue { Type: JTokenType.Boolean } value && (bool)value;

        /// <summary>One import: the ids, lines and night's default readout mode it gathers.</summary>
        private sealed class Run {
            private readonly NightFrontJsonImporter importer;
            private readonly JObject root;
            /// <summary>
            /// Read once per import from the profile, so every SwitchFilter in one plan is built in
            /// the same form.
            /// </summary>
            private readonly bool noWheel;
            /// <summary>
            /// The first filter name met in the no-wheel form; each later switch must name the same
            /// filter.
            /// </summary>
            private string noWheelFilter;
            /// <summary>
            /// Resolved at the first modeless SetReadoutMode and reused for the rest of the run.
            /// </summary>
            private short? defaultMode;

            public Run(NightFrontJsonImporter importer, JObject root) {
                this.importer = importer;
                this.root = root;
                noWheel = NightFrontNoFilterWheel.NoWheelChosen(importer.Service<IProfileService>());
            }

            /// <summary>
            /// Reference equality keeps two containers with equal contents as separate keys.
            /// </summary>
            public Dictionary<ISequenceItem, string> Ids { get; } = new Dictionary<ISequenceItem, string>(ReferenceEqualityComparer.Instance);
            /// <summary>
            /// Gets a line only when an Orbitals container is imported without Orbitals installed.
            /// </summary>
            public List<NightFrontMovingImportLine> MovingLines { get; } = new List<NightFrontMovingImportLine>();
            /// <summary>
            /// Set by every Orbitals node, whichever branch builds it.
            /// </summary>
            public bool MovingImported { get; private set; }

            private IList<IDateTimeProvider> Providers => importer.Service<IList<IDateTimeProvider>>();

            public ISequenceItem Item(JObject node) {
                // These cases match on the short name alone, ignoring the namespace and assembly
                // in $type. Anything else goes to the Orbitals check and then to Built.
                ISequenceItem item = ShortName(node) switch {
                    "SequenceRootContainer" or "SequentialContainer" or "StartAreaContainer" or "TargetAreaContainer" or "EndAreaContainer"
                        => new SequentialContainer(),
                    "DeepSkyObjectContainer" => Target(node),
                    "TakeExposure" => Exposure(node),
                    "SwitchFilter" => Switch(node),
                    "SetReadoutMode" => Readout(node),
                    "CoolCamera" => new CoolCamera(importer.Service<ICameraMediator>()) {
                        Temperature = Number(node, "Temperature"), Duration = Number(node, "Duration")
                    },
                    "MoveFocuserRelative" => new MoveFocuserRelative(importer.Service<IFocuserMediator>()) { RelativePosition = Whole(node, "RelativePosition") },
                    "WaitForTime" => Wait(node),
                    "RunAutofocus" => new RunAutofocus(),
                    "Dither" => new Dither(),
                    "Center" => new Center { Coordinates = Coordinates(node["Coordinates"] as JObject) },
                    "CenterAndRotate" => new CenterAndRotate { Coordinates = Coordinates(node["Coordinates"] as JObject), PositionAngle = Number(node, "PositionAngle") },
                    "SetTracking" => new SetTracking(importer.Service<ITelescopeMediator>()) { TrackingMode = Tracking(node["TrackingMode"]) },
                    _ => TypeOf(node).FullName == NightFrontOrbitals.ContainerTypeName ? Moving(node) : Built<ISequenceItem>(node),
                };
                // Runs after the builders, so a string Name on the node overrides the TargetName
                // that Target gave a target container.
                if (Text(node, "Name") is { } name) {
                    item.Name = name;
                }
                // Containers are filled after they are built and named, so Populate has already
                // run on a transit or a Built container before its children are added.
                if (item is ISequenceContainer container) {
                    Fill(container, node);
                }
                return item;
            }

            /// <summary>
            /// The order is children, conditions, triggers, the exposure-cycle trigger, then the
            /// guards and hooks. AttachHooks needs the items to be present already.
            /// </summary>
            private void Fill(ISequenceContainer container, JObject node) {
                foreach (var child in Values(node["Items"])) {
                    container.Add(Item(child));
                }
                foreach (var condition in Values(node["Conditions"])) {
                    container.Add(Condition(condition));
                }
                foreach (var trigger in Values(node["Triggers"])) {
                    // Every trigger goes through Built; none is built by hand here.
                    container.Add(Built<ISequenceTrigger>(trigger));
                }
                // A string value is passed on as written. An object or array is re-serialised
                // compactly, so {"a": 1} becomes {"a":1}. An explicit null adds no trigger.
                if (node[NightFrontExposureCycle.PropertyName] is JToken cycle && cycle.Type != JTokenType.Null) {
                    container.Add(new NightFrontExposureCycleTrigger {
                        CycleJson = cycle.Type == JTokenType.String ? (string)cycle : cycle.ToString(Formatting.None)
                    });
                }
                // Only a SequentialContainer, or a subclass of it, gets the two guards.
                if (container is SequentialContainer sequential) {
                    NightFrontFailingSegmentTrigger.GuardIfSegment(sequential);
                    NightFrontFailingPassTrigger.GuardIfImagingLoop(sequential);
                }
                // A transit saved with its hooks' places finds them there; a planned one by their roles.
                if (container is NightFrontTransitContainer transit) {
                    // Any key ending in ItemIndex selects the saved-places path, whatever its
                    // value, and AttachHooks then does not run.
                    if (node.Properties().Any(key => key.Name.EndsWith("ItemIndex", StringComparison.Ordinal))) {
                        transit.ReattachAfterReload(default);
                    } else {
                        AttachHooks(transit);
                    }
                }
            }

            // A target container: a transit when it states its window, otherwise NINA's own.
            private ISequenceItem Target(JObject node) {
                DeepSkyObjectContainer target;
                var windowStart = ReadUtc(node, WindowStartUtcKey);
                var windowEnd = ReadUtc(node, WindowEndUtcKey);
                // Either window key alone makes a transit; the end that is not given stays null.
                if (windowStart.HasValue || windowEnd.HasValue) {
                    var transit = new NightFrontTransitContainer(importer.Service<IProfileService>(), importer.Service<INighttimeCalculator>(),
                        importer.Service<IFramingAssistantVM>(), importer.Service<IApplicationMediator>(), importer.Service<IPlanetariumFactory>(),
                        importer.Service<ICameraMediator>(), importer.Service<IFilterWheelMediator>(), importer.Service<IFocuserMediator>());
                    // Populate runs first, so the window values set just after win over anything
                    // the serializer assigned.
                    Populate(transit, node);
                    transit.WindowStartUtc = windowStart;
                    transit.WindowEndUtc = windowEnd;
                    target = transit;
                } else {
                    target = new DeepSkyObjectContainer(importer.Service<IProfileService>(), importer.Service<INighttimeCalculator>(),
                        importer.Service<IFramingAssistantVM>(), importer.Service<IApplicationMediator>(), importer.Service<IPlanetariumFactory>(),
                        importer.Service<ICameraMediator>(), importer.Service<IFilterWheelMediator>());
                }
                // An absent Target object leaves the target the container was constructed with.
                if (node["Target"] is JObject planned) {
                    target.Target = new InputTarget {
                        TargetName = Text(planned, "TargetName"),
                        PositionAngle = Number(planned, "PositionAngle"),
                        InputCoordinates = Coordinates(planned["InputCoordinates"] as JObject)
                    };
                }
                // Keeps the container's current name when the plan gives no TargetName.
                target.Name = target.Target?.TargetName ?? target.Name;
                // A blank or whitespace id is not recorded.
                if (Text(node, TargetIdKey) is { } id && !string.IsNullOrWhiteSpace(id)) {
                    Ids[target] = id;
                    targetIds.AddOrUpdate(target, id);
                }
                return target;
            }

            // An Orbitals container, or, without Orbitals, a target container at the planned position.
            private ISequenceItem Moving(JObject node) {
                // Only an integer ObjectType is passed on; a missing or non-integer one passes
                // null.
                var kind = NightFrontWeatherHold.MovingKindFor(node["ObjectType"] is JValue { Type: JTokenType.Integer } type ? (int)type : (int?)null);
                // A null result means Orbitals is not installed, which picks between the two
                // branches below.
                var orbitals = NightFrontForeignTypes.Resolve(NightFrontOrbitals.ContainerTypeName, NightFrontOrbitals.AssemblyName);
                ISequenceItem item;
                if (orbitals == null) {
                    // Target reads the same node, so window keys on an Orbitals node still make it
                    // a transit.
                    item = Target(node);
                    // Target returns either a DeepSkyObjectContainer or its transit subclass, so
                    // the cast holds.
                    var name = ((IDeepSkyObjectContainer)item).Target?.TargetName ?? Text(node, "Name");
                    MovingLines.Add(new NightFrontMovingImportLine {
                        TargetName = name,
                        Text = $"{name}: the Orbitals plug-in is not installed, so this {kind} is imaged at its planned position, without following its motion"
                    });
                } else {
                    item = Built<ISequenceItem>(node);
                    // The id is recorded only when the built Orbitals container is an
                    // IDeepSkyObjectContainer.
                    if (item is IDeepSkyObjectContainer target && Text(node, TargetIdKey) is { } id && !string.IsNullOrWhiteSpace(id)) {
                        Ids[target] = id;
                        targetIds.AddOrUpdate(target, id);
                    }
                }
                // Both branches are marked, so a fallback target container counts as moving too.
                NightFrontWeatherHold.MarkMoving(item, kind);
                MovingImported = true;
                return item;
            }

            private TakeExposure Exposure(JObject node) {
                // Without a Binning object both axes read 1 through Number's null check. Missing
                // Gain and Offset give -1, and a missing ImageType gives LIGHT.
                var binning = node["Binning"] as JObject;
                return new TakeExposure(importer.Service<IProfileService>(), importer.Service<ICameraMediator>(), importer.Service<IImagingMediator>(),
                    importer.Service<IImageSaveMediator>(), importer.Service<IImageHistoryVM>()) {
                    ExposureTime = Number(node, "ExposureTime"),
                    Gain = Whole(node, "Gain", -1),
                    Offset = Whole(node, "Offset", -1),
                    Binning = new BinningMode(Whole(binning, "X", 1), Whole(binning, "Y", 1)),
                    ImageType = Text(node, "ImageType") ?? "LIGHT",
                };
            }

            // A filter switch: the profile's filter of the plan's name, or the no-wheel form's name.
            private SwitchFilter Switch(JObject node) {
                var planned = node["Filter"] as JObject;
                // A Filter object marks the wheel form. Without one, the name comes from the
                // NightFront key and may be null.
                var name = planned != null ? Text(planned, "Name") : Text(node, FilterNameKey);
                var wheel = importer.Service<IFilterWheelMediator>();
                if (noWheel) {
                    // A no-wheel profile refuses any switch written for a wheel.
                    if (planned != null) {
                        throw new NightFrontImportException(NightFrontNoFilterWheel.WheelPlanMessage(name));
                    }
                    // Names compare ignoring case, so Ha then HA passes, while Ha then OIII
                    // throws.
                    if (noWheelFilter != null && !string.Equals(noWheelFilter, name, StringComparison.OrdinalIgnoreCase)) {
                        throw new NightFrontImportException(NightFrontNoFilterWheel.TwoFiltersMessage(noWheelFilter, name));
                    }
                    noWheelFilter = name;
                    return new SwitchFilter(importer.Service<IProfileService>(), NightFrontNoFilterWheel.Mediator) { Filter = NightFrontNoFilterWheel.FilterNamed(name) };
                }
                // A missing link anywhere in the profile chain leaves filters null, which goes
                // straight to the planned fallback.
                var filters = importer.Service<IProfileService>()?.ActiveProfile?.FilterWheelSettings?.FilterWheelFilters;
                // A profile filter wins when its name matches ignoring case. Otherwise a
                // FilterInfo is made from the plan's FocusOffset and Position, both 0 when absent.
                var filter = filters?.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase))
                             ?? new FilterInfo(name, Whole(planned, "FocusOffset"), (short)Whole(planned, "Position"));
                return new SwitchFilter(importer.Service<IProfileService>(), wheel) { Filter = filter };
            }

            // A stated mode is set as planned; one without a mode puts back the night's default.
            private SetReadoutMode Readout(JObject node) {
                var setting = new SetReadoutMode(importer.Service<ICameraMediator>());
                // Only an integer Mode counts; any other value is treated as no mode.
                if (node["Mode"] is JValue { Type: JTokenType.Integer } mode) {
                    setting.Mode = (short)mode;
                    return setting;
                }
                // Example: a plan stating modes 1, 1 and 3 hands [1, 3] to the defaults service
                // once per run. Mode 0 is used when that service is missing or gives null.
                defaultMode ??= importer.readoutModeDefaults?.Resolve(StatedModes()) ?? 0;
                setting.Mode = defaultMode.Value;
                defaultRestores.AddOrUpdate(setting, null);
                return setting;
            }

            /// <summary>
            /// Walks the whole plan, root included, so modes stated after this node count too.
            /// Document order is kept and duplicates are dropped.
            /// </summary>
            private List<short> StatedModes() => root.DescendantsAndSelf().OfType<JObject>()
                .Where(o => o["$type"] != null && ShortName(o) == "SetReadoutMode" && o["Mode"] is JValue { Type: JTokenType.Integer })
                .Select(o => (short)o["Mode"]).Distinct().ToList();

            private ISequenceItem Wait(JObject node) {
                // A readable NightFrontTimeUtc picks the dated wait; the clock fields below are
                // set on either kind.
                WaitForTime wait = ReadUtc(node, TimeUtcKey) is { } at
                    ? new NightFrontDatedWaitForTime(Providers, importer.Service<ITelescopeMediator>(), importer.Service<IGuiderMediator>(),
                        importer.Service<ISafetyMonitorMediator>()) { UntilUtc = at }
                    : new WaitForTime(Providers);
                wait.Hours = Whole(node, "Hours");
                wait.Minutes = Whole(node, "Minutes");
                wait.Seconds = Whole(node, "Seconds");
                wait.MinutesOffset = Whole(node, "MinutesOffset");
                return wait;
            }

            private ISequenceCondition Condition(JObject node) {
                switch (ShortName(node)) {
                    case "LoopCondition":
                        // Iterations is 1 when absent.
                        return new LoopCondition { Iterations = Whole(node, "Iterations", 1) };
                    case "TimeCondition":
                        TimeCondition gate;
                        if (ReadUtc(node, UntilUtcKey) is { } until) {
                            // MarksMovingChunk is set before Populate, so a key on the node can
                            // still turn it on. UntilUtc is set after, so the read UTC value wins.
                            var dated = new NightFrontDatedTimeCondition(Providers) { MarksMovingChunk = false };
                            Populate(dated, node);
                            dated.UntilUtc = until;
                            gate = dated;
                        } else {
                            gate = new TimeCondition(Providers);
                        }
                        // Applied to the dated and the plain condition alike.
                        gate.Hours = Whole(node, "Hours");
                        gate.Minutes = Whole(node, "Minutes");
                        gate.Seconds = Whole(node, "Seconds");
                        gate.MinutesOffset = Whole(node, "MinutesOffset");
                        return gate;
                    default:
                        return Built<ISequenceCondition>(node);
                }
            }

            // Any other type: through its importing constructor from the importer's services, then its keys.
            private T Built<T>(JObject node) where T : class {
                // A $type without an assembly is looked up in this plug-in's own assembly.
                var (fullName, assembly) = TypeOf(node);
                var type = NightFrontForeignTypes.Resolve(fullName, assembly ?? typeof(NightFrontJsonImporter).Assembly.GetName().Name);
                // why holds the reason for the message: not installed when the type is not found,
                // else Construct's reason. When neither gives one, the message names the expected
                // kind.
                string why = type == null ? "it is not installed in this NINA" : null;
                var built = type == null ? null : NightFrontForeignTypes.Construct(type, importer.services, out why);
                // Also throws when Construct returns an object of the wrong kind, for example a
                // trigger where a condition was expected.
                if (built is not T entity) {
                    throw new NightFrontImportException($"The NightFront plan holds a {fullName}, which NightFront cannot build here ({why ?? "it is not a " + typeof(T).Name}).") {
                        UnknownTypeName = fullName
                    };
                }
                Populate(entity, node);
                return entity;
            }

            // The keys of a node that name the entity's own JSON properties; children are built apart.
            private static void Populate(object entity, JObject node) {
                // Works on a clone, so the node keeps its Items, Conditions and Triggers for Fill
                // to build.
                var keys = (JObject)node.DeepClone();
                keys.Remove("Items");
                keys.Remove("Conditions");
                keys.Remove("Triggers");
                keys.Remove("$type");
                using var reader = keys.CreateReader();
                // With default serializer settings, keys that match no property of the entity are
                // ignored.
                JsonSerializer.CreateDefault().Populate(reader, entity);
            }

            // The transit's hooks among its own items.
            private static void AttachHooks(NightFrontTransitContainer transit) {
                // Hooks are picked by item type and by position among the transit's items.
                var items = transit.GetItemsSnapshot();
                var focus = items.OfType<MoveFocuserRelative>().ToList();
                var cool = items.OfType<CoolCamera>().ToList();
                // A single MoveFocuserRelative becomes the defocus with no restore. The last one
                // is the restore only when there are two or more, and cooling below works the same
                // way.
                transit.Attach(items.OfType<WaitForTime>().FirstOrDefault(), focus.FirstOrDefault(), focus.Count > 1 ? focus[^1] : null);
                transit.AttachCooling(cool.FirstOrDefault(), cool.Count > 1 ? cool[^1] : null);
                transit.AttachAutofocus(items.OfType<RunAutofocus>().FirstOrDefault());
            }

            /// <summary>
            /// An absent coordinates object gives default InputCoordinates.
            /// </summary>
            private static InputCoordinates Coordinates(JObject node) {
                if (node == null) {
                    return new InputCoordinates();
                }
                // Example: 5h 35m 17.3s gives 5 + 35/60 + 17.3/3600, about 5.5881 hours.
                var ra = Number(node, "RAHours") + Number(node, "RAMinutes") / 60 + Number(node, "RASeconds") / 3600;
                // The sign comes from NegativeDec and applies to the whole sum, so 5° 23' with
                // NegativeDec true gives -5.3833°.
                var dec = Number(node, "DecDegrees") + Number(node, "DecMinutes") / 60 + Number(node, "DecSeconds") / 3600;
                return new InputCoordinates {
                    Coordinates = new Coordinates(ra, Flag(node, "NegativeDec") ? -dec : dec, Epoch.J2000, global::NINA.Astrometry.Coordinates.RAType.Hours)
                };
            }

            /// <summary>
            /// An integer is cast to the enum, a string is parsed ignoring case, and anything else,
            /// absence included, falls back to sidereal.
            /// </summary>
            private static TrackingMode Tracking(JToken token) => token switch {
                JValue { Type: JTokenType.Integer } number => (TrackingMode)(int)number,
                JValue { Type: JTokenType.String } name when Enum.TryParse<TrackingMode>((string)name, true, out var mode) => mode,
                _ => TrackingMode.Sidereal,
            };
        }
    }
}
