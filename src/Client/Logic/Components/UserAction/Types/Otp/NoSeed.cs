/*
 * Seed for an OTP that needs no extra data: initializing only requests user input, and onboarding
 * defaults stay untouched.
 */
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp
{
    ///<summary>
    ///  No Seed needed for Otp
    ///</summary>
    public class NoSeed : IOtpSeed
    {
        public void InitializeAction(OtpAction action, OtpRemedyHandler handler)
        {
            handler.RequestNewInput(action);
        }

        public void DefaultActionData(OnBoardingOtpAction action)
        {
        }
    }
}
