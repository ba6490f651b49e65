using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Types
{
	/// <summary>
	/// Sent by the UI to sign in with user name and password; with useStoredCredentials the stored
	/// password is used instead.
	/// </summary>
	[DataContract]
	public class CredentialsLoginParams
	{
		[DataMember(Name = "username")]
		public string Username;

		[DataMember(Name = "password")]
		public string Password;

		[DataMember(Name = "rememberMe")]
		public bool RememberMe;

		[DataMember(Name = "useStoredCredentials")]
		public bool UseStoredCredentials;
	}
}
