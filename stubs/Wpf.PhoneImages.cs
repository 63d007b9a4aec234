// Stand-in for the host program's image-save mediator (NINA.WPF.Base): it tells its subscribers about
// a frame before it is written and after, as the host does when it saves a capture.
using NINA.Image.Interfaces;
using NINA.WPF.Base.Interfaces.Mediator;

namespace NINA.WPF.Base.Mediator {
    public partial class ImageSaveMediator : IImageSaveMediator {
        public event EventHandler<ImageSavedEventArgs> ImageSaved;
        public event Func<object, BeforeImageSavedEventArgs, Task> BeforeImageSaved;

        /// <summary>Saves a frame: the before pass with its data, then the announcement without.</summary>
        public async Task Save(IImageData image, ImageSavedEventArgs saved) {
            if (BeforeImageSaved != null) {
                await BeforeImageSaved(this, new BeforeImageSavedEventArgs(image));
            }
            ImageSaved?.Invoke(this, saved);
        }
    }
}
