using System.Threading.Tasks;
using NINA.Image.Interfaces;
using NINA.Profile.Interfaces;

namespace RenvaLix.NINA.Nightfront.Messaging {

    /// <summary>
    /// A light as NINA shows the last capture: rendered by NINA and stretched with the profile's
    /// own image settings.
    /// </summary>
    internal static class NightFrontImageStretch {

        /// <summary>Renders the frame and stretches it with the profile's stretch factor, black clipping and linking.</summary>
        public static Task<IRenderedImage> Stretch(IImageData data, IProfile profile) {
            var settings = profile.ImageSettings;
            return data.RenderImage().Stretch(settings.AutoStretchFactor, settings.BlackClipping, settings.UnlinkedStretch);
        }
    }
}
