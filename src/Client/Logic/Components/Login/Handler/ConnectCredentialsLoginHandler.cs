using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller.Interfaces;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Login.Handler
{
    /// <summary>
    /// Sign-in with user name and password. With remember-me, the credentials the user gave are
    /// kept in the secure storage and sign in again without asking, also after a restart.
    /// </summary>
    public class ConnectCredentialsLoginHandler : ConnectLoginHandler<CredentialsLoginAction>
    {
        private readonly CredentialProvider _provider;
        private readonly ISecureStorage _secureStorage;

        public ConnectCredentialsLoginHandler(IActionCenterProvider actionCenter, IControllerLoginApi controllerLoginApi,
            ISecureStorage secureStorage, ISettingsManager settingsManager, LoginData loginData,
            CredentialProvider provider) : base(actionCenter, controllerLoginApi, loginData)
        {
            _provider = provider;
            _secureStorage = secureStorage;
            if (_provider.RememberMe && !HasStoredPassword)
            {
                _provider.Credentials = secureStorage.Credentials ?? _provider.Credentials;
            }
        }

        private bool HasStoredPassword => !string.IsNullOrEmpty(_provider.Credentials?.Password);

        protected override bool CanAutoLogin(bool allowAutoLogin)
        {
            return allowAutoLogin && _provider.RememberMe && HasStoredPassword;
        }

        protected override void DefaultActionData(CredentialsLoginAction action)
        {
            action.Username = _provider.Credentials?.Username;
            action.Password = _provider.RememberMe ? _provider.Credentials?.Password : null;
            action.RememberMe = _provider.RememberMe;
            action.UseStoredCredentials = _provider.RememberMe && HasStoredPassword;
        }

        /// <summary>
        /// An empty password with stored credentials in use keeps the stored password.
        /// </summary>
        protected override void HandleInput(CredentialsLoginAction action)
        {
            var password = action.UseStoredCredentials && string.IsNullOrEmpty(action.Password)
                ? _provider.Credentials?.Password
                : action.Password;
            _provider.Credentials = new Credentials(action.Username ?? "", password ?? "");
            _provider.RememberMe = action.RememberMe;
            Login(action);
        }

        /// <summary>
        /// The remember-me choice is stored with the profile, the credentials only with it.
        /// </summary>
        protected override void LoggedIn()
        {
            _secureStorage.Credentials = _provider.RememberMe ? _provider.Credentials : null;
            ActionCenter.AppSettings.Setup.UpdateIdentityProvider(_provider);
        }

        protected override void HandleCancel(CredentialsLoginAction action)
        {
            Finish(LoginState.Setup);
        }

        protected override void RemoveErrorMessages(CredentialsLoginAction action)
        {
        }
    }
}
