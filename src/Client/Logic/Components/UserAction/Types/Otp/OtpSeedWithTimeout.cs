/*
 * Base for OTP seeds with a timeout, which derived constructors set through the protected setter
 * and copy onto the action when initializing.
 */
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp
{
    ///<summary>
    ///  Otp with timeout
    ///</summary>
    public abstract class OtpSeedWithTimeout : IOtpSeed
    {
        public int Timeout { get; protected set; }

        public abstract void InitializeAction(OtpAction action, OtpRemedyHandler handler);

        public abstract void DefaultActionData(OnBoardingOtpAction action);
    }
}
