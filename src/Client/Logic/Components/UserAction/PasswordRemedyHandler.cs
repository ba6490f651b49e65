/*
 * Turns enter-password remedies into user actions for the provider named in the remedy. Once the
 * user answers, it validates the answer as credentials, a SAML token or certificate-signed data.
 * Consume builds the action through a provider handler and RequestAction shows it; the base class
 * then queues the answered action so that Process can dispatch it by its concrete type. The SAML
 * path renews a token through a fresh provider handler kept in _providerHandler, which
 * CleanUpProviderHandler releases on cancel, before validation and when the owning logic is
 * disposed. A passed validation shows the success check, and a failed one writes the error onto
 * the action and asks for input again.
 */
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;
using Shared.Debug;

namespace Shared.Client.Logic.Components.UserAction
{
    public class PasswordRemedyHandler : UserActionLifeCycleHandler
    {
        /// <summary>
        /// Provider handler used for SAML token renewal; it is replaced on each SAML answer and set
        /// back to null by CleanUpProviderHandler.
        /// </summary>
        private ProviderHandler _providerHandler;
        /// <summary>
        /// Provider resolved in Consume and reused by the SAML path to build a new provider
        /// handler; the last consumed remedy wins.
        /// </summary>
        private IdentityProvider _provider;

        public PasswordRemedyHandler(UserActionLifeCycleLogic logic) : base(logic)
        {
        }

        public override void Consume(IConsumable action, ConsumableProperties props)
        {
            if (action is RemedyEnterPassword remedy)
            {
                // An empty provider id resolves to the logic's default identity provider, and an
                // unknown id yields null.
                var providerHandler = Logic.CreateProviderHandler(remedy.RemedyProperties.ProviderId);

                // No provider could be resolved, so the remedy is dropped without showing
                // anything; the logic has already logged the error.
                if (providerHandler == null)
                {
                    return;
                }

                _provider = providerHandler.Provider;

                var remedyAction = providerHandler.CreateEnterPasswordAction(remedy.ActionIdentifier, remedy.Message, remedy.RemedyProperties);

                RequestAction(remedyAction, props);
                // Subscribed after RequestAction, so cancelling also releases any SAML provider
                // handler, besides the base class removing the action.
                remedyAction.OnCancel += CleanUpProviderHandler;
            }
        }

        public void CleanUpProviderHandler()
        {
            // A second call does nothing to the handler because the field is already null.
            _providerHandler?.CleanUp();
            _providerHandler = null;
        }

        private void HandleEnterPasswordSamlResult(EnterPasswordSamlAction action)
        {
            // Drops a handler left from an earlier SAML attempt before building a new one from the
            // stored provider.
            CleanUpProviderHandler();

            _providerHandler = Logic.CreateProviderHandlerFromProvider(_provider);

            try
            {
                // The callback checks that the provider is SAML and now holds a token, and reports
                // an internal error otherwise.
                _providerHandler?.RenewToken(() =>
                {
                    if (!(_providerHandler?.Provider is SamlProvider samlProvider) || samlProvider.Token == null)
                    {
                        CleanUpProviderHandler();
                        action.ErrorMessage = new ErrorMessage(DisplayMessages.InternalError);
                        Logic.RequestNewInput(action);
                    }
                    else
                    {
                        // Captures the token first, then releases the handler, marks the action as
                        // processing and validates.
                        var enterPasswordInfo = EnterPasswordInfo.Saml(action.RemedyProperties, samlProvider.Token);
                        CleanUpProviderHandler();
                        Logic.RequestNewInput(action, true);
                        ValidateEnterPassword(action, enterPasswordInfo);
                    }
                });
            }
            catch (ErrorMessageException ex)
            {
                // The exception's error message replaces the action's error, and the warning keeps
                // its text for the log.
                Log.Warn($"SAML token renewal failed '{ex.Message}'");
                action.ErrorMessage = ex.ErrorMessage;
            }

            // Re-shows the action with processing cleared after renewal has been started or has
            // thrown, so any error set above becomes visible.
            Logic.RequestNewInput(action);
        }

        private void HandleEnterPasswordCredentialResult(EnterPasswordCredentialsAction credentialsAction)
        {
            var enterPasswordInfo = EnterPasswordInfo.Credentials(credentialsAction.RemedyProperties, credentialsAction.Password);
            ValidateEnterPassword(credentialsAction, enterPasswordInfo);
        }

        private void HandleEnterPasswordCertificateResult(EnterPasswordCertificateAction certificateAction)
        {
            try
            {
                // Signing happens here through the action's own function; a CryptographicException
                // from it or from validation becomes an error on the action.
                var enterPasswordInfo = EnterPasswordInfo.Certificate(certificateAction.RemedyProperties, certificateAction.CreateSignedDataFunction());
                ValidateEnterPassword(certificateAction, enterPasswordInfo);
            }
            catch (System.Security.Cryptography.CryptographicException ex)
            {
                certificateAction.ErrorMessage = new ErrorMessage(ex.Message);
                Logic.RequestNewInput(certificateAction);
            }
        }

        private void ValidateEnterPassword(IUserAction enterPasswordAction, EnterPasswordInfo enterPasswordInfo)
        {
            // On success the base class shows a check for two seconds, then removes the action and
            // releases its id.
            if (Logic.ValidateEnterPassword(enterPasswordInfo, out ErrorMessage errorMessage))
            {
                ShowSuccessfulFeedback(enterPasswordAction);
                return;
            }

            enterPasswordAction.ErrorMessage = errorMessage;
            Logic.RequestNewInput(enterPasswordAction);
        }

        public override void Process(IUserAction action)
        {
            // Each type test is separate, so an action reaches every branch whose type it matches;
            // actions of other types are ignored.
            if (action is EnterPasswordCredentialsAction credentialsAction)
            {
                HandleEnterPasswordCredentialResult(credentialsAction);
            }

            if (action is EnterPasswordSamlAction samlAction)
            {
                HandleEnterPasswordSamlResult(samlAction);
            }

            if (action is EnterPasswordCertificateAction certificateAction)
            {
                HandleEnterPasswordCertificateResult(certificateAction);
            }
        }
    }
}
