// Stand-in for the host program's built-in sequence instructions, conditions and target container:
// only the types and members the plug-in calls or builds. Each does its work through the stand-in
// mediators, so a sequence the plug-in builds runs here end to end.
using NINA.Astrometry;
using NINA.Astrometry.Interfaces;
using NINA.Core.Enum;
using NINA.Core.Model;
using NINA.Core.Model.Equipment;
using NINA.Core.Utility;
using NINA.Equipment.Interfaces;
using NINA.Equipment.Interfaces.Mediator;
using NINA.Equipment.Model;
using NINA.Profile.Interfaces;
using NINA.Sequencer.Conditions;
using NINA.Sequencer.Container;
using NINA.Sequencer.SequenceItem;
using NINA.Sequencer.Utility.DateTimeProvider;
using NINA.WPF.Base.Interfaces.Mediator;
using NINA.WPF.Base.Interfaces.ViewModel;

namespace NINA.Sequencer.SequenceItem.Imaging {
    /// <summary>Takes one frame through the imaging mediator.</summary>
    public partial class TakeExposure : SequenceItem {
        private readonly IImagingMediator imagingMediator;

        public TakeExposure(IProfileService profileService, ICameraMediator cameraMediator, IImagingMediator imagingMediator, IImageSaveMediator imageSaveMediator, IImageHistoryVM imageHistoryVM) {
            this.imagingMediator = imagingMediator;
            Name = "Take Exposure";
        }

        public double ExposureTime { get; set; }
        public int Gain { get; set; } = -1;
        public int Offset { get; set; } = -1;
        public BinningMode Binning { get; set; } = new BinningMode(1, 1);
        public string ImageType { get; set; } = "LIGHT";
        public int ExposureCount { get; set; }

        /// <summary>
        /// This stub only asks the imaging mediator for one frame and counts it, and it ignores the
        /// profile, camera, image-save and image-history arguments given to the constructor; NINA's
        /// Take Exposure also hands the captured frame on to be saved and added to the image
        /// history.
        /// </summary>
        public override async Task Execute(IProgress<ApplicationStatus> progress, CancellationToken token) {
            if (imagingMediator == null) {
                throw new InvalidOperationException("No camera to take the exposure with.");
            }
            var sequence = new CaptureSequence(ExposureTime, ImageType, null, Binning, 1) { Gain = Gain, Offset = Offset };
            await imagingMediator.CaptureImage(sequence, token, progress);
            ExposureCount++;
        }

        public override TimeSpan GetEstimatedDuration() => TimeSpan.FromSeconds(ExposureTime);

        public override object Clone() => new TakeExposure(null, null, imagingMediator, null, null) {
            Name = Name, ExposureTime = ExposureTime, Gain = Gain, Offset = Offset, Binning = Binning, ImageType = ImageType
        };
    }
}

namespace NINA.Sequencer.SequenceItem.FilterWheel {
    /// <summary>Moves the filter wheel to a filter.</summary>
    public partial class SwitchFilter : SequenceItem {
        private readonly IFilterWheelMediator filterWheelMediator;

        public SwitchFilter(IProfileService profileService, IFilterWheelMediator filterWheelMediator) {
            this.filterWheelMediator = filterWheelMediator;
            Name = "Switch Filter";
        }

        public FilterInfo Filter { get; set; }

        public override Task Execute(IProgress<ApplicationStatus> progress, CancellationToken token) =>
            filterWheelMediator?.ChangeFilter(Filter, token, progress) ?? Task.CompletedTask;

        public override object Clone() => new SwitchFilter(null, filterWheelMediator) { Name = Name, Filter = Filter };
    }
}

namespace NINA.Sequencer.SequenceItem.Camera {
    /// <summary>Sets the camera's readout mode.</summary>
    public partial class SetReadoutMode : SequenceItem {
        private readonly ICameraMediator cameraMediator;

        public SetReadoutMode(ICameraMediator cameraMediator) {
            this.cameraMediator = cameraMediator;
            Name = "Set Readout Mode";
        }

        public short Mode { get; set; }

        /// <summary>
        /// This stub writes the mode onto the info object that GetInfo returned and does not tell
        /// the camera; NINA's item sets the readout mode through the camera mediator.
        /// </summary>
        public override Task Execute(IProgress<ApplicationStatus> progress, CancellationToken token) {
            var info = cameraMediator?.GetInfo();
            if (info != null) {
                info.ReadoutModeForNormalImages = Mode;
            }
            return Task.CompletedTask;
        }

        public override object Clone() => new SetReadoutMode(cameraMediator) { Name = Name, Mode = Mode };
    }

    /// <summary>Cools the camera to a temperature.</summary>
    public partial class CoolCamera : SequenceItem {
        private readonly ICameraMediator cameraMediator;

        public CoolCamera(ICameraMediator cameraMediator) {
            this.cameraMediator = cameraMediator;
            Name = "Cool Camera";
        }

