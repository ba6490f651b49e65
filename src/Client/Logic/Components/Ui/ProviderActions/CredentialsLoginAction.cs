/*
 * Login action carrying a username and password, filled either by the caller through Submit or
 * from configured credentials in ServiceResponse.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class CredentialsLoginAction : AuthenticationLoginAction
    {
        public string Username { get; set; }
        public string Password { get; set; }

        /// <summary>
        /// Calls SubmitWithLinks with goToSetup and false.
        /// </summary>
        public void Submit(string username, string password, bool rememberMe, bool goToSetup = false, bool useStoredCredentials = false)
        {
            Username = username;
            Password = password;
            RememberMe = rememberMe;
            UseStoredCredentials = useStoredCredentials;
            // The second argument is always false from here; only goToSetup passes through.
            SubmitWithLinks(goToSetup, false);
        }

        public override void ServiceResponse(IConfiguratorManager configurationManager)
        {
            Credentials credentials = configurationManager.GetCredentials();

            // Configured credentials are submitted with rememberMe true, while goToSetup and
            // useStoredCredentials keep their false defaults.
            Submit(credentials.Username, credentials.Password, true);
        }
    }
}
