// Stand-in for the host program's image rendering (NINA.Image): a frame rendered for display and
// stretched as the host stretches the last capture. The plug-in's phone images call these.
namespace NINA.Image.Interfaces {
    public partial interface IImageData {
        /// <summary>The frame rendered for display, unstretched.</summary>
        IRenderedImage RenderImage();
    }

    public partial interface IRenderedImage {
        /// <summary>The rendered frame stretched by the given factor and black clipping.</summary>
        Task<IRenderedImage> Stretch(double factor, double blackClipping, bool unlinked);
    }
}
