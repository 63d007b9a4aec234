//------------------------------------------------------------------------------
// The plug-in's settings class, as the settings designer writes it from Settings.settings.
//------------------------------------------------------------------------------

namespace RenvaLix.NINA.Nightfront.Properties {

    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {

        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default {
            get {
                return defaultInstance;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool UpdateSettings {
            get {
                return ((bool)(this["UpdateSettings"]));
            }
            set {
                this["UpdateSettings"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string NightFrontConfigPath {
            get {
                return ((string)(this["NightFrontConfigPath"]));
            }
            set {
                this["NightFrontConfigPath"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string NightFrontDataFolder {
            get {
                return ((string)(this["NightFrontDataFolder"]));
            }
            set {
                this["NightFrontDataFolder"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string NightFrontCliPath {
            get {
                return ((string)(this["NightFrontCliPath"]));
            }
            set {
                this["NightFrontCliPath"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool ManageFilterOffsets {
            get {
                return ((bool)(this["ManageFilterOffsets"]));
            }
            set {
                this["ManageFilterOffsets"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string FilterOffsetsReferenceFilter {
            get {
                return ((string)(this["FilterOffsetsReferenceFilter"]));
            }
            set {
                this["FilterOffsetsReferenceFilter"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string FilterOffsetsParfocalGroups {
            get {
                return ((string)(this["FilterOffsetsParfocalGroups"]));
            }
            set {
                this["FilterOffsetsParfocalGroups"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string FlatFilterOrder {
            get {
                return ((string)(this["FlatFilterOrder"]));
            }
            set {
                this["FlatFilterOrder"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("30")]
        public int FlatRefreshDays {
            get {
                return ((int)(this["FlatRefreshDays"]));
            }
            set {
                this["FlatRefreshDays"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("14")]
        public int PlanRetentionDays {
            get {
                return ((int)(this["PlanRetentionDays"]));
            }
            set {
                this["PlanRetentionDays"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool CheckForUpdates {
            get {
                return ((bool)(this["CheckForUpdates"]));
            }
            set {
                this["CheckForUpdates"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Balanced")]
        public string PlanSelection {
            get {
                return ((string)(this["PlanSelection"]));
            }
            set {
                this["PlanSelection"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Optimizer (GA)")]
        public string PlanningMode {
            get {
                return ((string)(this["PlanningMode"]));
            }
            set {
                this["PlanningMode"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool FillNightWhenPlanEndsEarly {
            get {
                return ((bool)(this["FillNightWhenPlanEndsEarly"]));
            }
            set {
                this["FillNightWhenPlanEndsEarly"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Keep tracking")]
        public string IdleMountMode {
            get {
                return ((string)(this["IdleMountMode"]));
            }
            set {
                this["IdleMountMode"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("10")]
        public int IdleMountMinimumMinutes {
            get {
                return ((int)(this["IdleMountMinimumMinutes"]));
            }
            set {
                this["IdleMountMinimumMinutes"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool MessagingPushoverOn {
            get {
                return ((bool)(this["MessagingPushoverOn"]));
            }
            set {
                this["MessagingPushoverOn"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string MessagingPushoverAppToken {
            get {
                return ((string)(this["MessagingPushoverAppToken"]));
            }
            set {
                this["MessagingPushoverAppToken"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string MessagingPushoverUserKey {
            get {
                return ((string)(this["MessagingPushoverUserKey"]));
            }
            set {
                this["MessagingPushoverUserKey"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool MessagingTelegramOn {
            get {
                return ((bool)(this["MessagingTelegramOn"]));
            }
            set {
                this["MessagingTelegramOn"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string MessagingTelegramBotToken {
            get {
                return ((string)(this["MessagingTelegramBotToken"]));
            }
            set {
                this["MessagingTelegramBotToken"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string MessagingTelegramChatId {
            get {
                return ((string)(this["MessagingTelegramChatId"]));
            }
            set {
                this["MessagingTelegramChatId"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("off")]
        public string MessagingImageMode {
            get {
                return ((string)(this["MessagingImageMode"]));
            }
            set {
                this["MessagingImageMode"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string MessagingImageTargets {
            get {
                return ((string)(this["MessagingImageTargets"]));
            }
            set {
                this["MessagingImageTargets"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("60")]
        public int MessagingImageIntervalSeconds {
            get {
                return ((int)(this["MessagingImageIntervalSeconds"]));
            }
            set {
                this["MessagingImageIntervalSeconds"] = value;
            }
        }
    }
}
