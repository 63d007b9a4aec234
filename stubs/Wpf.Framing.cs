// Stands in for the host: the framing assistant's members the plug-in's targets page calls to frame a
// target or a mosaic grid, and the application mediator's switch to the framing tab.
using NINA.Astrometry;

namespace NINA.WPF.Base.Interfaces.ViewModel {
    public partial interface IFramingAssistantVM {
        /// <summary>Frames the given target at its coordinates and rotation; false when it could not.</summary>
        Task<bool> SetCoordinates(DeepSkyObject dso);

        /// <summary>The unit the grid's overlap is taken in: "%" (<see cref="OverlapPercentage"/>) or "px" (<see cref="OverlapPixels"/>).</summary>
        string OverlapUnit { get; set; }

        double OverlapPixels { get; set; }
    }
}

namespace NINA.WPF.Base.Interfaces.Mediator {
    public partial interface IApplicationMediator {
        void ChangeTab(NINA.Core.Enum.ApplicationTab tab);
    }
}

namespace NINA.Core.Enum {
    /// <summary>The host's main tabs the plug-in switches to.</summary>
    public enum ApplicationTab {
        FRAMINGASSISTANT
    }
}
