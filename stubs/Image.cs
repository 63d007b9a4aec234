// Stand-in for the host program's image layer (NINA.Image): the image data and metadata that the
// plug-in reads from a saved frame.
namespace NINA.Image.ImageData {
    /// <summary>What the host knows about a frame when it saves it.</summary>
    public partial class ImageMetaData {
        public ImageParameter Image { get; set; } = new ImageParameter();
        public TargetParameter Target { get; set; } = new TargetParameter();
        public FilterWheelParameter FilterWheel { get; set; } = new FilterWheelParameter();
        public CameraParameter Camera { get; set; } = new CameraParameter();
    }

    public partial class ImageParameter {
        public DateTime ExposureStart { get; set; }
        public double ExposureTime { get; set; }
        public string ImageType { get; set; } = "LIGHT";
        public int Id { get; set; }
    }

    public partial class TargetParameter {
        public string Name { get; set; }
    }

    public partial class FilterWheelParameter {
        public string Filter { get; set; }
    }

    public partial class CameraParameter {
        public int Gain { get; set; } = -1;
        public int Offset { get; set; } = -1;
        public int BinX { get; set; } = 1;
        public int BinY { get; set; } = 1;
        public double Temperature { get; set; } = double.NaN;
    }
}

namespace NINA.Image.Interfaces {
    using NINA.Image.ImageData;

    /// <summary>A frame's pixels and metadata.</summary>
    public partial interface IImageData {
        ImageProperties Properties { get; }
        ImageMetaData MetaData { get; }
        IImageArray Data { get; }
    }

    public partial interface IImageArray {
        ushort[] FlatArray { get; }
    }

    public partial class ImageProperties {
        public int Width { get; set; }
        public int Height { get; set; }
        public int BitDepth { get; set; } = 16;
    }

    public partial interface IRenderedImage {
        IImageData RawImageData { get; }
        System.Windows.Media.Imaging.BitmapSource Image { get; }
    }
}
