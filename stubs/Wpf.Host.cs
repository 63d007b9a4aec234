// Stand-in for the host program: the framing assistant, application and sequence mediators the host hands
// the plug-in's manifest, answering from in-memory state a caller sets.
using NINA.Astrometry;
using NINA.Core.Enum;
using NINA.Sequencer.Container;
using NINA.WPF.Base.Interfaces.Mediator;
using NINA.WPF.Base.Interfaces.ViewModel;

namespace NINA.WPF.Base.ViewModel {
    /// <summary>A framing assistant without a screen: SetCoordinates frames the target as one panel.</summary>
    public partial class FramingAssistantVM : IFramingAssistantVM {
        public DeepSkyObject DSO { get; set; }
        public DeepSkyObjectSearchVM DeepSkyObjectSearchVM { get; } = new DeepSkyObjectSearchVM();
        public FramingRectangle Rectangle { get; set; }
        public bool RectangleCalculated => Rectangle != null;
        public List<FramingRectangle> Panels { get; } = new List<FramingRectangle>();
        public IEnumerable<FramingRectangle> CameraRectangles => Panels;
        public int HorizontalPanels { get; set; } = 1;
        public int VerticalPanels { get; set; } = 1;
        public double OverlapPercentage { get; set; } = 0.2;
        public string OverlapUnit { get; set; } = "%";
        public double OverlapPixels { get; set; }
        public int CameraWidth { get; set; } = 6248;
        public int CameraHeight { get; set; } = 4176;
        public double CameraPixelSize { get; set; } = 3.76;
        public double FocalLength { get; set; } = 500;

        public Task<bool> SetCoordinates(DeepSkyObject dso) {
            DSO = dso;
            DeepSkyObjectSearchVM.TargetName = dso?.Name;
            Rectangle = dso?.Coordinates == null ? null : new FramingRectangle { Id = 1, Coordinates = dso.Coordinates, DSOPositionAngle = dso.RotationPositionAngle };
            Panels.Clear();
            if (Rectangle != null) {
                Panels.Add(Rectangle);
            }
            return Task.FromResult(Rectangle != null);
        }
    }
}

namespace NINA.WPF.Base.Mediator {
    /// <summary>Keeps the tab the plug-in last switched to.</summary>
    public partial class ApplicationMediator : IApplicationMediator {
        public ApplicationTab? Tab { get; private set; }
        public void ChangeTab(ApplicationTab tab) => Tab = tab;
    }
}

namespace NINA.Sequencer.Mediator {
    /// <summary>The advanced sequence as a caller set it: whether it runs and its target containers.</summary>
    public partial class SequenceMediator : NINA.Sequencer.Interfaces.Mediator.ISequenceMediator {
        public bool Running { get; set; }
        public List<IDeepSkyObjectContainer> Targets { get; } = new List<IDeepSkyObjectContainer>();
        public bool IsAdvancedSequenceRunning() => Running;
        public IList<IDeepSkyObjectContainer> GetAllTargetsInAdvancedSequence() => Targets.ToList();
    }
}
