// Stand-in for the host program's WPF base (NINA.WPF.Base): the mediators and view models the plug-in
// is handed, only with the members it calls.
using NINA.Image.ImageData;
using NINA.Image.Interfaces;

namespace NINA.WPF.Base.Interfaces.Mediator {
    public interface IApplicationMediator {
    }

    public class ImageSavedEventArgs : EventArgs {
        public Uri PathToImage { get; set; }
        public ImageMetaData MetaData { get; set; }
        public string Filter { get; set; }
        public double Duration { get; set; }
    }

    public class BeforeImageSavedEventArgs : EventArgs {
        public BeforeImageSavedEventArgs(IImageData image) => Image = image;
        public IImageData Image { get; }
    }

    /// <summary>Tells its subscribers about every frame the host saves.</summary>
    public interface IImageSaveMediator {
        event EventHandler<ImageSavedEventArgs> ImageSaved;
        event Func<object, BeforeImageSavedEventArgs, Task> BeforeImageSaved;
    }
}

namespace NINA.WPF.Base.Interfaces.ViewModel {
    public interface IFramingAssistantVM {
    }

    public interface IImageHistoryVM {
    }
}

namespace NINA.WPF.Base.Interfaces {
    public interface IAutoFocusVMFactory {
    }
}

namespace NINA.Equipment.Interfaces.ViewModel {
    public interface IDockableVM {
        string Title { get; }
    }
}

namespace NINA.WPF.Base.ViewModel {
    using NINA.Profile.Interfaces;

    /// <summary>Base of a dockable panel.</summary>
    public abstract class DockableVM : NINA.Equipment.Interfaces.ViewModel.IDockableVM, System.ComponentModel.INotifyPropertyChanged {
        protected DockableVM(IProfileService profileService) => ProfileService = profileService;
        protected IProfileService ProfileService { get; }
        public string Title { get; set; }
        public bool IsVisible { get; set; }
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null) =>
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }
}

namespace NINA.Core.Utility.WindowService {
    public interface IWindowServiceFactory {
    }
}

namespace NINA.Equipment.Interfaces {
    public interface IPlanetariumFactory {
    }
}

namespace NINA.Sequencer.Interfaces.Mediator {
    public interface ISequenceMediator {
        bool IsAdvancedSequenceRunning();
    }
}
