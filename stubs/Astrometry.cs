// Stand-in for the host program's astrometry (NINA.Astrometry): coordinates, targets and the night's
// times, only with the members the plug-in calls.
namespace NINA.Astrometry {
    public enum Epoch {
        JNOW,
        J2000
    }

    /// <summary>A sky position in right ascension (hours) and declination (degrees).</summary>
    public class Coordinates {
        public enum RAType {
            Degrees,
            Hours
        }

        public Coordinates(double ra, double dec, Epoch epoch, RAType raType) {
            RA = raType == RAType.Degrees ? ra / 15.0 : ra;
            Dec = dec;
            Epoch = epoch;
        }

        public double RA { get; set; }
        public double RADegrees => RA * 15.0;
        public double Dec { get; set; }
        public Epoch Epoch { get; set; }
    }

    /// <summary>A named target of the framing assistant.</summary>
    public class DeepSkyObject {
        public DeepSkyObject(string name, Coordinates coordinates, string imageRepository, object customHorizon) {
            Name = name;
            Coordinates = coordinates;
        }

        public string Name { get; set; }
        public Coordinates Coordinates { get; set; }
        public double RotationPositionAngle { get; set; }
    }

    /// <summary>A target container's target: name, coordinates and position angle.</summary>
    public class InputTarget {
        public string TargetName { get; set; }
        public InputCoordinates InputCoordinates { get; set; } = new InputCoordinates();
        public double PositionAngle { get; set; }
        public bool Expanded { get; set; }
    }

    public class InputCoordinates {
        public Coordinates Coordinates { get; set; }
    }

    /// <summary>The night's twilight times as the host computes them.</summary>
    public class NighttimeData {
    }
}

namespace NINA.Astrometry.Interfaces {
    public interface INighttimeCalculator {
    }
}
