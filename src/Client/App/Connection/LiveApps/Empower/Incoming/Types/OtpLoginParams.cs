using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Incoming.Types
{
	/// <summary>
	/// Sent by the UI to answer the second-factor step of sign-in: the code, or the PIN of a
	/// security key; both are left out to start a push or security-key check.
	/// </summary>
	[DataContract]
	public class OtpLoginParams
	{
		[DataMember(Name = "otp")]
		public string Otp;

		[DataMember(Name = "pin")]
		public string Pin;
	}
}
