using System;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.IdentityProviders.Handler
{
    /// <summary>
    /// The prompts an identity provider needs while signed in: renewing the claims token and
    /// answering a gateway's enter-password remedy.
    /// </summary>
    public abstract class ProviderHandler
    {
        public IdentityProvider Provider { get; }

        protected ProviderHandler(IdentityProvider provider)
        {
            Provider = provider;
        }

        public abstract RenewUserAction CreateRenewAction();

        public abstract IUserAction CreateEnterPasswordAction(string actionIdentifier, string message,
            RemedyProperties remedyProperties);

        /// <summary>
        /// Obtains a new proof from the provider and calls onDone when it is there. Providers whose
        /// proof the client already holds are done at once.
        /// </summary>
        public virtual void RenewToken(Action onDone)
        {
            onDone();
        }

        /// <summary>
        /// Releases what RenewToken set up.
        /// </summary>
        public virtual void CleanUp()
        {
        }
    }
}
