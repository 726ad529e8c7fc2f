using System.Configuration;

namespace SyncApp.Properties
{
    internal sealed partial class Settings
    {
        /// <summary>
        /// Mono's settings provider writes a user setting that still holds its default as an empty
        /// value, which reads back as "" for a string (ProxyAddress). Setting every loaded value to
        /// itself before a save makes each one be written as it is.
        /// </summary>
        public Settings()
        {
            SettingsSaving += (sender, e) =>
            {
                foreach (SettingsPropertyValue value in PropertyValues)
                    value.PropertyValue = value.PropertyValue;
            };
        }
    }
}
