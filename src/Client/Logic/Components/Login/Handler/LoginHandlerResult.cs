/*
 * Immutable pair of the next login state and an optional error message, returned as the result of
 * a LoginHandler round.
 */
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Login.Handler
{
    public class LoginHandlerResult
    {
        public LoginState LoginState { get; }
        public ErrorMessage ErrorMessage { get; }

        public LoginHandlerResult(LoginState loginState, ErrorMessage errorMessage = null)
        {
            LoginState = loginState;
            ErrorMessage = errorMessage;
        }
    }
}
