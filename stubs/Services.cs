// Stands in for the host services that the plug-in's importing constructors take and hand on to the
// host's own items without calling a member of them: the dome follower, the plate solver factory, the
// window service factory, the night-time calculator and the planetarium factory.
namespace NINA.Equipment.Equipment.MyDome {
    /// <summary>The host's dome follower.</summary>
    public partial class DomeFollower : NINA.Equipment.Interfaces.IDomeFollower {
    }
}

namespace NINA.PlateSolving {
    /// <summary>The host's plate solver factory.</summary>
    public partial class PlateSolverFactory : NINA.PlateSolving.Interfaces.IPlateSolverFactory {
    }
}

namespace NINA.Core.Utility.WindowService {
    /// <summary>The host's window service factory.</summary>
    public partial class WindowServiceFactory : IWindowServiceFactory {
    }
}

namespace NINA.Astrometry {
    /// <summary>The host's night-time calculator.</summary>
    public partial class NighttimeCalculator : NINA.Astrometry.Interfaces.INighttimeCalculator {
    }
}

namespace NINA.Equipment.Equipment {
    /// <summary>The host's planetarium factory.</summary>
    public partial class PlanetariumFactory : NINA.Equipment.Interfaces.IPlanetariumFactory {
    }
}
