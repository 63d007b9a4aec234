// Stand-in for the host program's image settings (NINA.Profile): how the host stretches a capture
// for display, held in memory so a caller can set them.
namespace NINA.Profile.Interfaces {
    public partial interface IProfile {
        IImageSettings ImageSettings { get; }
    }

    public partial interface IImageSettings {
        double AutoStretchFactor { get; }
        double BlackClipping { get; }
        bool UnlinkedStretch { get; }
    }
}

namespace NINA.Profile {
    using NINA.Profile.Interfaces;

    public partial class Profile {
        public ImageSettings ImageSettings { get; } = new ImageSettings();
        IImageSettings IProfile.ImageSettings => ImageSettings;
    }

    public partial class ImageSettings : IImageSettings {
        public double AutoStretchFactor { get; set; } = 0.2;
        public double BlackClipping { get; set; } = -2.8;
        public bool UnlinkedStretch { get; set; }
    }
}
