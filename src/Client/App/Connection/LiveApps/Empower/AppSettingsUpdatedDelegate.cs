namespace Shared.Client.App.Connection.LiveApps.Empower
{
	/// <summary>
	/// Raised with the settings after this connection changed one of them.
	/// </summary>
	public delegate void AppSettingsUpdatedDelegate(AppSettings appSettings);
}
