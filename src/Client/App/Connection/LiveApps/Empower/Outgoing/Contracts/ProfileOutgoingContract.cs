using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
	/// <summary>
	/// A stored profile as listed in the UI: its id, name, controller host and identity provider
	/// display name.
	/// </summary>
	[DataContract]
	public class ProfileOutgoingContract
	{
		[DataMember(Name = "id")] public string Id { get; set; }

		[DataMember(Name = "name")] public string Name { get; set; }

		[DataMember(Name = "server")] public string Server { get; set; }

		[DataMember(Name = "identityProvider")] public string IdentityProvider { get; set; }
	}
}
