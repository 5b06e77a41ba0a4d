namespace DalraNo.IDrive.Properties
{
	/// <summary>
	/// Settings of the drives, kept by the .NET settings system.
	/// </summary>
	public sealed class Settings : global::System.Configuration.ApplicationSettingsBase
	{
		public static Settings Default { get; } = (Settings)Synchronized(new Settings());

		/// <summary>
		/// The WiFi robot's address; the robot's own access point serves it at 192.168.4.1.
		/// </summary>
		[global::System.Configuration.UserScopedSetting]
		[global::System.Configuration.DefaultSettingValue("192.168.4.1")]
		public string ADWTAddress
		{
			get => (string)this[nameof(ADWTAddress)];
			set => this[nameof(ADWTAddress)] = value;
		}

		[global::System.Configuration.UserScopedSetting]
		[global::System.Configuration.DefaultSettingValue("2390")]
		public int ADWTPort
		{
			get => (int)this[nameof(ADWTPort)];
			set => this[nameof(ADWTPort)] = value;
		}
	}
}
