using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.Exceptions;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login.Handler
{
    /// <summary>
    /// A login step that talks to the controller through the login API.
    /// </summary>
    public abstract class ConnectLoginHandler<T> : LoginHandler<T> where T : ILoginAction, new()
    {
        protected readonly IControllerLoginApi LoginApi;
        protected readonly LoginData LoginData;

        protected ConnectLoginHandler(IActionCenterProvider actionCenter, IControllerLoginApi loginApi,
            LoginData loginData) : base(actionCenter)
        {
            LoginApi = loginApi;
            LoginData = loginData;
        }

        protected IOtpSeed InitializeOnBoardingOtpSeed()
        {
            return LoginApi.InitializeOnBoardingOtpSeed(LoginData);
        }

        /// <summary>
        /// Signs in with the identity provider. On success the step finishes with LoggingIn, or
        /// with Login when the controller wants a second factor first (LoginData then holds its
        /// seed); on failure the error is shown on the prompt, which waits for new input.
        /// </summary>
        protected void Login(T action)
        {
            try
            {
                var state = LoginApi.Login(LoginData);
                // A sign-in that outlived its profile (the service configured anew) leaves the new one alone.
                if (ActionCenter.AppSettings.Setup.SelectedProfile?.IdentityProvider == LoginData.IdentityProvider)
                {
                    LoggedIn();
                }

                Finish(state);
            }
            catch (ErrorMessageException ex)
            {
                Log.Warn($"Sign-in failed: {ex.Message}");
                action.ErrorMessage = ex.ErrorMessage;
                RequestNewInput(action);
            }
        }

        /// <summary>
        /// Called once the controller has accepted the proof of the selected profile's provider, before
        /// the step finishes.
        /// </summary>
        protected virtual void LoggedIn()
        {
        }
    }
}
