/*
 * Creates a UserActionLifeCycleLogic for a given identity provider. It reuses the action center,
 * remedy action handler, untrusted claims handler, provider handler factory and FIDO2
 * communication supplied once at construction.
 */
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.FIDO2;

namespace Shared.Client.Logic
{
    public class UserActionLogicFactory
    {
        private readonly ActionCenter _actionCenter;
        /// <summary>
        /// LogicFactory supplies the shared controller API here, so remedy actions from every
        /// life-cycle logic go through that one instance.
        /// </summary>
        private readonly IRemedyActionHandler _actionHandler;
        private readonly UntrustedClaimsHandler _untrustedClaimsHandler;
        private readonly ProviderHandlerFactory _providerHandlerFactory;
        private readonly IFIDO2Communication _fido2Communication;

        public UserActionLogicFactory(ActionCenter actionCenter, 
            IRemedyActionHandler actionHandler,
            UntrustedClaimsHandler untrustedClaimsHandler,
            ProviderHandlerFactory providerHandlerFactory,
            IFIDO2Communication fido2Communication)
        {
            _actionCenter = actionCenter;
            _actionHandler = actionHandler;
            _untrustedClaimsHandler = untrustedClaimsHandler;
            _providerHandlerFactory = providerHandlerFactory;
            _fido2Communication = fido2Communication;
        }

        /// <summary>
        /// Only the identity provider varies between calls, so every login's life-cycle logic
        /// shares all other dependencies.
        /// </summary>
        public UserActionLifeCycleLogic Create(IdentityProvider identityProvider)
        {
            return new UserActionLifeCycleLogic(identityProvider, _actionCenter, _actionHandler, _untrustedClaimsHandler, _providerHandlerFactory, _fido2Communication);
        }
    }
}
