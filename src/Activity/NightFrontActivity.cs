using RenvaLix.NINA.Nightfront.Sequencer;
using System;

namespace RenvaLix.NINA.Nightfront.Activity {
    /// <summary>
    /// The one door every toast and banner goes through: each notification is shown
    /// and also written to the activity log.
    /// </summary>
    public static class NightFrontNotify {
        /// <summary>
        /// A plain warning is filed under the generic warning kind; use the overload with a kind
        /// when it should be findable on its own.
        /// </summary>
        public static void Warning(string message) {
            // The toast is shown before the log entry is written, so a failure while recording
            // comes after the operator has already seen the message.
            global::NINA.Core.Utility.Notification.Notification.ShowWarning(message);
            NightFrontActivityLog.Record(
                NightFrontActivityKinds.Warning,
                NightFrontActivityLevels.Warning,
                NightFrontActivityText.FromNotification(message));
        }

        /// <summary>
        /// A warning with a kind of its own, for the ones worth finding later on their
        /// own rather than as yet another generic warning.
        /// </summary>
        public static void Warning(string message, string kind) {
            // Any string is accepted as the kind, but it should come from NightFrontActivityKinds
            // so the log keeps to the controlled set.
            global::NINA.Core.Utility.Notification.Notification.ShowWarning(message);
            NightFrontActivityLog.Record(
                kind,
                NightFrontActivityLevels.Warning,
                NightFrontActivityText.FromNotification(message));
        }

        /// <summary>
        /// Errors are always filed under the generic failure kind at error level; no overload here
        /// takes a narrower kind.
        /// </summary>
        public static void Error(string message) {
            global::NINA.Core.Utility.Notification.Notification.ShowError(message);
            NightFrontActivityLog.Record(
                NightFrontActivityKinds.Failure,
                NightFrontActivityLevels.Error,
                NightFrontActivityText.FromNotification(message));
        }

        /// <summary>
        /// The lifetime is passed to the toast only; the log entry keeps no record of how long it
        /// was shown.
        /// </summary>
        public static void Information(string message, string kind, TimeSpan lifetime) {
            global::NINA.Core.Utility.Notification.Notification.ShowInformation(message, lifetime);
            NightFrontActivityLog.Record(
                kind,
                NightFrontActivityLevels.Info,
                NightFrontActivityText.FromNotification(message));
        }

        /// <summary>
        /// Shows a warning without writing it to the activity log.
        /// </summary>
        public static void WarningRecordedElsewhere(string message) {
            // Used where the caller writes its own log entry, so a warning going through here is
            // not logged twice.
            global::NINA.Core.Utility.Notification.Notification.ShowWarning(message);
        }
    }

    /// <summary>
    /// What an activity is about. This is the controlled set \u2014 a new occurrence should
    /// reuse a kind or retire one, not invent another.
    /// </summary>
    public static class NightFrontActivityKinds {
        /// <summary>
        /// These strings are what the activity log records, so changing a value separates new
        /// entries from those already written under the old one.
        /// </summary>
        public const string Plan = "plan";
        public const string Replan = "replan";
        public const string Refill = "refill";
        public const string TargetStart = "target-start";
        public const string TargetEnd = "target-end";
        public const string Trigger = "trigger";
        public const string Flats = "flats";
        public const string FilterOffset = "filter-offset";
        public const string NightLog = "night-log";
        public const string TransitExposure = "transit-exposure";
        public const string Transit = "transit";
        public const string MovingTarget = "moving-target";
        public const string Reservation = "reservation";
        public const string Site = "site";
        public const string PluginUpdate = "plugin-update";
        public const string Mount = "mount";

        /// <summary>The generic bucket \u2014 a warning with no narrower kind of its own.</summary>
        public const string Warning = "warning";

        /// <summary>The generic bucket for something that went wrong with no kind of its own.</summary>
        public const string Failure = "failure";
    }

    /// <summary>
    /// The severity recorded with each activity, kept apart from the kind so one kind can appear at
    /// several levels.
    /// </summary>
    public static class NightFrontActivityLevels {
        public const string Info = "info";
        public const string Warning = "warning";
        public const string Error = "error";
    }
}