        public double Temperature { get; set; }
        public double Duration { get; set; }

        public override Task Execute(IProgress<ApplicationStatus> progress, CancellationToken token) =>
            cameraMediator == null ? Task.CompletedTask : cameraMediator.CoolCamera(Temperature, TimeSpan.FromMinutes(Duration), progress, token);

        public override object Clone() => new CoolCamera(cameraMediator) { Name = Name, Temperature = Temperature, Duration = Duration };
    }
}

namespace NINA.Sequencer.SequenceItem.Focuser {
    /// <summary>Moves the focuser by a number of steps.</summary>
    public partial class MoveFocuserRelative : SequenceItem {
        private readonly IFocuserMediator focuserMediator;

        public MoveFocuserRelative(IFocuserMediator focuserMediator) {
            this.focuserMediator = focuserMediator;
            Name = "Move Focuser Relative";
        }

        public int RelativePosition { get; set; }

        public override Task Execute(IProgress<ApplicationStatus> progress, CancellationToken token) =>
            focuserMediator == null ? Task.CompletedTask : focuserMediator.MoveFocuserRelative(RelativePosition, token);

        public override object Clone() => new MoveFocuserRelative(focuserMediator) { Name = Name, RelativePosition = RelativePosition };
    }
}

namespace NINA.Sequencer.SequenceItem.Utility {
    /// <summary>Waits until a time of day.</summary>
    public partial class WaitForTime : SequenceItem {
        public WaitForTime(IList<IDateTimeProvider> dateTimeProviders) : this(dateTimeProviders, dateTimeProviders?.FirstOrDefault()) { }

        public WaitForTime(IList<IDateTimeProvider> dateTimeProviders, IDateTimeProvider selectedProvider) {
            DateTimeProviders = dateTimeProviders;
            SelectedProvider = selectedProvider;
            Name = "Wait for Time";
        }

        public IList<IDateTimeProvider> DateTimeProviders { get; }
        public IDateTimeProvider SelectedProvider { get; set; }
        public int Hours { get; set; }
        public int Minutes { get; set; }
        public int Seconds { get; set; }
        public int MinutesOffset { get; set; }

        /// <summary>The next moment a time of day is reached: today's, or tomorrow's once today's is over half a day past.</summary>
        internal static DateTime NextOccurrence(DateTime now, int hours, int minutes, int seconds) {
            var at = now.Date + new TimeSpan(hours, minutes, seconds);
            return at < now.AddHours(-12) ? at.AddDays(1) : at;
        }

        public override TimeSpan GetEstimatedDuration() {
            var left = NextOccurrence(DateTime.Now, Hours, Minutes + MinutesOffset, Seconds) - DateTime.Now;
            return left < TimeSpan.Zero ? TimeSpan.Zero : left;
        }

        public override Task Execute(IProgress<ApplicationStatus> progress, CancellationToken token) =>
            CoreUtil.Wait(GetEstimatedDuration(), true, token, progress);

        public override object Clone() => new WaitForTime(DateTimeProviders, SelectedProvider) { Name = Name, Hours = Hours, Minutes = Minutes, Seconds = Seconds, MinutesOffset = MinutesOffset };
    }
}

namespace NINA.Sequencer.SequenceItem.Platesolving {
    /// <summary>Slews to and centers on the target.</summary>
    public partial class Center : SequenceItem {
        public Center() => Name = "Slew and center";
        public NINA.WPF.Base.ViewModel.PlateSolvingStatusVM PlateSolveStatusVM { get; } = new NINA.WPF.Base.ViewModel.PlateSolvingStatusVM();
        public InputCoordinates Coordinates { get; set; } = new InputCoordinates();
        /// <summary>
        /// This stub does nothing and completes at once, so neither Center nor CenterAndRotate
        /// moves the mount; NINA's items slew the mount and plate-solve to center it on the
        /// coordinates, and CenterAndRotate also rotates to the position angle.
        /// </summary>
        public override Task Execute(IProgress<ApplicationStatus> progress, CancellationToken token) => Task.CompletedTask;
        public override object Clone() => new Center { Name = Name, Coordinates = Coordinates };
    }

    /// <summary>Slews to, centers on and rotates to the target.</summary>
    public partial class CenterAndRotate : Center {
        public CenterAndRotate() => Name = "Slew, center and rotate";
        public double PositionAngle { get; set; }
        public override object Clone() => new CenterAndRotate { Name = Name, Coordinates = Coordinates, PositionAngle = PositionAngle };
    }
}

namespace NINA.Sequencer.SequenceItem.Telescope {
    /// <summary>Turns the mount's tracking on or off.</summary>
    public partial class SetTracking : SequenceItem {
        private readonly ITelescopeMediator telescopeMediator;

        public SetTracking(ITelescopeMediator telescopeMediator) {
            this.telescopeMediator = telescopeMediator;
            Name = "Set Tracking";
        }

