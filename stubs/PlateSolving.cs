// Stand-in for the host program's plate solving (NINA.PlateSolving): the result types the plug-in reads.
namespace NINA.PlateSolving {
    public class PlateSolveResult {
        public bool Success { get; set; }
        public NINA.Astrometry.Coordinates Coordinates { get; set; }
        public double PositionAngle { get; set; }
    }
}

namespace NINA.PlateSolving.Interfaces {
    public interface IPlateSolverFactory {
    }
}
