/*
 * Holds everything the signed-in screens show. Send sets it only when ModelData.IsLoggedIn holds
 * for the view; otherwise SetModelContract leaves it out because its EmitDefaultValue is false.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
	/// <summary>
	/// Data of the signed-in screens.
	/// </summary>
	[DataContract]
	public class ConnectedDataContract
	{
		[DataMember(Name = "sites")]
		public List<SitesDataContract> Sites { get; set; }

		[DataMember(Name = "userActions")]
		public List<UserActionDataContract> UserActions { get; set; }

		[DataMember(Name = "appShortcuts")]
		public List<AppShortcutContract> AppShortcuts { get; set; }

		[DataMember(Name = "entitlements")]
		public List<EntitlementDataContract> Entitlements { get; set; }

		/// <summary>
		/// The same SetupContract shape that the login and setup screen data carry.
		/// </summary>
		[DataMember(Name = "setup")]
		public SetupContract Setup { get; set; }
	}
}
