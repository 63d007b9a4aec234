// Stands in for the host program's autofocus members that the plug-in's filter-offset instruction calls:
// the autofocus view model its factory makes, the report a run returns, and the image history it is
// appended to. The stand-in autofocus answers from in-memory state a caller sets: the best focus of each
// filter. It tells the focuser's consumers a run starts, moves the focuser there and tells them the run
// ended, as the host does; the image history keeps the autofocus points appended to it.
using NINA.Core.Model;
using NINA.Core.Model.Equipment;
using NINA.Equipment.Equipment.MyFocuser;
using NINA.Equipment.Mediator;
using NINA.WPF.Base.Interfaces.ViewModel;
using NINA.WPF.Base.Utility.AutoFocus;

namespace NINA.WPF.Base.Utility.AutoFocus {
    /// <summary>What one finished autofocus run reports.</summary>
    public partial class AutoFocusReport {
    }
}

namespace NINA.WPF.Base.Interfaces.ViewModel {
    public partial interface IAutoFocusVM {
        Task<AutoFocusReport> StartAutoFocus(FilterInfo filter, CancellationToken token, IProgress<ApplicationStatus> progress);
    }

    public partial interface IImageHistoryVM {
        void AppendAutoFocusPoint(AutoFocusReport report);
    }
}

namespace NINA.WPF.Base.ViewModel {
    /// <summary>The host's image history: keeps the autofocus points appended to it.</summary>
    public partial class ImageHistoryVM : IImageHistoryVM {
        private readonly List<AutoFocusReport> autoFocusPoints = new List<AutoFocusReport>();

        public IReadOnlyList<AutoFocusReport> AutoFocusPoints => autoFocusPoints;

        public void AppendAutoFocusPoint(AutoFocusReport report) => autoFocusPoints.Add(report);
    }
}

namespace NINA.WPF.Base.Interfaces {
    public partial interface IAutoFocusVMFactory {
        IAutoFocusVM Create();
    }
}

namespace NINA.WPF.Base.ViewModel.AutoFocus {
    /// <summary>Makes the one stand-in autofocus a caller set.</summary>
    public partial class AutoFocusVMFactory : NINA.WPF.Base.Interfaces.IAutoFocusVMFactory {
        public AutoFocusVM AutoFocus { get; set; } = new AutoFocusVM();

        public IAutoFocusVM Create() => AutoFocus;
    }

    public partial class AutoFocusVM : IAutoFocusVM {
        /// <summary>The focuser a run moves, and whose consumers hear that it ended.</summary>
        public FocuserMediator Focuser { get; set; } = new FocuserMediator();

        /// <summary>Best focus by filter name; a run through a filter not listed fails (no report).</summary>
        public Dictionary<string, double> BestFocus { get; } = new Dictionary<string, double>();

        public async Task<AutoFocusReport> StartAutoFocus(FilterInfo filter, CancellationToken token, IProgress<ApplicationStatus> progress) {
            token.ThrowIfCancellationRequested();
            Focuser.BroadcastAutoFocusRunStarting();
            if (filter?.Name == null || !BestFocus.TryGetValue(filter.Name, out var position)) {
                return null;
            }
            await Focuser.MoveFocuser((int)Math.Round(position), token);
            Focuser.BroadcastAutoFocusRun(new AutoFocusInfo(Focuser.Info.Temperature, position, filter.Name, DateTime.UtcNow));
            return new AutoFocusReport();
        }
    }
}
