/*
 * Carries the three user settings sent in every setModel notification; Send builds it afresh from
 * the action center's settings each time.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
	/// <summary>
	/// The user settings of the client.
	/// </summary>
	[DataContract]
	public class AppSettingsContract
	{
		[DataMember(Name = "autoStart")]
		public bool AutoStart { get; set; }

		[DataMember(Name = "autoSaml")]
		public bool AutoSaml { get; set; }

		/// <summary>
		/// Filled with whatever ClientType.ToString() returns, so the UI gets text rather than a
		/// number.
		/// </summary>
		[DataMember(Name = "clientType")]
		public string ClientType { get; set; }
	}
}
