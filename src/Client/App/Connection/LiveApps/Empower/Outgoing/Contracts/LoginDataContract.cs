/*
 * Payload of the login screen, which Send sets only when the view is Login. Mfa holds enrollment
 * data and Setup holds the profiles.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
	/// <summary>
	/// Data of the login screen.
	/// </summary>
	[DataContract]
	public class LoginDataContract
	{
		[DataMember(Name = "setup")]
		public SetupContract Setup { get; set; }

		[DataMember(Name = "loginView")]
		public LoginViewContract LoginView { get; set; }

		[DataMember(Name = "mfa")]
		public MfaContract Mfa { get; set; }
	}
}
