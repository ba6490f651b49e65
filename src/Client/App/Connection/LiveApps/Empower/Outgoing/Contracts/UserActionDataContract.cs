/*
 * One user prompt of the connected screen in a single flat shape that serves every kind of prompt.
 * Type tells the kinds apart, and the UI addresses a prompt by its Id.
 */
using System.Runtime.Serialization;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts
{
	/// <summary>
	/// One user prompt of the connected screen, addressed by its id.
	/// </summary>
	[DataContract]
	public class UserActionDataContract
	{
		[DataMember(Name = "type")]
		public string Type { get; set; }

		[DataMember(Name = "message")]
		public string Message { get; set; }

		[DataMember(Name = "source")]
		public string Source { get; set; }

		[DataMember(Name = "errorMessage")]
		public string ErrorMessage { get; set; }

		[DataMember(Name = "id")]
		public string Id { get; set; }

		/// <summary>
		/// Processing, Success and Show are UI state flags of the prompt that are sent with each
		/// update.
		/// </summary>
		[DataMember(Name = "processing")]
		public bool Processing { get; set; }

		[DataMember(Name = "success")]
		public bool Success { get; set; }

		[DataMember(Name = "show")]
		public bool Show { get; set; }

		[DataMember(Name = "providerName")]
		public string ProviderName { get; set; }

		/// <summary>
		/// Barcode, Secret and OtpUrl carry second-factor enrollment data like that in MfaContract,
		/// but for prompts on the connected screen.
		/// </summary>
		[DataMember(Name = "barcode")]
		public string Barcode { get; set; }

		[DataMember(Name = "secret")]
		public string Secret { get; set; }

		[DataMember(Name = "otpUrl")]
		public string OtpUrl { get; set; }

		[DataMember(Name = "isDownloading")]
		public bool IsDownloading { get; set; }

		[DataMember(Name = "isInformed")]
		public bool IsInformed { get; set; }

		[DataMember(Name = "updateLink")]
		public string UpdateLink { get; set; }

		[DataMember(Name = "redHatSeven")]
		public bool RedHatSeven { get; set; }

		/// <summary>
		/// A string, not a number, so the value reaches the UI as given.
		/// </summary>
		[DataMember(Name = "expirationDays")]
		public string ExpirationDays { get; set; }
	}
}
