using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
	/// <summary>
	/// The certificates to choose from on the certificate login screen.
	/// </summary>
	[DataContract]
	public class CertificateLoginContract
	{
		[DataMember(Name = "certificates")]
		public List<CertificateContract> Certificates { get; set; }

		[DataMember(Name = "selectedCertificateThumbprint")]
		public string SelectedCertificateThumbprint { get; set; }
	}
}
