// Stand-in for the host program: the framing assistant, application and sequence mediators the host hands
// the plug-in's manifest, answering from in-memory state a caller sets.
using NINA.Astrometry;
using NINA.Core.Enum;
using NINA.Sequencer.Container;
using NINA.WPF.Base.Interfaces.Mediator;
using NINA.WPF.Base.Interfaces.ViewModel;

namespace NINA.WPF.Base.ViewModel {
    /// <summary>A framing assistant without a screen: SetCoordinates frames the target as its grid of panels.</summary>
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
                DrawPanels(dso.Coordinates, dso.RotationPositionAngle);
            }
            return Task.FromResult(Rectangle != null);
        }

        /// <summary>
        /// One panel per grid cell, row by row: each cell sits whole steps (the field less the overlap) from
        /// the centre, on the stereographic plane touching the sky there (x east, y north), the grid's axes
        /// turned by the rotation as the planner's mosaic-grid turns them.
        /// </summary>
        private void DrawPanels(Coordinates center, double rotationDegrees) {
            double degreesPerPixel = CameraPixelSize / FocalLength * 206.26480624709635 / 3600;
            double overlapX = OverlapUnit == "px" ? OverlapPixels * degreesPerPixel : CameraWidth * degreesPerPixel * OverlapPercentage;
            double overlapY = OverlapUnit == "px" ? OverlapPixels * degreesPerPixel : CameraHeight * degreesPerPixel * OverlapPercentage;
            double stepX = (CameraWidth * degreesPerPixel - overlapX) * Math.PI / 180;
            double stepY = (CameraHeight * degreesPerPixel - overlapY) * Math.PI / 180;
            double theta = rotationDegrees * Math.PI / 180;
            double ra0 = center.RADegrees * Math.PI / 180, dec0 = center.Dec * Math.PI / 180;
            for (int row = 0; row < VerticalPanels; row++) {
                for (int column = 0; column < HorizontalPanels; column++) {
                    double u = (column - (HorizontalPanels - 1) / 2.0) * stepX, v = (row - (VerticalPanels - 1) / 2.0) * stepY;
                    double x = u * Math.Cos(theta) - v * Math.Sin(theta), y = u * Math.Sin(theta) + v * Math.Cos(theta);
                    double rho = Math.Sqrt(x * x + y * y), c = 2 * Math.Atan(rho / 2);
                    double dec = rho == 0 ? dec0 : Math.Asin(Math.Cos(c) * Math.Sin(dec0) + y * Math.Sin(c) * Math.Cos(dec0) / rho);
                    double ra = rho == 0 ? ra0 : ra0 + Math.Atan2(x * Math.Sin(c), rho * Math.Cos(dec0) * Math.Cos(c) - y * Math.Sin(dec0) * Math.Sin(c));
                    Panels.Add(new FramingRectangle {
                        Id = Panels.Count + 1,
                        Coordinates = new Coordinates((ra * 180 / Math.PI % 360 + 360) % 360, dec * 180 / Math.PI, center.Epoch, Coordinates.RAType.Degrees),
                        DSOPositionAngle = rotationDegrees
                    });
                }
            }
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
