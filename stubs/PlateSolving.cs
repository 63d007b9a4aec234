// Stand-in for the host program's plate solving (NINA.PlateSolving): the result types the plug-in reads.
namespace NINA.PlateSolving {
    public partial class PlateSolveResult {
        public bool Success { get; set; }
        public NINA.Astrometry.Coordinates Coordinates { get; set; }
        public double PositionAngle { get; set; }
        public double Pixscale { get; set; }
        public bool Flipped { get; set; }
        public DateTime SolveTime { get; set; }
    }
}

namespace NINA.PlateSolving.Interfaces {
    public partial interface IPlateSolverFactory {
    }
}

namespace NINA.WPF.Base.ViewModel {
    public partial class PlateSolvingStatusVM {
        public NINA.PlateSolving.PlateSolveResult PlateSolveResult { get; set; }
    }
}
