namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Tells the UI the data for setting up an authenticator before the OTP prompt is shown.
    /// Submitting it lets the OTP prompt follow.
    /// </summary>
    public class OtpSeedInformationAction : Action
    {
        public string Message { get; }
        public string Secret { get; }
        public string Barcode { get; }
        public string OtpAuthUrl { get; }

        public OtpSeedInformationAction(string message, string secret, string barcode, string otpAuthUrl)
        {
            Message = message;
            Secret = secret;
            Barcode = barcode;
            OtpAuthUrl = otpAuthUrl;
        }
    }
}
