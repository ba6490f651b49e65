using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
	/// <summary>
	/// Data of the setup screen.
	/// </summary>
	[DataContract]
	public class SetupDataContract
	{
		[DataMember(Name = "setup")]
		public SetupContract Setup { get; set; }
	}
}
