// Stand-in for the host program's astrometry (NINA.Astrometry): coordinates, targets and the night's
// times, only with the members the plug-in calls.
namespace NINA.Astrometry {
    public enum Epoch {
        JNOW,
        J2000
    }

    /// <summary>A sky position in right ascension (hours) and declination (degrees).</summary>
    public partial class Coordinates {
        public enum RAType {
            Degrees,
            Hours
        }

        public enum ProjectionType {
            Gnomonic
        }

        /// <summary>The same position in another epoch; precession is left out, which the callers' tolerances allow.</summary>
        public Coordinates Transform(Epoch epoch) => new Coordinates(RA, Dec, epoch, RAType.Hours);

        public string RAString => TimeSpan.FromHours(RA).ToString(@"hh\:mm\:ss");
        public string DecString => $"{(Dec < 0 ? "-" : "+")}{Math.Abs(Dec):0.0000}°";

        /// <summary>
        /// The pixel this position falls on in a frame centred on <paramref name="center"/>, by the
        /// gnomonic (tangent plane) projection, with the frame rotated by <paramref name="rotationDegrees"/>.
        /// </summary>
        public System.Windows.Point XYProjection(Coordinates center, System.Windows.Point centerPointPixels, double horizArcsecPixel, double vertArcsecPixel, double rotationDegrees, ProjectionType projection) {
            double ra = RADegrees * Math.PI / 180, dec = Dec * Math.PI / 180;
            double ra0 = center.RADegrees * Math.PI / 180, dec0 = center.Dec * Math.PI / 180;
            double cosC = Math.Sin(dec0) * Math.Sin(dec) + Math.Cos(dec0) * Math.Cos(dec) * Math.Cos(ra - ra0);
            double xi = Math.Cos(dec) * Math.Sin(ra - ra0) / cosC;
            double eta = (Math.Cos(dec0) * Math.Sin(dec) - Math.Sin(dec0) * Math.Cos(dec) * Math.Cos(ra - ra0)) / cosC;
            double xArcsec = -xi * 180 / Math.PI * 3600, yArcsec = -eta * 180 / Math.PI * 3600;
            double angle = rotationDegrees * Math.PI / 180;
            double x = xArcsec * Math.Cos(angle) - yArcsec * Math.Sin(angle);
            double y = xArcsec * Math.Sin(angle) + yArcsec * Math.Cos(angle);
            return new System.Windows.Point(centerPointPixels.X + x / horizArcsecPixel, centerPointPixels.Y + y / vertArcsecPixel);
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
    public partial class DeepSkyObject {
        public DeepSkyObject(string name, Coordinates coordinates, string imageRepository, object customHorizon) {
            Name = name;
            Coordinates = coordinates;
        }

        public string Name { get; set; }
        public Coordinates Coordinates { get; set; }
        public double RotationPositionAngle { get; set; }
    }

    /// <summary>A target container's target: name, coordinates and position angle.</summary>
    public partial class InputTarget {
        public string TargetName { get; set; }
        public InputCoordinates InputCoordinates { get; set; } = new InputCoordinates();
        public double PositionAngle { get; set; }
        public bool Expanded { get; set; }
    }

    public partial class InputCoordinates {
        public Coordinates Coordinates { get; set; }
        public int RAHours => (int)Math.Floor(Coordinates?.RA ?? 0);
        public int RAMinutes => (int)Math.Floor((Coordinates?.RA ?? 0) * 60 % 60);
        public double RASeconds => (Coordinates?.RA ?? 0) * 3600 % 60;
        public bool NegativeDec => (Coordinates?.Dec ?? 0) < 0;
        public int DecDegrees => (int)Math.Floor(Math.Abs(Coordinates?.Dec ?? 0));
        public int DecMinutes => (int)Math.Floor(Math.Abs(Coordinates?.Dec ?? 0) * 60 % 60);
        public double DecSeconds => Math.Abs(Coordinates?.Dec ?? 0) * 3600 % 60;
        public InputCoordinates Clone() => new InputCoordinates { Coordinates = Coordinates == null ? null : new Coordinates(Coordinates.RA, Coordinates.Dec, Coordinates.Epoch, Coordinates.RAType.Hours) };
    }

    /// <summary>The night's twilight times as the host computes them.</summary>
    public partial class NighttimeData {
    }
}

namespace NINA.Astrometry.Interfaces {
    public partial interface INighttimeCalculator {
    }
}
