using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp
{
    /// <summary>
    /// Each seed kind decides how an OTP action is filled in and whether it is queued for user
    /// input.
    /// </summary>
    public interface IOtpSeed
    {
        /// <summary>
        /// Update ui otp action with seed information
        /// </summary>
        /// <param name="action">otp action</param>
        /// <param name="handler">handler</param>
        void InitializeAction(OtpAction action, OtpRemedyHandler handler);

        /// <summary>
        /// Method invoked when Onboarding flow is triggered that copies seed
        /// data to onboarding action.
        /// </summary>
        /// <param name="action">onboarding action</param>
        void DefaultActionData(OnBoardingOtpAction action);
    }
}
