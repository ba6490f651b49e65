/*
 * Supplies the prompts for a certificate provider. Renewing uses a fixed action. Entering a
 * password uses an action that receives the provider's CreateSignedData method to sign with. The
 * base RenewToken is kept, so renewal finishes at once.
 */
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.IdentityProviders.Handler
{
    /// <summary>
    /// Prompts of a certificate provider: the user confirms, and the certificate signs a fresh
    /// proof.
    /// </summary>
    public class CertificateHandler : ProviderHandler
    {
        private readonly CertificateProvider _provider;

        public CertificateHandler(CertificateProvider provider) : base(provider)
        {
            _provider = provider;
        }

        public override RenewUserAction CreateRenewAction()
        {
            return new RenewCertificateAction();
        }

        public override IUserAction CreateEnterPasswordAction(string actionIdentifier, string message,
            RemedyProperties remedyProperties)
        {
            // The method group is bound to this handler's provider instance, so the action signs
            // with the same certificate provider the handler was built for.
            return new EnterPasswordCertificateAction(actionIdentifier, message, remedyProperties,
                _provider.CreateSignedData);
        }
    }
}
