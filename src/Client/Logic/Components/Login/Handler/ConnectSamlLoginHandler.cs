/*
 * Runs the browser sign-in as a small state machine over _providerHandler and _hasResult. The
 * first input creates a provider handler and starts RenewToken, and the prompt is requested again
 * while the browser is open. The RenewToken callback sets _hasResult and calls RequireProcessing,
 * so the next input goes to the controller through Login. CleanUp drops the handler after a
 * result, on cancel and when the start fails. After any of these, the next input starts a fresh
 * browser sign-in.
 */
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login.Handler
{
    /// <summary>
    /// Sign-in through the browser: the first input opens the SAML sign-in, and the input after
    /// the SAML response has arrived sends it to the controller.
    /// </summary>
    public class ConnectSamlLoginHandler : ConnectLoginHandler<SamlLoginAction>
    {
        private readonly ProviderHandlerFactory _providerHandlerFactory;
        private readonly SamlProvider _provider;
        /// <summary>
        /// Null means no browser sign-in is running; StartBrowserSignIn sets it and CleanUp clears
        /// it.
        /// </summary>
        private ProviderHandler _providerHandler;
        private bool _hasResult;

        public ConnectSamlLoginHandler(IActionCenterProvider actionCenter, IControllerLoginApi controllerLoginApi,
            ProviderHandlerFactory providerHandlerFactory, LoginData loginData, SamlProvider provider) : base(
            actionCenter, controllerLoginApi, loginData)
        {
            _providerHandlerFactory = providerHandlerFactory;
            _provider = provider;
        }

        protected override bool CanAutoLogin(bool allowAutoLogin)
        {
            return false;
        }

        protected override void DefaultActionData(SamlLoginAction action)
        {
        }

        protected override void HandleInput(SamlLoginAction action)
        {
            // No handler means start; a handler without a result means keep waiting; a handler
            // with a result means submit.
            if (_providerHandler == null)
            {
                StartBrowserSignIn(action);
            }
            else if (!_hasResult)
            {
                RequestNewInput(action, true);
            }
            else
            {
                // The handler is cleared before Login. If Login fails and asks again, the next
                // input therefore opens a new browser sign-in instead of resending the old result.
                CleanUp();
                Login(action);
            }
        }

        private void StartBrowserSignIn(SamlLoginAction action)
        {
            // Reset first so a result from an earlier attempt cannot count for this one.
            _hasResult = false;
            _providerHandler = _providerHandlerFactory.CreateProviderHandler(_provider);
            try
            {
                _providerHandler.RenewToken(() =>
                {
                    _hasResult = true;
                    RequireProcessing();
                });
                RequestNewInput(action, true);
            }
            catch (ErrorMessageException ex)
            {
                Log.Warn($"SAML sign-in could not be started: {ex.Message}");
                // Dropping the handler makes the next input try the start again.
                CleanUp();
                action.ErrorMessage = ex.ErrorMessage;
                RequestNewInput(action);
            }
        }

        protected override void HandleCancel(SamlLoginAction action)
        {
            CleanUp();
            // Unlike the credential and certificate steps, cancel finishes with Login rather than
            // Setup, so LoginLogic creates a login step again.
            Finish(LoginState.Login);
        }

        protected override void CleanUp()
        {
            _providerHandler?.CleanUp();
            _providerHandler = null;
        }

        protected override void RemoveErrorMessages(SamlLoginAction action)
        {
        }
    }
}
