using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
	/// <summary>
	/// The signed-in user and the tunnel state with its addresses, as shown to the UI.
	/// </summary>
	[DataContract]
	public class SessionDetailsContract
	{
		[DataMember(Name = "username")] public string Username { get; set; }

		[DataMember(Name = "connected")] public bool Connected { get; set; }

		[DataMember(Name = "ip4")] public string Ip4 { get; set; }

		[DataMember(Name = "ip6")] public string Ip6 { get; set; }
	}
}
