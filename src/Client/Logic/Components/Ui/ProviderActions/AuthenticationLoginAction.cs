/*
 * Adds the remember-me and stored-credentials flags that its derived login actions share.
 */
namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public abstract class AuthenticationLoginAction : LoginAction, IAuthenticationsAction
    {
        public bool RememberMe { get; set; }

        public bool UseStoredCredentials { get; set; }
    }
}
