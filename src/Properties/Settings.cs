using System.Configuration;

namespace SmartClipboardBRIVERIA.Properties
{
    /// <summary>The user's settings, kept by the .NET settings store.</summary>
    internal sealed class Settings : ApplicationSettingsBase
    {
        private static readonly Settings _default = (Settings)Synchronized(new Settings());

        public static Settings Default
        {
            get { return _default; }
        }

        /// <summary>A four-digit language id such as "0409"; anything else means the system's language.</summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string STRING_LANG_MODE
        {
            get { return (string)this["STRING_LANG_MODE"]; }
            set { this["STRING_LANG_MODE"] = value; }
        }

        /// <summary>The folder the last item was saved to.</summary>
        [UserScopedSetting]
        [DefaultSettingValue("")]
        public string STRING_DOWNLOAD_FOLDER
        {
            get { return (string)this["STRING_DOWNLOAD_FOLDER"]; }
            set { this["STRING_DOWNLOAD_FOLDER"] = value; }
        }
    }
}
