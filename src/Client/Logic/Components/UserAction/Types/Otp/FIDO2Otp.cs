using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp
{
    ///<summary>
    ///  FIDO2 otp seed class
    ///</summary>
    public class FIDO2Otp : IOtpSeed
    {
        ///<summary>
        ///  Fido2 challenge in Json: { 'Challenge': '&lt;...&gt;' }
        ///</summary>
        public string Challenge { get; }

        ///<summary>
        ///  True in registration mode and false in regular Fido2 request
        ///</summary>
        public bool IsRegistrationFlow { get; }


        /// <summary>
        /// The challenge is kept as given; nothing here parses or checks it.
        /// </summary>
        public FIDO2Otp(string challenge, bool isRegistrationFlow)
        {
            Challenge = challenge;
            IsRegistrationFlow = isRegistrationFlow;
        }

        /// <summary>
        /// The FIDO2 task is started before the action is queued, so the interface first sees it
        /// already marked as processing.
        /// </summary>
        public void InitializeAction(OtpAction action, OtpRemedyHandler handler)
        {
            action.FIDO2 = true;
            action.Processing = true;
            handler.StartFIDO2OtpTask(action, this);

            handler.RequestNewInput(action);
        }

        public void DefaultActionData(OnBoardingOtpAction action)
        {
        }
    }
}
