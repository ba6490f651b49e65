using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
	/// <summary>
	/// Second-factor enrollment data of the login screen; empty strings outside enrollment.
	/// </summary>
	[DataContract]
	public class MfaContract
	{
		[DataMember(Name = "otpBarcode")]
		public string OtpBarcode { get; set; }

		[DataMember(Name = "otpMessage")]
		public string OtpMessage { get; set; }

		[DataMember(Name = "otpSecret")]
		public string OtpSecret { get; set; }

		[DataMember(Name = "otpAuthUrl")]
		public string OtpAuthUrl { get; set; }
	}
}
