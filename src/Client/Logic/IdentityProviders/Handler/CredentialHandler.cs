/*
 * Supplies the prompts for a credential provider. Neither action needs the provider, so no
 * reference to it is kept beyond the base's. The base RenewToken and CleanUp are kept, so renewal
 * calls onDone at once.
 */
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.IdentityProviders.Handler
{
    /// <summary>
    /// Prompts of a credential provider: the password is asked again.
    /// </summary>
    public class CredentialHandler : ProviderHandler
    {
        public CredentialHandler(CredentialProvider provider) : base(provider)
        {
        }

        public override RenewUserAction CreateRenewAction()
        {
            return new RenewCredentialsAction();
        }

        public override IUserAction CreateEnterPasswordAction(string actionIdentifier, string message,
            RemedyProperties remedyProperties)
        {
            return new EnterPasswordCredentialsAction(actionIdentifier, message, remedyProperties);
        }
    }
}
