/*
 * One site on the connected screen with its connection state, gateway and entitlement count. It
 * reaches the UI through ConnectedDataContract.Sites.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
	/// <summary>
	/// One site and whether it is connected.
	/// </summary>
	[DataContract]
	public class SitesDataContract
	{
		[DataMember(Name = "name")]
		public string Name { get; set; }

		[DataMember(Name = "connected")]
		public bool Connected { get; set; }

		[DataMember(Name = "shortName")]
		public string ShortName { get; set; }

		[DataMember(Name = "description")]
		public string Description { get; set; }

		[DataMember(Name = "gateway")]
		public string Gateway { get; set; }

		/// <summary>
		/// Only a count; the entitlements themselves travel separately in
		/// ConnectedDataContract.Entitlements.
		/// </summary>
		[DataMember(Name = "entitlementCount")]
		public int EntitlementCount { get; set; }
	}
}
