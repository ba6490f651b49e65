/*
 * Describes one app shortcut of the connected screen under the camelCase keys named in each
 * DataMember. It reaches the UI through ConnectedDataContract.AppShortcuts, and its remedies nest
 * below it.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
	/// <summary>
	/// One app shortcut of the connected screen.
	/// </summary>
	[DataContract]
	public class AppShortcutContract
	{
		[DataMember(Name = "id")]
		public string Id { get; set; }

		[DataMember(Name = "name")]
		public string Name { get; set; }

		[DataMember(Name = "description")]
		public string Description { get; set; }

		[DataMember(Name = "blockedDescription")]
		public string BlockedDescription { get; set; }

		[DataMember(Name = "siteName")]
		public string SiteName { get; set; }

		[DataMember(Name = "siteShortName")]
		public string SiteShortName { get; set; }

		[DataMember(Name = "entitlementName")]
		public string EntitlementName { get; set; }

		[DataMember(Name = "uri")]
		public string Uri { get; set; }

		[DataMember(Name = "colorCode")]
		public int ColorCode { get; set; }

		[DataMember(Name = "isAvailable")]
		public bool IsAvailable { get; set; }

		[DataMember(Name = "isConnecting")]
		public bool IsConnecting { get; set; }

		/// <summary>
		/// There is no EmitDefaultValue setting here, so a null list is still written out; the UI
		/// should expect null as well as an array. Each remedy carries its own Active flag.
		/// </summary>
		[DataMember(Name = "remedies")]
		public List<AppShortcutRemedyContract> Remedies { get; set; }
	}
}
