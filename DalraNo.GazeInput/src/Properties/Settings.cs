namespace DalraNo.GazeInput.Properties
{
    /// <summary>
    /// User settings of the gaze input, kept by the .NET settings system in the user's config.
    /// </summary>
    internal sealed class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        /// <summary>
        /// The last tracker that connected, as "Vendor.Class"; the detector tries it first.
        /// </summary>
        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("")]
        public string GazeDevice
        {
            get => (string)this[nameof(GazeDevice)];
            set => this[nameof(GazeDevice)] = value;
        }

        /// <summary>
        /// Where the SmartEye tracking server listens.
        /// </summary>
        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("127.0.0.1")]
        public string SmartEyeHost
        {
            get => (string)this[nameof(SmartEyeHost)];
            set => this[nameof(SmartEyeHost)] = value;
        }

        [global::System.Configuration.UserScopedSetting]
        [global::System.Configuration.DefaultSettingValue("8100")]
        public int SmartEyePort
        {
            get => (int)this[nameof(SmartEyePort)];
            set => this[nameof(SmartEyePort)] = value;
        }
    }
}
