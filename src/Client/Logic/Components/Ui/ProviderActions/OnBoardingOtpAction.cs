using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Resources;
using Shared.Service.Exceptions;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// The second-factor screen at sign-in: a typed code, a push or a FIDO2 security key. A secret
    /// seed also brings the secret, barcode and otpauth URL for setting up an authenticator.
    /// </summary>
    public class OnBoardingOtpAction : LoginAction
    {
        public string Message { get; set; }
        public string Otp { get; set; }

        public bool Push { get; set; }
        public bool WaitingPush { get; set; }

        public bool FIDO2 { get; set; }
        public bool FIDO2PinRequired { get; set; }
        public string Fido2Pin { get; set; }

        public string Secret { get; set; }
        public string Barcode { get; set; }
        public string OtpAuthUrl { get; set; }

        public ErrorMessage ExtraErrorMessage { get; set; }

        public override void ServiceResponse(IConfiguratorManager configurationManager)
        {
            throw new OnboardingProviderNotSupportedException(DisplayMessages.OnBoardingRequired);
        }
    }
}