        public TrackingMode TrackingMode { get; set; }

        public override Task Execute(IProgress<ApplicationStatus> progress, CancellationToken token) {
            telescopeMediator?.SetTrackingMode(TrackingMode);
            return Task.CompletedTask;
        }

        public override object Clone() => new SetTracking(telescopeMediator) { Name = Name, TrackingMode = TrackingMode };
    }
}

namespace NINA.Sequencer.SequenceItem.Autofocus {
    /// <summary>Runs an autofocus through the host's autofocus routine; the stand-in has none, so it only logs.</summary>
    public partial class RunAutofocus : SequenceItem {
        public RunAutofocus() => Name = "Run Autofocus";

        public override Task Execute(IProgress<ApplicationStatus> progress, CancellationToken token) {
            Logger.Info("Run Autofocus: the stand-in host has no autofocus routine.");
            return Task.CompletedTask;
        }

        public override object Clone() => new RunAutofocus { Name = Name };
    }
}

namespace NINA.Sequencer.SequenceItem.Guider {
    /// <summary>Dithers the guider.</summary>
    public partial class Dither : SequenceItem {
        public Dither() => Name = "Dither";
        /// <summary>
        /// This stub does nothing and completes at once; NINA's Dither asks the guider to dither.
        /// </summary>
        public override Task Execute(IProgress<ApplicationStatus> progress, CancellationToken token) => Task.CompletedTask;
        public override object Clone() => new Dither { Name = Name };
    }
}

namespace NINA.Sequencer.Conditions {
    /// <summary>Loops a container a number of times.</summary>
    public partial class LoopCondition : SequenceCondition {
        public LoopCondition() => Name = "Loop For Iterations";
        public int Iterations { get; set; } = 2;
        private int completedIterations;
        public int CompletedIterations { get => completedIterations; set { completedIterations = value; RaisePropertyChanged(); } }

        public override bool Check(ISequenceItem previousItem, ISequenceItem nextItem) => CompletedIterations < Iterations;

        public override void SequenceBlockFinished() => CompletedIterations++;

        public override void ResetProgress() => CompletedIterations = 0;

        public override object Clone() => new LoopCondition { Name = Name, Iterations = Iterations };
    }

    /// <summary>Loops a container until a time of day.</summary>
    public partial class TimeCondition : SequenceCondition {
        public TimeCondition(IList<IDateTimeProvider> dateTimeProviders) : this(dateTimeProviders, dateTimeProviders?.FirstOrDefault()) { }

        public TimeCondition(IList<IDateTimeProvider> dateTimeProviders, IDateTimeProvider selectedProvider) {
            DateTimeProviders = dateTimeProviders;
            SelectedProvider = selectedProvider;
            Name = "Loop Until Time";
        }

        public IList<IDateTimeProvider> DateTimeProviders { get; }
        public IDateTimeProvider SelectedProvider { get; set; }
        public int Hours { get; set; }
        public int Minutes { get; set; }
        public int Seconds { get; set; }
        public int MinutesOffset { get; set; }

        public override bool Check(ISequenceItem previousItem, ISequenceItem nextItem) {
            var now = DateTime.Now;
            var at = NINA.Sequencer.SequenceItem.Utility.WaitForTime.NextOccurrence(now, Hours, Minutes + MinutesOffset, Seconds);
            return now + (nextItem?.GetEstimatedDuration() ?? TimeSpan.Zero) <= at;
        }

        public override object Clone() => new TimeCondition(DateTimeProviders, SelectedProvider) { Name = Name, Hours = Hours, Minutes = Minutes, Seconds = Seconds, MinutesOffset = MinutesOffset };
    }
}

namespace NINA.Sequencer.Container {
    /// <summary>A container that names one sky target.</summary>
    public partial interface IDeepSkyObjectContainer : ISequenceContainer {
        InputTarget Target { get; set; }
        NighttimeData NighttimeData { get; }
    }

    /// <summary>The host's target container: a sequential container with a target.</summary>
    public partial class DeepSkyObjectContainer : SequentialContainer, IDeepSkyObjectContainer {
        /// <summary>
        /// This stub ignores every constructor argument, including the nighttime calculator, and
        /// only sets the name.
        /// </summary>
        public DeepSkyObjectContainer(IProfileService profileService, INighttimeCalculator nighttimeCalculator, IFramingAssistantVM framingAssistantVM, IApplicationMediator applicationMediator, IPlanetariumFactory planetariumFactory, ICameraMediator cameraMediator, IFilterWheelMediator filterWheelMediator) {
            Name = "Deep Sky Object";
        }

        public InputTarget Target { get; set; } = new InputTarget();
        /// <summary>
        /// This stub always gives null; NINA's container provides nighttime data computed for the
        /// target.
        /// </summary>
        public NighttimeData NighttimeData => null;
    }
}
