using System.CodeDom.Compiler;
using System.Configuration;
using System.Diagnostics;

namespace eZdravieServer.Properties
{
    [GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "15.9.0.0")]
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static Settings defaultInstance = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("ssl")]
        public string ConnectionType
        {
            get { return (string)this["ConnectionType"]; }
            set { this["ConnectionType"] = value; }
        }

        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("False")]
        public bool PatientConfirmationWithouPIN
        {
            get { return (bool)this["PatientConfirmationWithouPIN"]; }
            set { this["PatientConfirmationWithouPIN"] = value; }
        }

        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("")]
        public string MdServers
        {
            get { return (string)this["MdServers"]; }
            set { this["MdServers"] = value; }
        }

        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("False")]
        public bool NoOverlay
        {
            get { return (bool)this["NoOverlay"]; }
            set { this["NoOverlay"] = value; }
        }

        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("False")]
        public bool RemoteSupportEnabled
        {
            get { return (bool)this["RemoteSupportEnabled"]; }
            set { this["RemoteSupportEnabled"] = value; }
        }

        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("Info")]
        public string LogLevel
        {
            get { return (string)this["LogLevel"]; }
            set { this["LogLevel"] = value; }
        }

        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("True")]
        public bool RemoteMetricsEnabled
        {
            get { return (bool)this["RemoteMetricsEnabled"]; }
            set { this["RemoteMetricsEnabled"] = value; }
        }

        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("True")]
        public bool SettingsUpgradeRequired
        {
            get { return (bool)this["SettingsUpgradeRequired"]; }
            set { this["SettingsUpgradeRequired"] = value; }
        }

        [UserScopedSetting]
        [DebuggerNonUserCode]
        [DefaultSettingValue("")]
        public string UiCulture
        {
            get { return (string)this["UiCulture"]; }
            set { this["UiCulture"] = value; }
        }
    }
}
