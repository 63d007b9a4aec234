// Stand-in for the host program's WPF base (NINA.WPF.Base): the mediators and view models the plug-in
// is handed, only with the members it calls.
using NINA.Image.ImageData;
using NINA.Image.Interfaces;
using System.IO;

namespace NINA.WPF.Base.Interfaces.Mediator {
    public partial interface IApplicationMediator {
    }

    public partial class StarDetectionAnalysis {
        public double HFR { get; set; } = double.NaN;
        public int DetectedStars { get; set; }
    }

    public partial class ImageSavedEventArgs : EventArgs {
        public StarDetectionAnalysis StarDetectionAnalysis { get; set; }
        public Uri PathToImage { get; set; }
        public ImageMetaData MetaData { get; set; }
        public string Filter { get; set; }
        public double Duration { get; set; }
    }

    public partial class BeforeImageSavedEventArgs : EventArgs {
        public BeforeImageSavedEventArgs(IImageData image) => Image = image;
        public IImageData Image { get; }
    }

    /// <summary>Tells its subscribers about every frame the host saves.</summary>
    public partial interface IImageSaveMediator {
        event EventHandler<ImageSavedEventArgs> ImageSaved;
        event Func<object, BeforeImageSavedEventArgs, Task> BeforeImageSaved;
    }
}

namespace NINA.WPF.Base.Interfaces.ViewModel {
    using NINA.Astrometry;

    /// <summary>One panel the framing assistant drew.</summary>
    public partial class FramingRectangle {
        public int Id { get; set; }
        public Coordinates Coordinates { get; set; }
        public double DSOPositionAngle { get; set; }
    }

    public partial class DeepSkyObjectSearchVM {
        public string TargetName { get; set; }
    }

    /// <summary>The framing assistant's state, as the plug-in reads and sets it.</summary>
    public partial interface IFramingAssistantVM {
        DeepSkyObject DSO { get; }
        DeepSkyObjectSearchVM DeepSkyObjectSearchVM { get; }
        FramingRectangle Rectangle { get; }
        bool RectangleCalculated { get; }
        IEnumerable<FramingRectangle> CameraRectangles { get; }
        int HorizontalPanels { get; set; }
        int VerticalPanels { get; set; }
        double OverlapPercentage { get; set; }
        int CameraWidth { get; }
        int CameraHeight { get; }
        double CameraPixelSize { get; }
        double FocalLength { get; }
    }

    public partial interface IImageHistoryVM {
    }
}

namespace NINA.WPF.Base.Interfaces {
    public partial interface IAutoFocusVMFactory {
    }
}

namespace NINA.Equipment.Interfaces.ViewModel {
    public partial interface IDockableVM {
        string Title { get; }
    }
}

namespace NINA.WPF.Base.ViewModel {
    using NINA.Profile.Interfaces;

    /// <summary>Base of a dockable panel.</summary>
    public abstract partial class DockableVM : NINA.Equipment.Interfaces.ViewModel.IDockableVM, System.ComponentModel.INotifyPropertyChanged {
        protected DockableVM(IProfileService profileService) => ProfileService = profileService;
        protected IProfileService ProfileService { get; }
        public string Title { get; set; }
        /// <summary>
        /// Setting this raises no PropertyChanged in this stub, unlike NINA's DockableVM, whose
        /// IsVisible setter does.
        /// </summary>
        public bool IsVisible { get; set; }
        public bool HasSettings { get; set; }
        public System.Windows.Media.GeometryGroup ImageGeometry { get; set; }
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string propertyName = null) =>
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
    }
}

namespace NINA.Core.Utility.WindowService {
    public partial interface IWindowServiceFactory {
    }
}

namespace NINA.Equipment.Interfaces {
    public partial interface IPlanetariumFactory {
    }
}

namespace NINA.Sequencer.Interfaces.Mediator {
    public partial interface ISequenceMediator {
        bool IsAdvancedSequenceRunning();
        IList<NINA.Sequencer.Container.IDeepSkyObjectContainer> GetAllTargetsInAdvancedSequence();
    }
}

namespace NINA.WPF.Base.ViewModel.AutoFocus {
    /// <summary>The host's autofocus view model: where it writes its run reports.</summary>
    public partial class AutoFocusVM {
        /// <summary>
        /// This stub lets the path be set; in NINA it is a static read-only field.
        /// </summary>
        public static string ReportDirectory { get; set; } = Path.Combine(Path.GetTempPath(), "NINA", "AutoFocus");
    }
}
