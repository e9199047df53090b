/*
 * Exposes one read-only application setting, AppName, through a single synchronized instance; it
 * gives "Document Import" when the config supplies no value.
 */
using System.Configuration;

namespace TalneZo.Properties
{
    /// <summary>The application's settings, read from TalneZo.exe.config (App.config).</summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [ApplicationScopedSetting]
        [DefaultSettingValue("Document Import")]
        public string AppName => (string)this["AppName"];
    }
}
