// Stand-in for the host program's imaging mediator: it "takes" a frame by drawing the stars a caller
// placed on a flat sky, each star's peak growing with the exposure and clipping at the full scale of
// the bit depth, so the plug-in's exposure ladder measures real pixels.
using NINA.Core.Model;
using NINA.Equipment.Interfaces.Mediator;
using NINA.Equipment.Model;
using NINA.Image.ImageData;
using NINA.Image.Interfaces;

namespace NINA.Equipment.Mediator {
    public partial class ImagingMediator : IImagingMediator {
        /// <summary>A star at a pixel position whose peak rises this many ADU above the sky per second.</summary>
        public sealed record Star(double X, double Y, double PeakPerSecond);

        public int Width { get; set; } = 200;
        public int Height { get; set; } = 200;
        public int BitDepth { get; set; } = 16;

        /// <summary>The sky level, in ADU, whatever the exposure.</summary>
        public double Background { get; set; } = 500;

        /// <summary>The stars' Gaussian width (sigma), in pixels.</summary>
        public double StarSigma { get; set; } = 1.5;

        public List<Star> Stars { get; } = new List<Star>();

        /// <summary>Every frame asked for, in order.</summary>
        public List<CaptureSequence> Taken { get; } = new List<CaptureSequence>();

        public Task<IExposureData> CaptureImage(CaptureSequence sequence, CancellationToken token, IProgress<ApplicationStatus> progress) {
            token.ThrowIfCancellationRequested();
            Taken.Add(sequence);
            double full = (1 << BitDepth) - 1;
            var data = new ushort[Width * Height];
            int reach = (int)Math.Ceiling(4 * StarSigma);
            for (int y = 0; y < Height; y++) {
                for (int x = 0; x < Width; x++) {
                    double value = Background;
                    foreach (var star in Stars) {
                        double dx = x - star.X, dy = y - star.Y;
                        if (Math.Abs(dx) <= reach && Math.Abs(dy) <= reach) {
                            value += star.PeakPerSecond * sequence.ExposureTime * Math.Exp(-(dx * dx + dy * dy) / (2 * StarSigma * StarSigma));
                        }
                    }
                    data[y * Width + x] = (ushort)Math.Min(full, Math.Round(value));
                }
            }
            var frame = new Frame(data, new ImageProperties { Width = Width, Height = Height, BitDepth = BitDepth },
                new ImageMetaData { Image = new ImageParameter { ExposureTime = sequence.ExposureTime, ImageType = sequence.ImageType } });
            return Task.FromResult<IExposureData>(frame);
        }

        /// <summary>One frame: as the camera returned it, as image data and as its pixel array.</summary>
        private sealed class Frame : IExposureData, IImageData, IImageArray {
            public Frame(ushort[] data, ImageProperties properties, ImageMetaData metaData) {
                FlatArray = data;
                Properties = properties;
                MetaData = metaData;
            }

            public ushort[] FlatArray { get; }
            public ImageProperties Properties { get; }
            public ImageMetaData MetaData { get; }
            public IImageArray Data => this;

            /// <summary>Rendering for display takes WPF, which the stand-in does not load.</summary>
            public IRenderedImage RenderImage() => throw new NotSupportedException("the stand-in camera's frames are not rendered");

            public Task<IImageData> ToImageData(IProgress<ApplicationStatus> progress = null, CancellationToken token = default) =>
                Task.FromResult<IImageData>(this);
        }
    }
}
