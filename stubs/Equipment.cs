// Stand-in for the host program's equipment layer (NINA.Equipment): device infos, devices and mediators,
// only with the members the plug-in calls. Each mediator answers from an in-memory device state that a
// caller sets (Info, Device); nothing talks to hardware.
using NINA.Core.Model;
using NINA.Core.Model.Equipment;
using NINA.Equipment.Equipment.MyCamera;
using NINA.Equipment.Equipment.MyFilterWheel;
using NINA.Equipment.Equipment.MyFocuser;
using NINA.Equipment.Equipment.MyRotator;
using NINA.Equipment.Equipment.MySafetyMonitor;
using NINA.Equipment.Equipment.MyTelescope;
using NINA.Equipment.Equipment.MyWeatherData;
using NINA.Equipment.Equipment.MyDome;
using NINA.Equipment.Interfaces;

namespace NINA.Equipment.Equipment {
    /// <summary>What every device info holds.</summary>
    public partial class DeviceInfo {
        public bool Connected { get; set; }
        public string Name { get; set; }
        public string DeviceId { get; set; }
    }
}

namespace NINA.Equipment.Equipment.MyCamera {
    public partial class CameraInfo : NINA.Equipment.Equipment.DeviceInfo {
        public double Temperature { get; set; } = double.NaN;
        public double TemperatureSetPoint { get; set; } = double.NaN;
        public bool CoolerOn { get; set; }
        public bool CanSetTemperature { get; set; }
        public short ReadoutModeForNormalImages { get; set; }
        public double ExposureMin { get; set; }
        public double ExposureMax { get; set; } = 3600;
    }
}

namespace NINA.Equipment.Equipment.MyFocuser {
    public partial class FocuserInfo : NINA.Equipment.Equipment.DeviceInfo {
        public int Position { get; set; }
        public double Temperature { get; set; } = double.NaN;
        public bool IsMoving { get; set; }
    }

    /// <summary>The outcome of an autofocus run, as the host reports it to focuser consumers.</summary>
    public partial class AutoFocusInfo {
        public AutoFocusInfo(double temperature, double position, string filter, DateTime timestamp) {
            Temperature = temperature;
            Position = position;
            Filter = filter;
            Timestamp = timestamp;
        }

        public double Temperature { get; }
        public double Position { get; }
        public string Filter { get; }
        public DateTime Timestamp { get; }
    }
}

namespace NINA.Equipment.Equipment.MyFilterWheel {
    public partial class FilterWheelInfo : NINA.Equipment.Equipment.DeviceInfo {
        public FilterInfo SelectedFilter { get; set; }
    }
}

namespace NINA.Equipment.Equipment.MyRotator {
    public partial class RotatorInfo : NINA.Equipment.Equipment.DeviceInfo {
        public float Position { get; set; }
        public float MechanicalPosition { get; set; }
    }
}

namespace NINA.Equipment.Equipment.MySafetyMonitor {
    public partial class SafetyMonitorInfo : NINA.Equipment.Equipment.DeviceInfo {
        public bool IsSafe { get; set; }
    }
}

namespace NINA.Equipment.Equipment.MyTelescope {
    public partial class TelescopeInfo : NINA.Equipment.Equipment.DeviceInfo {
        public bool AtPark { get; set; }
        public bool CanPark { get; set; }
        public bool TrackingEnabled { get; set; }
        public bool CanSetTrackingEnabled { get; set; }
    }
}

namespace NINA.Equipment.Equipment.MyWeatherData {
    public partial class WeatherDataInfo : NINA.Equipment.Equipment.DeviceInfo {
        public double Temperature { get; set; } = double.NaN;
        public double Humidity { get; set; } = double.NaN;
        public double DewPoint { get; set; } = double.NaN;
        public double Pressure { get; set; } = double.NaN;
        public double WindSpeed { get; set; } = double.NaN;
        public double WindDirection { get; set; } = double.NaN;
        public double WindGust { get; set; } = double.NaN;
        public double CloudCover { get; set; } = double.NaN;
        public double RainRate { get; set; } = double.NaN;
        public double SkyBrightness { get; set; } = double.NaN;
        public double SkyQuality { get; set; } = double.NaN;
        public double SkyTemperature { get; set; } = double.NaN;
        public double StarFWHM { get; set; } = double.NaN;
    }
}

namespace NINA.Equipment.Equipment.MyDome {
    public partial class DomeInfo : NINA.Equipment.Equipment.DeviceInfo {
    }
}

namespace NINA.Equipment.Interfaces {
    public partial interface IDevice {
        bool Connected { get; }
        string Name { get; }
    }

    public partial interface ICamera : IDevice {
        double TemperatureSetPoint { get; set; }
        bool CoolerOn { get; set; }
    }

    public partial interface IFocuser : IDevice {
        int MaxIncrement { get; }
    }

    /// <summary>Told by the focuser mediator about the focuser and autofocus runs.</summary>
    public partial interface IFocuserConsumer : IDisposable {
        void UpdateDeviceInfo(FocuserInfo deviceInfo);
        void AutoFocusRunStarting();
        void UpdateEndAutoFocusRun(AutoFocusInfo info);
        void UpdateUserFocused(FocuserInfo info);
    }

    public enum TrackingMode {
        Sidereal,
        Lunar,
        Solar,
        King,
        Custom,
        Stopped
    }

