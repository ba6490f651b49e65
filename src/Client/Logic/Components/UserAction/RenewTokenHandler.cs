/*
 * Drives a single token renewal prompt for the default identity provider. Consume ignores renewal
 * requests while one is pending. Otherwise it stores the completion callback, builds the renew
 * action through a provider handler and shows it, submitting it at once when auto SAML is on for
 * SAML or certificate providers. Process updates stored credentials with the entered password, or
 * runs a SAML token renewal, and then calls the stored callback. TokenRenewalResult reports the
 * outcome: it either shows the error for another try or shows success and clears the pending
 * state.
 */
using System;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Resources;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Components.UserAction
{
    public class RenewTokenHandler : UserActionLifeCycleHandler
    {
        private ProviderHandler _providerHandler;
        /// <summary>
        /// Completion callback from the renewal consumable; invoked after each answer and cleared
        /// on success.
        /// </summary>
        private Action _done;
        /// <summary>
        /// Non-null while a renewal prompt is outstanding, which blocks new prompts until
        /// TokenRenewalResult reports success.
        /// </summary>
        private RenewUserAction _renewUserAction;

        public RenewTokenHandler(UserActionLifeCycleLogic logic) : base(logic)
        {
        }

        public override void Consume(IConsumable action, ConsumableProperties props)
        {
            if (!(action is TokenRenewalConsumable tokenRenewalConsumable))
            {
                return;
            }

            var pendingRenewRequest = _renewUserAction != null;
            if (pendingRenewRequest)
            {
                return;
            }

            _done = tokenRenewalConsumable.Done;
            // Guid.Empty selects the logic's default identity provider.
            _providerHandler = Logic.CreateProviderHandler(Guid.Empty);
            _renewUserAction = _providerHandler.CreateRenewAction();

            RequestAction(_renewUserAction, props);

            var autoSamlEnabled = Logic.AppSettings.AutoSaml && (_providerHandler.Provider is SamlProvider ||
                                                                 _providerHandler.Provider is CertificateProvider);
            if (autoSamlEnabled)
            {
                // Submitting without user input lets the SAML or certificate flow proceed
                // automatically.
                _renewUserAction.Submit();
            }
        }

        public override void Process(IUserAction action)
        {
            if (!(action is RenewUserAction))
            {
                return;
            }

            // Only the password is replaced; the existing username is carried into the new
            // credentials.
            if (action is RenewCredentialsAction renewCredentialAction &&
                _providerHandler.Provider is CredentialProvider credentialProvider)
            {
                credentialProvider.Credentials = new Credentials(credentialProvider.Credentials.Username, renewCredentialAction.Password);
            }

            if (action is RenewSamlTokenAction)
            {
                HandleSaml(action);
                return;
            }

            // Credential and other non-SAML renewals finish here; their result arrives later
            // through TokenRenewalResult.
            _done();
        }

        private void HandleSaml(IUserAction action)
        {
            // When renewal finishes, the handler is cleaned up, the prompt is marked as processing
            // and the callback is invoked.
            _providerHandler.RenewToken(() =>
            {
                _providerHandler.CleanUp();
                Logic.RequestNewInput(_renewUserAction, true);
                _done();
            });

            // Re-shows the action with processing cleared right after starting renewal.
            Logic.RequestNewInput(action);
        }

        public void TokenRenewalResult(ErrorMessage errorMessage)
        {
            // A result with no pending prompt is ignored.
            if (_renewUserAction == null)
            {
                return;
            }

            if (errorMessage != null)
            {
                // The prompt stays pending, so a further answer can retry with the same callback.
                _renewUserAction.ErrorMessage = errorMessage;
                Logic.RequestNewInput(_renewUserAction);
                return;
            }

            ShowSuccessfulFeedback(_renewUserAction);

            // Clearing the action lets the next renewal consumable open a new prompt.
            _renewUserAction = null;
            _done = null;

            CleanUpProviderHandler();
        }

        public void CleanUpProviderHandler()
        {
            _providerHandler?.CleanUp();
            _providerHandler = null;
        }
    }
}
