// Stand-in for the host program's profile store (NINA.Profile): only the settings the plug-in reads,
// held in memory so a caller can set them.
using System.Collections.ObjectModel;
using NINA.Core.Utility;
using NINA.Core.Model.Equipment;

namespace NINA.Profile.Interfaces {
    public partial interface IProfileService {
        IProfile ActiveProfile { get; }
        event EventHandler ProfileChanged;
    }

    public partial interface IProfile {
        Guid Id { get; }
        string Name { get; }
        IAstrometrySettings AstrometrySettings { get; }
        ICameraSettings CameraSettings { get; }
        IFilterWheelSettings FilterWheelSettings { get; }
        IFocuserSettings FocuserSettings { get; }
        IRotatorSettings RotatorSettings { get; }
        IPlateSolveSettings PlateSolveSettings { get; }
        ITelescopeSettings TelescopeSettings { get; }
        IApplicationSettings ApplicationSettings { get; }
    }

    public partial interface IAstrometrySettings {
        double Latitude { get; set; }
        double Longitude { get; set; }
        double Elevation { get; set; }
        string HorizonFilePath { get; set; }
    }

    public partial interface ICameraSettings {
        Guid Id { get; set; }
        double PixelSize { get; set; }
        short? ReadoutModeForNormalImages { get; set; }
    }

    public partial interface IFilterWheelSettings {
        string Id { get; set; }
        ObserveAllCollection<FilterInfo> FilterWheelFilters { get; set; }
    }

    public partial interface IFocuserSettings {
        int AutoFocusStepSize { get; set; }
        bool UseFilterWheelOffsets { get; set; }
    }

    public partial interface IRotatorSettings {
        string Id { get; set; }
        NINA.Core.Enum.RotatorRangeTypeEnum RangeType { get; set; }
    }

    public partial interface IPlateSolveSettings {
        double Threshold { get; set; }
        short Binning { get; set; }
    }

    public partial interface ITelescopeSettings {
        double FocalLength { get; set; }
    }

    public partial interface IApplicationSettings {
        int DevicePollingInterval { get; set; }
    }
}

namespace NINA.Profile {
    using NINA.Profile.Interfaces;

    /// <summary>An in-memory profile whose settings a caller sets.</summary>
    public partial class Profile : IProfile {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; } = "Default";
        public AstrometrySettings AstrometrySettings { get; } = new AstrometrySettings();
        public CameraSettings CameraSettings { get; } = new CameraSettings();
        public FilterWheelSettings FilterWheelSettings { get; } = new FilterWheelSettings();
        public FocuserSettings FocuserSettings { get; } = new FocuserSettings();
        public RotatorSettings RotatorSettings { get; } = new RotatorSettings();
        public PlateSolveSettings PlateSolveSettings { get; } = new PlateSolveSettings();
        public TelescopeSettings TelescopeSettings { get; } = new TelescopeSettings();
        public ApplicationSettings ApplicationSettings { get; } = new ApplicationSettings();
        IAstrometrySettings IProfile.AstrometrySettings => AstrometrySettings;
        ICameraSettings IProfile.CameraSettings => CameraSettings;
        IFilterWheelSettings IProfile.FilterWheelSettings => FilterWheelSettings;
        IFocuserSettings IProfile.FocuserSettings => FocuserSettings;
        IRotatorSettings IProfile.RotatorSettings => RotatorSettings;
        IPlateSolveSettings IProfile.PlateSolveSettings => PlateSolveSettings;
        ITelescopeSettings IProfile.TelescopeSettings => TelescopeSettings;
        IApplicationSettings IProfile.ApplicationSettings => ApplicationSettings;
    }

    public partial class AstrometrySettings : IAstrometrySettings {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double Elevation { get; set; }
        public string HorizonFilePath { get; set; } = string.Empty;
    }

    public partial class CameraSettings : ICameraSettings {
        public Guid Id { get; set; } = Guid.NewGuid();
        public double PixelSize { get; set; } = 3.76;
        public short? ReadoutModeForNormalImages { get; set; }
    }

    public partial class FilterWheelSettings : IFilterWheelSettings {
        public string Id { get; set; } = "No_Device";
        public ObserveAllCollection<FilterInfo> FilterWheelFilters { get; set; } = new ObserveAllCollection<FilterInfo>();
    }

    public partial class FocuserSettings : IFocuserSettings {
        public int AutoFocusStepSize { get; set; } = 10;
        public bool UseFilterWheelOffsets { get; set; }
    }

    public partial class RotatorSettings : IRotatorSettings {
        public string Id { get; set; } = "No_Device";
        public NINA.Core.Enum.RotatorRangeTypeEnum RangeType { get; set; }
    }

    public partial class PlateSolveSettings : IPlateSolveSettings {
        public double Threshold { get; set; } = 1;
        public short Binning { get; set; } = 1;
    }

    public partial class TelescopeSettings : ITelescopeSettings {
        public double FocalLength { get; set; } = 500;
    }

    public partial class ApplicationSettings : IApplicationSettings {
        public int DevicePollingInterval { get; set; } = 2;
    }

    /// <summary>An in-memory profile service holding one profile.</summary>
    public partial class ProfileService : IProfileService {
        private IProfile activeProfile = new Profile();

        public IProfile ActiveProfile {
            get => activeProfile;
            set {
                activeProfile = value;
                ProfileChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler ProfileChanged;
    }
}

namespace NINA.Core.Utility {
    /// <summary>An observable collection the host uses for lists in a profile.</summary>
    public partial class ObserveAllCollection<T> : ObservableCollection<T> {
        /// <summary>
        /// Nothing here watches the items, so a change to an item's own properties raises no event.
        /// The host's collection also reports such item changes as collection changes.
        /// </summary>
        public ObserveAllCollection() { }
        public ObserveAllCollection(IEnumerable<T> items) : base(items) { }
    }
}
