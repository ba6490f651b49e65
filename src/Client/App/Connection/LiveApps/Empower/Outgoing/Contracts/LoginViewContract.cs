/*
 * Describes the login screen to draw: Type picks the form, and the other members fill it with the
 * remembered user, messages and certificate choices.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
	/// <summary>
	/// Which login screen to show and what to fill it with.
	/// </summary>
	[DataContract]
	public class LoginViewContract
	{
		[DataMember(Name = "rememberMe")]
		public bool RememberMe { get; set; }

		[DataMember(Name = "type")]
		public string Type { get; set; }

		/// <summary>
		/// Lists the certificates and the preselected thumbprint; the UI answers with a thumbprint
		/// in CertificateLoginParams.
		/// </summary>
		[DataMember(Name = "certificateLogin")]
		public CertificateLoginContract CertificateLogin { get; set; }

		[DataMember(Name = "externalProcessing")]
		public bool ExternalProcessing { get; set; }

		[DataMember(Name = "externalErrorMessage")]
		public string ExternalErrorMessage { get; set; }

		[DataMember(Name = "logoutMessage")]
		public string LogoutMessage { get; set; }

		/// <summary>
		/// Matches the useStoredCredentials flag that CredentialsLoginParams sends back.
		/// </summary>
		[DataMember(Name = "useStoredCredentials")]
		public bool UseStoredCredentials { get; set; }

		[DataMember(Name = "username")]
		public string Username { get; set; }
	}
}
