/*
 * Seed holding an OTP secret, barcode and auth URL. Initializing passes the seed to the handler's
 * seed-information request, then copies the three values onto the action; onboarding copies them
 * only when a secret exists, and ToInfoAction wraps them with a message.
 */
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp
{
    public class SecretOtp : IOtpSeed
    {
        private readonly string _secret;
        private readonly string _barcode;
        private readonly string _otpAuthUrl;

        public SecretOtp(string secret, string barcode, string otpAuthUrl)
        {
            _secret = secret;
            _barcode = barcode;
            _otpAuthUrl = otpAuthUrl;
        }

        public void InitializeAction(OtpAction action, OtpRemedyHandler handler)
        {
            handler.RequestOtpSeedInformationAction(this, action);
            action.Secret = _secret;
            action.Barcode = _barcode;
            action.OtpUrl = _otpAuthUrl;
        }

        public void DefaultActionData(OnBoardingOtpAction action)
        {
            // A null or empty secret leaves all the onboarding action's values, barcode and URL
            // included, unchanged.
            if (string.IsNullOrEmpty(_secret))
            {
                return;
            }

            action.Secret = _secret;
            action.Barcode = _barcode;
            action.OtpAuthUrl = _otpAuthUrl;
        }

        internal OtpSeedInformationAction ToInfoAction(string message)
        {
            return new OtpSeedInformationAction(message, _secret, _barcode, _otpAuthUrl);
        }
    }
}
