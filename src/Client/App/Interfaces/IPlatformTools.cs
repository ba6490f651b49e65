namespace Shared.Client.App.Interfaces
{
	/// <summary>
	/// Platform hooks of the business logic.
	/// </summary>
	public interface IPlatformTools
	{
		/// <summary>
		/// False while another connection is active on this device; the signed-in work then waits.
		/// </summary>
		bool ShouldIBeRunning { get; }

		/// <summary>
		/// Pause state reported by the VPN driver.
		/// </summary>
		bool Pause { set; }
	}
}
