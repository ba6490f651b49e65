/*
 * Seed for push OTP: initializing copies the timeout and send-password flag onto the action, marks
 * it as push and processing, starts the OTP task, then requests input.
 */
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp
{
    public class PushOtp : OtpSeedWithTimeout
    {
        public bool SendPassword { get; }

        public PushOtp(bool sendPassword, int timeout)
        {
            SendPassword = sendPassword;
            Timeout = timeout;
        }
        
        public override void InitializeAction(OtpAction action, OtpRemedyHandler handler)
        {
            action.Timeout = Timeout;
            action.SendPassword = SendPassword;
            action.Push = true;
            // All action fields are filled before StartOtpTask and RequestNewInput receive the
            // action.
            action.Processing = true;

            handler.StartOtpTask(action);
            handler.RequestNewInput(action);
        }

        public override void DefaultActionData(OnBoardingOtpAction action)
        {
            
        }
    }
}
