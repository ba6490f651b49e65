/*
 * One action of an entitlement, with the hosts, ports and types it applies to as string lists.
 * Ports are strings rather than numbers, so the UI gets them exactly as given.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
	/// <summary>
	/// What an entitlement allows or blocks.
	/// </summary>
	[DataContract]
	public class EntitlementActionDataContract
	{
		[DataMember(Name = "action")]
		public string Action { get; set; }

		[DataMember(Name = "hosts")]
		public List<string> Hosts { get; set; }

		[DataMember(Name = "ports")]
		public List<string> Ports { get; set; }

		[DataMember(Name = "subtype")]
		public string Subtype { get; set; }

		[DataMember(Name = "types")]
		public List<string> Types { get; set; }
	}
}
