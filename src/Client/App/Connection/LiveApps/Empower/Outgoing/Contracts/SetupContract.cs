using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
	/// <summary>
	/// The setup part of every screen: stored profiles, the selected one, display name and user
	/// approval.
	/// </summary>
	[DataContract]
	public class SetupContract
	{
		[DataMember(Name = "profiles")]
		public List<ProfileOutgoingContract> Profiles { get; set; }

		[DataMember(Name = "selectedProfileId")]
		public string SelectedProfileId { get; set; }

		[DataMember(Name = "displayName")]
		public string DisplayName { get; set; }

		[DataMember(Name = "userApproval")]
		public bool UserApproval { get; set; }
	}
}
