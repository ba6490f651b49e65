using System.Runtime.Serialization;
using Shared.Client.App.Connection.LiveApps.Empower.Types;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
	/// <summary>
	/// Params of the setModel notification: the screen to show with its data, the settings and the
	/// session details. Only the data of the screen named by View is set.
	/// </summary>
	[DataContract]
	public class SetModelContract
	{
		[DataMember(Name = "view")]
		public ModelViewType View { get; set; }

		[DataMember(Name = "setup", EmitDefaultValue = false)]
		public SetupDataContract Setup { get; set; }

		[DataMember(Name = "login", EmitDefaultValue = false)]
		public LoginDataContract Login { get; set; }

		[DataMember(Name = "connected", EmitDefaultValue = false)]
		public ConnectedDataContract Connected { get; set; }

		[DataMember(Name = "settings")]
		public AppSettingsContract Settings { get; set; }

		[DataMember(Name = "sessionDetails")]
		public SessionDetailsContract SessionDetails { get; set; }
	}
}
