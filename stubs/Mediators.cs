// Stand-in for the host program's device mediators: each answers from an in-memory device state
// (Info, Device) that a caller sets; nothing talks to hardware.
using NINA.Core.Model;
using NINA.Core.Model.Equipment;
using NINA.Equipment.Equipment.MyCamera;
using NINA.Equipment.Equipment.MyDome;
using NINA.Equipment.Equipment.MyFilterWheel;
using NINA.Equipment.Equipment.MyFocuser;
using NINA.Equipment.Equipment.MyRotator;
using NINA.Equipment.Equipment.MySafetyMonitor;
using NINA.Equipment.Equipment.MyTelescope;
using NINA.Equipment.Equipment.MyWeatherData;
using NINA.Equipment.Interfaces;
using NINA.Equipment.Interfaces.Mediator;
using NINA.Equipment.Interfaces.ViewModel;

namespace NINA.Equipment.Mediator {
    /// <summary>What every stand-in mediator shares: the device state and its connect events.</summary>
    public abstract partial class DeviceMediator<TViewModel, TConsumer, TInfo> : IDeviceMediator<TViewModel, TConsumer, TInfo> where TInfo : new() {
        /// <summary>
        /// The stub keeps device state in Info and Device, which callers may assign at will.
        /// </summary>
        public TInfo Info { get; set; } = new TInfo();
        public IDevice Device { get; set; }
        public TInfo GetInfo() => Info;
        public IDevice GetDevice() => Device;
        public event Func<object, EventArgs, Task> Connected;
        public event Func<object, EventArgs, Task> Disconnected;

        /// <summary>Raises Connected or Disconnected, as the host does when a device comes or goes.</summary>
        public Task RaiseConnectionChanged(bool connected) =>
            (connected ? Connected : Disconnected)?.Invoke(this, EventArgs.Empty) ?? Task.CompletedTask;
    }

    public partial class CameraMediator : DeviceMediator<ICameraVM, ICameraConsumer, CameraInfo>, ICameraMediator {
        /// <summary>
        /// Duration and progress are ignored, and Temperature jumps straight to the set point. The
        /// host's camera instead cools step by step over the given duration and reports progress
        /// along the way.
        /// </summary>
        public Task<bool> CoolCamera(double temperature, TimeSpan duration, IProgress<ApplicationStatus> progress, CancellationToken token) {
            token.ThrowIfCancellationRequested();
            if (!Info.Connected || !Info.CanSetTemperature) {
                return Task.FromResult(false);
            }
            Info.TemperatureSetPoint = temperature;
            Info.CoolerOn = true;
            Info.Temperature = temperature;
            return Task.FromResult(true);
        }
    }

    public partial class FocuserMediator : DeviceMediator<IFocuserVM, IFocuserConsumer, FocuserInfo>, IFocuserMediator {
        private readonly List<IFocuserConsumer> consumers = new List<IFocuserConsumer>();

        public IReadOnlyList<IFocuserConsumer> Consumers => consumers;

        public void RegisterConsumer(IFocuserConsumer consumer) => consumers.Add(consumer);

        public void RemoveConsumer(IFocuserConsumer consumer) => consumers.Remove(consumer);

        public Task<int> MoveFocuser(int position, CancellationToken token) {
            token.ThrowIfCancellationRequested();
            Info.Position = position;
            // Consumers hear of the new position at once, from the move itself. The host instead
            // passes device info to its consumers on its device polling timer.
            consumers.ToList().ForEach(consumer => consumer.UpdateDeviceInfo(Info));
            return Task.FromResult(Info.Position);
        }

        public Task<int> MoveFocuserRelative(int offset, CancellationToken token) => MoveFocuser(Info.Position + offset, token);

        /// <summary>Tells the consumers that an autofocus run starts, as the host does.</summary>
        public void BroadcastAutoFocusRunStarting() => consumers.ToList().ForEach(consumer => consumer.AutoFocusRunStarting());

        /// <summary>Tells the consumers that an autofocus run ended, as the host does.</summary>
        public void BroadcastAutoFocusRun(AutoFocusInfo info) => consumers.ToList().ForEach(consumer => consumer.UpdateEndAutoFocusRun(info));
    }

    public partial class FilterWheelMediator : DeviceMediator<IFilterWheelVM, IFilterWheelConsumer, FilterWheelInfo>, IFilterWheelMediator {
        public Task<FilterInfo> ChangeFilter(FilterInfo filter, CancellationToken token = default, IProgress<ApplicationStatus> progress = null) {
            token.ThrowIfCancellationRequested();
            Info.SelectedFilter = filter;
            // As with the focuser, consumers are told of the new filter directly by this call, not
            // on the host's polling timer.
            consumers.ToList().ForEach(consumer => consumer.UpdateDeviceInfo(Info));
            return Task.FromResult(filter);
        }
    }

    public partial class RotatorMediator : DeviceMediator<IRotatorVM, IRotatorConsumer, RotatorInfo>, IRotatorMediator {
    }

    public partial class SafetyMonitorMediator : DeviceMediator<ISafetyMonitorVM, ISafetyMonitorConsumer, SafetyMonitorInfo>, ISafetyMonitorMediator {
    }

    public partial class WeatherDataMediator : DeviceMediator<IWeatherDataVM, IWeatherDataConsumer, WeatherDataInfo>, IWeatherDataMediator {
    }

    public partial class DomeMediator : DeviceMediator<IDomeVM, IDomeConsumer, DomeInfo>, IDomeMediator {
    }

    public partial class TelescopeMediator : DeviceMediator<ITelescopeVM, ITelescopeConsumer, TelescopeInfo>, ITelescopeMediator {
        public bool SetTrackingEnabled(bool enabled) {
            if (!Info.Connected || !Info.CanSetTrackingEnabled) {
                return false;
            }
            Info.TrackingEnabled = enabled;
            // As the host: whether the mount tracks afterwards.
            return Info.TrackingEnabled;
        }

        public bool SetTrackingMode(TrackingMode mode) => SetTrackingEnabled(mode != TrackingMode.Stopped);

        public Task<bool> ParkTelescope(IProgress<ApplicationStatus> progress, CancellationToken token) {
            if (!Info.Connected || !Info.CanPark) {
                return Task.FromResult(false);
            }
            Info.AtPark = true;
            Info.TrackingEnabled = false;
            return Task.FromResult(true);
        }

        public Task<bool> UnparkTelescope(IProgress<ApplicationStatus> progress, CancellationToken token) {
            if (!Info.Connected) {
                return Task.FromResult(false);
            }
            Info.AtPark = false;
            return Task.FromResult(true);
        }
    }

    public partial class GuiderMediator : IGuiderMediator {
        public bool Guiding { get; set; }

        public Task<bool> StopGuiding(CancellationToken token) {
            var wasGuiding = Guiding;
            Guiding = false;
            return Task.FromResult(wasGuiding);
        }
    }
}
