using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
	/// <summary>
	/// A certificate the user can sign in with; it is chosen by its thumbprint.
	/// </summary>
	[DataContract]
	public class CertificateContract
	{
		[DataMember(Name = "name")]
		public string Name { get; set; }

		[DataMember(Name = "thumbprint")]
		public string Thumbprint { get; set; }

		[DataMember(Name = "issuer")]
		public string Issuer { get; set; }

		[DataMember(Name = "subjectAlternativeName")]
		public string SubjectAlternativeName { get; set; }
	}
}
