/*
 * Creates a new LoginLogic per call, sharing one LoginHandlerFactory across all of them and
 * passing the login data and the auto-login and keep-action-data flags through unchanged.
 */
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler.Factory;

namespace Shared.Client.Logic
{
    public class LoginLogicFactory
    {
        private readonly LoginHandlerFactory _loginHandlerFactory;

        public LoginLogicFactory(LoginHandlerFactory loginHandlerFactory)
        {
            _loginHandlerFactory = loginHandlerFactory;
        }

        public LoginLogic Create(LoginData loginData, bool autoLogin, bool keepActionData = false)
        {
            return new LoginLogic(_loginHandlerFactory, loginData, autoLogin, keepActionData);
        }
    }
}
