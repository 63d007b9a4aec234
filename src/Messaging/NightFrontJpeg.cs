using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RenvaLix.NINA.Nightfront.Messaging {

    /// <summary>
    /// A stretched light as a JPEG small enough for the services it goes to.
    /// </summary>
    internal static class NightFrontJpeg {

        /// <summary>The JPEG quality every attempt is encoded at.</summary>
        public const int Quality = 85;

        /// <summary>How many times the picture is halved before it is given up on.</summary>
        public const int MaxHalvings = 4;

        /// <summary>
        /// The image as a JPEG of at most <paramref name="maxBytes"/> bytes: encoded whole, then
        /// halved in width and height until it fits. Null for no image, or one that still does not
        /// fit after <see cref="MaxHalvings"/> halvings.
        /// </summary>
        public static byte[] Encode(BitmapSource image, long maxBytes) {
            if (image == null) {
                return null;
            }
            var source = image;
            for (var halvings = 0; halvings <= MaxHalvings; halvings++) {
                var encoder = new JpegBitmapEncoder { QualityLevel = Quality };
                encoder.Frames.Add(BitmapFrame.Create(source));
                using (var stream = new MemoryStream()) {
                    encoder.Save(stream);
                    if (stream.Length <= maxBytes) {
                        return stream.ToArray();
                    }
                }
                source = new TransformedBitmap(source, new ScaleTransform(0.5, 0.5));
            }
            return null;
        }
    }
}
