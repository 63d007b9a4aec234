// Stands in for the host program's filter wheel members that the plug-in's filter-offset committer calls:
// whether the wheel is moving, and the consumers the wheel mediator tells about the wheel.
using NINA.Equipment.Equipment.MyFilterWheel;

namespace NINA.Equipment.Equipment.MyFilterWheel {
    public partial class FilterWheelInfo {
        public bool IsMoving { get; set; }
    }
}

namespace NINA.Equipment.Interfaces.Mediator {
    /// <summary>Told by the filter wheel mediator about the wheel.</summary>
    public partial interface IFilterWheelConsumer : IDisposable {
        void UpdateDeviceInfo(FilterWheelInfo deviceInfo);
    }

    public partial interface IFilterWheelMediator {
        void RegisterConsumer(IFilterWheelConsumer consumer);
        void RemoveConsumer(IFilterWheelConsumer consumer);
    }
}

namespace NINA.Equipment.Mediator {
    using NINA.Equipment.Interfaces.Mediator;

    public partial class FilterWheelMediator {
        private readonly List<IFilterWheelConsumer> consumers = new List<IFilterWheelConsumer>();

        public IReadOnlyList<IFilterWheelConsumer> Consumers => consumers;

        public void RegisterConsumer(IFilterWheelConsumer consumer) => consumers.Add(consumer);

        public void RemoveConsumer(IFilterWheelConsumer consumer) => consumers.Remove(consumer);
    }
}
