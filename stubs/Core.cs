// Stand-in for the host program's NINA.Core assembly: only the types and members the plug-in calls,
// written from its callers. The log goes to an in-memory list and, when Logger.Echo is set, to the console.
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.CompilerServices;
using System.Configuration;
using System.Windows;

namespace NINA.Core.Utility {
    /// <summary>The host's log: every line is kept in <see cref="Lines"/> and echoed when asked.</summary>
    public static partial class Logger {
        public static ConcurrentQueue<string> Lines { get; } = new ConcurrentQueue<string>();
        public static TextWriter Echo { get; set; }

        private static void Write(string level, string message) {
            var line = $"{DateTime.Now:yyyy-MM-ddTHH:mm:ss.ffff}|{level}|{message}";
            Lines.Enqueue(line);
            Echo?.WriteLine(line);
        }

        public static void Info(string message, [CallerMemberName] string memberName = "") => Write("INFO", message);
        public static void Warning(string message, [CallerMemberName] string memberName = "") => Write("WARNING", message);
        public static void Debug(string message, [CallerMemberName] string memberName = "") => Write("DEBUG", message);
        public static void Error(string message, [CallerMemberName] string memberName = "") => Write("ERROR", message);
        public static void Error(Exception exception, [CallerMemberName] string memberName = "") => Write("ERROR", exception?.ToString());
        public static void Error(string message, Exception exception, [CallerMemberName] string memberName = "") => Write("ERROR", message + " " + exception);
    }

    /// <summary>Host helpers the plug-in calls.</summary>
    public static partial class CoreUtil {
        public static string APPLICATIONTEMPPATH { get; set; } = Path.Combine(Path.GetTempPath(), "NINA");

        public static void SaveSettings(ApplicationSettingsBase settings, [CallerMemberName] string caller = "") {
            try {
                settings.Save();
            } catch (Exception exception) {
                Logger.Error("Settings could not be saved: " + exception.Message);
            }
        }

        public static async Task Wait(TimeSpan span, bool showProgress, CancellationToken token, IProgress<NINA.Core.Model.ApplicationStatus> progress) {
            var end = DateTime.Now + span;
            while (DateTime.Now < end) {
                token.ThrowIfCancellationRequested();
                var left = end - DateTime.Now;
                progress?.Report(new NINA.Core.Model.ApplicationStatus { Status = "Waiting", Status2 = left.ToString(@"hh\:mm\:ss") });
                await Task.Delay(left < TimeSpan.FromSeconds(1) ? left : TimeSpan.FromSeconds(1), token);
            }
        }
    }
}

namespace NINA.Core.Utility.Notification {
    /// <summary>The host's toast notifications, kept in a list for the example host and the tests.</summary>
    public static partial class Notification {
        public static ConcurrentQueue<string> Shown { get; } = new ConcurrentQueue<string>();

        public static void ShowInformation(string message) => Show("Information", message);
        public static void ShowInformation(string message, TimeSpan lifetime) => Show("Information", message);
        public static void ShowWarning(string message) => Show("Warning", message);
        public static void ShowError(string message) => Show("Error", message);

        private static void Show(string kind, string message) {
            Shown.Enqueue(kind + ": " + message);
            NINA.Core.Utility.Logger.Info("Notification " + kind + ": " + message);
        }
    }
}

namespace NINA.Core.MyMessageBox {
    /// <summary>The host's message box; <see cref="Answer"/> decides what a stand-in user clicks.</summary>
    public static partial class MyMessageBox {
        public static Func<string, MessageBoxButton, MessageBoxResult, MessageBoxResult> Answer { get; set; } = (text, buttons, defaultResult) => defaultResult;

        public static MessageBoxResult Show(string text, string caption, MessageBoxButton buttons, MessageBoxResult defaultResult) {
            NINA.Core.Utility.Logger.Info($"MessageBox {caption}: {text}");
            return Answer(text, buttons, defaultResult);
        }
    }
}

namespace NINA.Core.Model {
    /// <summary>A progress line the host shows in its status bar.</summary>
    public partial class ApplicationStatus {
        public string Source { get; set; }
        public string Status { get; set; }
        public string Status2 { get; set; }
        public string Status3 { get; set; }
        public double Progress { get; set; } = -1;
        public double MaxProgress { get; set; } = 1;
        public ApplicationStatus ProgressType { get; set; }
    }
}


namespace NINA.Core.Locale {
}

namespace NINA.Core.Utility.WindowService {
}


namespace NINA.Core.Enum {
    /// <summary>Where a sequence entity stands.</summary>
    public enum SequenceEntityStatus {
        CREATED,
        RUNNING,
        FINISHED,
        FAILED,
        SKIPPED,
        DISABLED
    }

    /// <summary>What a failed instruction does to its sequence.</summary>
    public enum InstructionErrorBehavior {
        ContinueOnError,
        AbortOnError,
        SkipInstructionSetOnError,
        SkipToSequenceEndInstructions
    }
}

namespace NINA.Core.Enum {
    /// <summary>How the rotator's angles range.</summary>
    public enum RotatorRangeTypeEnum {
        FULL,
        HALF,
        QUARTER
    }
}

namespace NINA.Core.Model.Equipment {
    /// <summary>One filter of the profile's filter wheel list.</summary>
    public partial class FilterInfo {
        public FilterInfo() { }

        public FilterInfo(string name, int focusOffset, short position) {
            Name = name;
            FocusOffset = focusOffset;
            Position = position;
        }

        public string Name { get; set; }
        public int FocusOffset { get; set; }
        public short Position { get; set; }
        public bool AutoFocusFilter { get; set; }
        public override string ToString() => Name;
    }

    /// <summary>A camera binning.</summary>
    public partial class BinningMode {
        public BinningMode(int x, int y) {
            X = x;
            Y = y;
        }

        public int X { get; set; }
        public int Y { get; set; }
        public string Name => $"{X}x{Y}";
        public override string ToString() => Name;
    }
}
