using System.Threading.Tasks;
using Shared.Client.Logic.Components.Login.Handler;
using Shared.Client.Logic.Components.Login.Handler.Factory;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.Login
{
    /// <summary>
    /// Runs one sign-in, one non-blocking step per Process call. It starts the identity
    /// provider's login step (silently first when auto-login is allowed) and follows the result of
    /// each step: NeedsProcessing runs the step on the submitted input, LoggingIn means signed in,
    /// Login shows the provider's step again (or the on-boarding step when the controller sent an
    /// on-boarding challenge), Setup waits for the setup the user asked for.
    /// </summary>
    public class LoginLogic
    {
        private readonly LoginHandlerFactory _loginHandlerFactory;
        private readonly LoginData _loginData;
        private readonly bool _autoLogin;
        private readonly bool _keepActionData;

        private ILoginHandler _loginHandler;
        private bool _onBoarding;
        private Task<LoginHandlerResult> _task;
        private bool _loggedIn;
        private bool _disposed;

        public LoginLogic(LoginHandlerFactory loginHandlerFactory, LoginData loginData, bool autoLogin,
            bool keepActionData)
        {
            _loginHandlerFactory = loginHandlerFactory;
            _loginData = loginData;
            _autoLogin = autoLogin;
            _keepActionData = keepActionData;
        }

        /// <summary>
        /// True once signed in. The logout error is shown on the first prompt; removed credentials
        /// rule out the silent attempt.
        /// </summary>
        public bool Process(ErrorMessage logoutErrorMessage, bool removeCredentials)
        {
            if (_loggedIn || _disposed)
            {
                return _loggedIn;
            }

            if (_loginHandler == null)
            {
                Start(logoutErrorMessage, _autoLogin && !removeCredentials);
            }

            if (_task == null || !_task.IsCompleted)
            {
                return _loggedIn;
            }

            var result = _task.Result;
            _task = null;
            HandleResult(result);
            return _loggedIn;
        }

        /// <summary>
        /// Ends a step that is still waiting for the user, which also stops its background work.
        /// </summary>
        public void Dispose()
        {
            _disposed = true;
            if (!_loggedIn && _loginHandler != null && (_task == null || !_task.IsCompleted))
            {
                _loginHandler.Finish(LoginState.Setup);
            }
        }

        private void Start(ErrorMessage logoutErrorMessage, bool allowAutoLogin)
        {
            Log.Info($"Signing in with '{_loginData.IdentityProvider?.Name}' at '{_loginData.ControllerUrl}'.");
            _loginHandler = _loginHandlerFactory.CreateLoginHandler(_loginData);
            _loginHandler.CheckPrerequisites();

            if (logoutErrorMessage == null &&
                _loginHandler.AutoLogin(out var result, allowAutoLogin, _keepActionData))
            {
                _task = Task.FromResult(result);
                return;
            }

            _task = _loginHandler.StartAsync(null, logoutErrorMessage);
        }

        private void HandleResult(LoginHandlerResult result)
        {
            Log.Debug($"Login step ended with '{result.LoginState}'.");
            switch (result.LoginState)
            {
                case LoginState.NeedsProcessing:
                    _task = _loginHandler.ProcessAsync();
                    break;
                case LoginState.LoggingIn:
                    Log.Info("Signed in.");
                    _loggedIn = true;
                    break;
                case LoginState.Login:
                    StartLoginStep(result.ErrorMessage);
                    break;
                case LoginState.Setup:
                    Log.Info("Login left for setup.");
                    break;
            }
        }

        /// <summary>
        /// Leaving the on-boarding step drops its challenge, so the provider's step comes next.
        /// </summary>
        private void StartLoginStep(ErrorMessage errorMessage)
        {
            if (_onBoarding)
            {
                _onBoarding = false;
                _loginData.OnBoardingOtpSeed = null;
                _loginData.OnBoardingOtpMessage = null;
            }
            else if (_loginData.OnBoardingOtpSeed != null)
            {
                _onBoarding = true;
                _loginHandler = _loginHandlerFactory.CreateOnBoardingHandler(_loginData);
                _task = _loginHandler.StartAsync(errorMessage);
                return;
            }

            _loginHandler = _loginHandlerFactory.CreateLoginHandler(_loginData);
            _task = _loginHandler.StartAsync(errorMessage);
        }
    }
}
