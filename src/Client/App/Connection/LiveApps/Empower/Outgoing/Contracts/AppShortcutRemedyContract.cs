using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
	/// <summary>
	/// A remedy that must be done before an app shortcut can be used.
	/// </summary>
	[DataContract]
	public class AppShortcutRemedyContract
	{
		[DataMember(Name = "name")]
		public string Name { get; set; }

		[DataMember(Name = "type")]
		public string Type { get; set; }

		[DataMember(Name = "active")]
		public bool Active { get; set; }
	}
}