    public partial interface IDomeFollower {
    }
}

namespace NINA.Equipment.Interfaces.ViewModel {
    public partial interface ICameraVM { }
    public partial interface IFocuserVM { }
    public partial interface IFilterWheelVM { }
    public partial interface IRotatorVM { }
    public partial interface ISafetyMonitorVM { }
    public partial interface IWeatherDataVM { }
    public partial interface IDomeVM { }
    public partial interface ITelescopeVM { }
}

namespace NINA.Equipment.Interfaces.Mediator {
    public partial interface ISafetyMonitorConsumer {
    }

    public partial interface IDeviceMediator<TViewModel, TConsumer, TInfo> {
        TInfo GetInfo();
        IDevice GetDevice();
        event Func<object, EventArgs, Task> Connected;
        event Func<object, EventArgs, Task> Disconnected;
    }

    public partial interface ICameraMediator : IDeviceMediator<NINA.Equipment.Interfaces.ViewModel.ICameraVM, ICameraConsumer, CameraInfo> {
        Task<bool> CoolCamera(double temperature, TimeSpan duration, IProgress<ApplicationStatus> progress, CancellationToken token);
    }

    public partial interface IFocuserMediator : IDeviceMediator<NINA.Equipment.Interfaces.ViewModel.IFocuserVM, IFocuserConsumer, FocuserInfo> {
        void RegisterConsumer(IFocuserConsumer consumer);
        void RemoveConsumer(IFocuserConsumer consumer);
        Task<int> MoveFocuser(int position, CancellationToken token);
        Task<int> MoveFocuserRelative(int offset, CancellationToken token);
    }

    public partial interface IFilterWheelMediator : IDeviceMediator<NINA.Equipment.Interfaces.ViewModel.IFilterWheelVM, IFilterWheelConsumer, FilterWheelInfo> {
        Task<FilterInfo> ChangeFilter(FilterInfo filter, CancellationToken token = default, IProgress<ApplicationStatus> progress = null);
    }

    public partial interface IRotatorMediator : IDeviceMediator<NINA.Equipment.Interfaces.ViewModel.IRotatorVM, IRotatorConsumer, RotatorInfo> {
    }

    public partial interface ISafetyMonitorMediator : IDeviceMediator<NINA.Equipment.Interfaces.ViewModel.ISafetyMonitorVM, ISafetyMonitorConsumer, SafetyMonitorInfo> {
    }

    public partial interface IWeatherDataMediator : IDeviceMediator<NINA.Equipment.Interfaces.ViewModel.IWeatherDataVM, IWeatherDataConsumer, WeatherDataInfo> {
    }

    public partial interface IDomeMediator : IDeviceMediator<NINA.Equipment.Interfaces.ViewModel.IDomeVM, IDomeConsumer, DomeInfo> {
    }

    public partial interface ITelescopeMediator : IDeviceMediator<NINA.Equipment.Interfaces.ViewModel.ITelescopeVM, ITelescopeConsumer, TelescopeInfo> {
        bool SetTrackingEnabled(bool enabled);
        bool SetTrackingMode(TrackingMode mode);
        Task<bool> ParkTelescope(IProgress<ApplicationStatus> progress, CancellationToken token);
        Task<bool> UnparkTelescope(IProgress<ApplicationStatus> progress, CancellationToken token);
    }

    public partial interface IGuiderMediator {
        Task<bool> StopGuiding(CancellationToken token);
    }

    public partial interface ICameraConsumer { }
    public partial interface IFilterWheelConsumer { }
    public partial interface IRotatorConsumer { }
    public partial interface IWeatherDataConsumer { }
    public partial interface IDomeConsumer { }
    public partial interface ITelescopeConsumer { }
}

namespace NINA.Equipment.Model {
    using NINA.Core.Model.Equipment;

    /// <summary>What the imaging mediator is asked to take.</summary>
    public partial class CaptureSequence {
        public CaptureSequence() { }

        public CaptureSequence(double exposureTime, string imageType, FilterInfo filterType, BinningMode binning, int totalExposureCount) {
            ExposureTime = exposureTime;
            ImageType = imageType;
            FilterType = filterType;
            Binning = binning;
            TotalExposureCount = totalExposureCount;
        }

        public double ExposureTime { get; set; }
        public string ImageType { get; set; }
        public FilterInfo FilterType { get; set; }
        public BinningMode Binning { get; set; }
        public int TotalExposureCount { get; set; }

        /// <summary>The image type names the host writes into a frame's metadata.</summary>
        public static partial class ImageTypes {
            public const string LIGHT = "LIGHT";
            public const string FLAT = "FLAT";
            public const string DARK = "DARK";
            public const string BIAS = "BIAS";
            public const string SNAPSHOT = "SNAPSHOT";
        }
        public int Gain { get; set; } = -1;
        public int Offset { get; set; } = -1;
    }
}

namespace NINA.Equipment.Interfaces.Mediator {
    using NINA.Equipment.Model;
    using NINA.Image.Interfaces;

    /// <summary>A frame as the camera returned it.</summary>
    public partial interface IExposureData {
        Task<IImageData> ToImageData(IProgress<ApplicationStatus> progress = null, CancellationToken token = default);
    }

    public partial interface IImagingMediator {
        Task<IExposureData> CaptureImage(CaptureSequence sequence, CancellationToken token, IProgress<ApplicationStatus> progress);
    }
}
