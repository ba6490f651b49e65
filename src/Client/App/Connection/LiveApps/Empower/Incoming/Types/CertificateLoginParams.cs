using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Types
{
	/// <summary>
	/// Sent by the UI to sign in with the certificate of the given thumbprint.
	/// </summary>
	[DataContract]
	public class CertificateLoginParams
	{
		[DataMember(Name = "thumbprint")]
		public string Thumbprint;

		[DataMember(Name = "rememberMe")]
		public bool RememberMe;
	}
}
