/*
 * One entitlement as listed on the connected screen. It names its site by a string, nests its
 * actions, and reaches the UI through ConnectedDataContract.Entitlements.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
	/// <summary>
	/// One entitlement of a connected site.
	/// </summary>
	[DataContract]
	public class EntitlementDataContract
	{
		[DataMember(Name = "name")]
		public string Name { get; set; }

		[DataMember(Name = "site")]
		public string Site { get; set; }

		[DataMember(Name = "actions")]
		public List<EntitlementActionDataContract> Actions { get; set; }

		/// <summary>
		/// Conditions are plain strings and are passed through as they are.
		/// </summary>
		[DataMember(Name = "conditions")]
		public List<string> Conditions { get; set; }
	}
}
