/*
 * Handles on-boarding with a typed one-time password. HandleInput sends each submitted OTP
 * synchronously to LoginApi.LoginWithOnBoardingOtp, and the outcome either finishes with
 * LoggingIn, re-shows the action with error messages, or returns to Login. A Radius
 * re-initialisation response replaces LoginData.OnBoardingOtpSeed and asks for input again.
 */
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Exceptions;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Resources;
using Shared.Http.Exceptions;

namespace Shared.Client.Logic.Components.Login.Handler
{
    public class OnBoardingOtpLoginHandler : ConnectLoginHandler<OnBoardingOtpAction>
    {
        private bool _cancelled;

        public OnBoardingOtpLoginHandler(IActionCenterProvider actionCenter, ControllerLoginApi controllerLoginApi,
            LoginData loginData) : base(actionCenter,
            controllerLoginApi, loginData)
        {
        }

        /// <summary>
        /// Always false, so AutoLogin never attempts this handler.
        /// </summary>
        protected override bool CanAutoLogin(bool allowAutoLogin)
        {
            return false;
        }

        protected override void RemoveErrorMessages(OnBoardingOtpAction action)
        {
            action.ExtraErrorMessage = null;
        }

        protected override void HandleCancel(OnBoardingOtpAction action)
        {
            Finish(LoginState.Login);
        }

        protected override void DefaultActionData(OnBoardingOtpAction action)
        {
            // The default message is used unless LoginData has a non-empty one, whose placeholder
            // is filled from the seed. A present seed may then adjust further action defaults.
            var message = DisplayMessages.DefaultOnBoardingOtpMessage;
            if (!string.IsNullOrEmpty(LoginData.OnBoardingOtpMessage))
            {
                message = RadiusChallenge.ReplaceRadiusMessagePlaceholder(LoginData.OnBoardingOtpMessage,
                    LoginData.OnBoardingOtpSeed);
            }

            action.Message = message;

            LoginData.OnBoardingOtpSeed?.DefaultActionData(action);
        }

        protected override void HandleInput(OnBoardingOtpAction action)
        {
            // A missing OTP is sent as an empty string rather than null.
            if (action.Otp == null)
            {
                action.Otp = "";
            }

            try
            {
                LoginApi.LoginWithOnBoardingOtp(LoginData, action.Otp, ref _cancelled);
                // The inner try separates failures: an ErrorMessageException from Finish returns
                // to login, while one from the login call re-shows the action with its messages.
                try
                {
                    Finish(LoginState.LoggingIn);
                }
                catch (ErrorMessageException ex)
                {
                    GoBackToLogin(ex.ErrorMessage);
                }
            }
            catch (ErrorMessageException ex)
            {
                action.ErrorMessage = ex.ErrorMessage;
                action.ExtraErrorMessage = ex.ExtraErrorMessage;
                RequestNewInput(action);
            }
            catch (HttpPreconditionFailedException)
            {
                GoBackToLogin(new ErrorMessage(DisplayMessages.OnBoardingFailedError));
            }
            catch (RadiusReinitializeException ex)
            {
                // The user is asked to re-enter with the server's extra text. The action is
                // re-shown whether or not a new seed could be fetched.
                action.ErrorMessage = new ErrorMessage(DisplayMessages.RadiusReEnter);
                action.ExtraErrorMessage = new ErrorMessage(ex.ExtraMessage);
                try
                {
                    LoginData.OnBoardingOtpSeed = InitializeOnBoardingOtpSeed();
                }
                catch (ErrorMessageException)
                {
                    //Not an errorMessage specific to this action. Reset radius, so we will start over for now
                }

                RequestNewInput(action);
            }
        }

        private void GoBackToLogin(ErrorMessage error)
        {
            Finish(new LoginHandlerResult(LoginState.Login, error));
        }
    }
}
