/*
 * Coordinates the user action handlers for the client. Consumables are offered to every handler in
 * list order; each handler ignores types it does not handle and requests actions for those it
 * does. Answered actions wait in a queue until Process takes one and hands it to every handler.
 * Action ids are tracked in the action center's id map, whose lock also guards the listener that
 * is notified when an id is released. Provider handler creation and OTP and password validation
 * are delegated to the provider handler factory and the remedy action handler.
 */
using System;
using System.Collections.Generic;
using Shared.Client.App;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Types.Otp;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Debug;
using Shared.Extensions;
using Shared.FIDO2;

namespace Shared.Client.Logic.Components.UserAction
{
    public class UserActionLifeCycleLogic : IRemedyConsumer, IUserActionInteractionProvider, IDisposable
    {
        private readonly IActionCenterProvider _actionCenterProvider;
        private readonly IdentityProvider _identityProvider;
        /// <summary>
        /// Serialises the individual handler calls in Consume.
        /// </summary>
        private readonly object _consumeLock = new object();
        private readonly IRemedyActionHandler _remedyActionHandler;
        /// <summary>
        /// Filled by action state events and drained one action per Process call.
        /// </summary>
        private readonly Queue<IUserAction> _actionProcessingQueue;
        private readonly List<UserActionLifeCycleHandler> _handlers;
        private readonly ProviderHandlerFactory _providerHandlerFactory;
        /// <summary>
        /// Kept as fields because TokenRenewalResult and Dispose reach these handlers directly.
        /// </summary>
        private readonly RenewTokenHandler _renewTokenHandler;
        private readonly PasswordRemedyHandler _passwordRemedyHandler;
        /// <summary>
        /// Notified at the next id release and then cleared.
        /// </summary>
        private IUserActionEndListener _userActionEndListener;
        public IFIDO2Communication FIDO2Communication { get; }
        public AppSettings AppSettings { get => _actionCenterProvider.AppSettings; }

        public UserActionLifeCycleLogic(IdentityProvider identityProvider, IActionCenterProvider actionCenterProvider, IRemedyActionHandler remedyActionHandler, IUntrustedClaimsHandler untrustedClaimsHandler, ProviderHandlerFactory providerHandlerFactory, IFIDO2Communication fido2Communication)
        {
            _identityProvider = identityProvider;
            _remedyActionHandler = remedyActionHandler;
            _actionCenterProvider = actionCenterProvider;
            _actionProcessingQueue = new Queue<IUserAction>();
            _providerHandlerFactory = providerHandlerFactory;
            FIDO2Communication = fido2Communication;

            var otpRemedyHandler = new OtpRemedyHandler(this);
            var displayMessageRemedyHandler = new DisplayMessageRemedyHandler(this);
            var reasonRemedyHandler = new ReasonRemedyHandler(this, untrustedClaimsHandler);
            _passwordRemedyHandler = new PasswordRemedyHandler(this);
            _renewTokenHandler = new RenewTokenHandler(this);
            var updateClientHandler = new UpdateClientHandler(this);
            var passwordWarningRemedyHandler = new PasswordWarningRemedyHandler(this);
            var motdHandler = new MOTDHandler(this);
            var unsupportedShortcutHandler = new UnsupportedShortcutHandler(this);

            // This order is the order in which every consumable and every answered action is
            // offered to the handlers.
            _handlers = new List<UserActionLifeCycleHandler>
            {
                otpRemedyHandler,
                displayMessageRemedyHandler,
                reasonRemedyHandler,
                _passwordRemedyHandler,
                _renewTokenHandler,
                updateClientHandler,
                passwordWarningRemedyHandler,
                motdHandler,
                unsupportedShortcutHandler
            };
        }

        public void CreateUserInteraction(IConsumable userActionConsumable, IUserActionEndListener userActionListener, ConsumableProperties props)
        {
            // The consumable is handled before the listener is set, and any listener left from an
            // earlier interaction is cleared without being notified.
            Consume(userActionConsumable, props);

            // Monitor locks are re-entrant, so the nested lock on the same map in
            // TryRemoveExisting does not block.
            lock (_actionCenterProvider.UserActionToId)
            {
                TryRemoveExisting();
                _userActionEndListener = userActionListener;
            }
        }

        public void TryRemoveExisting()
        {
            lock (_actionCenterProvider.UserActionToId)
            {
                _userActionEndListener = null;
            }
        }

        private void FinishUserActionListener()
        {
            _userActionEndListener?.UserActionFinished();
            _userActionEndListener = null;
        }

        public void Consume(IEnumerable<IConsumable> consumables, ConsumableProperties props = null)
        {
            foreach (var consumable in consumables)
            {
                Consume(consumable, props);
            }
        }

        public void Consume(IConsumable action)
        {
            Consume(action, null);
        }

        private void Consume(IConsumable action, ConsumableProperties props)
        {
            foreach (var handler in _handlers)
            {
                // The lock is taken per handler rather than around the whole loop, so other
                // consumables may interleave between handlers.
                lock (_consumeLock)
                {
                    handler.Consume(action, props);
                }
            }
        }

        public void Process()
        {
            // An empty queue makes the call do nothing.
            if (_actionProcessingQueue.Count <= 0)
            {
                return;
            }

            var action = _actionProcessingQueue.Dequeue();

            Log.Debug($"{_actionProcessingQueue.Count} items left in processing queue.");

            // Errors from the previous attempt are cleared, and the cleared state is shown before
            // the handlers run.
            RemoveError(action);

            Log.Debug($"Processing '{action.PrintClassName()}'");

            // Every handler sees the action, and each acts only on its own types.
            foreach (var handler in _handlers)
            {
                handler.Process(action);
            }
        }

        private void RemoveError(IAction action)
        {
            action.RemoveErrorMessages();
            _actionCenterProvider.RequestNewInput(action);
        }

        public bool LockActionIdentifier(string id, out IUserAction existingUserAction)
        {
            lock (_actionCenterProvider.UserActionToId)
            {
                // True when the map holds no object for the id; otherwise the existing action is
                // returned so the caller can update it.
                return !_actionCenterProvider.UserActionToId.GetObjectFromId(id, out existingUserAction);
            }
        }

        public void ReleaseActionIdentifier(IUserAction action)
        {
            lock (_actionCenterProvider.UserActionToId)
            {
                // An action no longer in the map returns here, so a second release of the same
                // action, such as feedback removal followed by a Done state, notifies no one.
                if (!_actionCenterProvider.UserActionToId.ObjectExists(action))
                {
                    return;
                }

                FinishUserActionListener();
                _actionCenterProvider.UserActionToId.DeleteObject(action);
            }
        }

        public void EnqueueAction(IUserAction action)
        {
            _actionProcessingQueue.Enqueue(action);
        }

        public void RequestNewInput(IAction action, bool processing = false)
        {
            if (action is IUserAction userAction)
            {
                // Every call sets the flag, so a call without processing clears a busy state.
                userAction.Processing = processing;
            }

            _actionCenterProvider.RequestNewInput(action);
        }

        public void RemoveRequest(IAction action)
        {
            _actionCenterProvider.RemoveRequest(action, false);
        }

        public ProviderHandler CreateProviderHandlerFromProvider(IdentityProvider provider)
        {
            return _providerHandlerFactory.CreateProviderHandler(provider);
        }

        public ProviderHandler CreateProviderHandler(Guid providerId)
        {
            IdentityProvider provider;

            // An empty id means the default identity provider given to the constructor.
            if (providerId != Guid.Empty)
            {
                provider = _remedyActionHandler.FetchIdentityProviderById(providerId);
            }
            else
            {
                provider = _identityProvider;
            }

            if (provider == null)
            {
                Log.Error($"Unable to retrieve identity provider with providerId: {providerId}");
                // Callers receive null and must check for it.
                return null;
            }

            return CreateProviderHandlerFromProvider(provider);

        }

        public void ValidateOtp(OtpRequestInformation otpInfo, ref bool canceled)
        {
            // Validation uses the default identity provider, not one named by the remedy.
            _remedyActionHandler.ValidateOtp(_identityProvider, otpInfo, ref canceled);
        }

        public bool InitializeOtpSeed(Guid providerId, out IOtpSeed otpSeed)
        {
            // The seed is initialised against the default identity provider together with the
            // requested provider id.
            return _remedyActionHandler.InitializeOtpSeed(_identityProvider, providerId, out otpSeed);
        }

        public bool ValidateEnterPassword(EnterPasswordInfo enterPasswordInfo, out ErrorMessage errorMessage)
        {
            return _remedyActionHandler.ValidateEnterPassword(enterPasswordInfo, out errorMessage);
        }

        public void TokenRenewalResult(ErrorMessage errorMessage)
        {
            _renewTokenHandler.TokenRenewalResult(errorMessage);
        }

        public void Dispose()
        {
            // Releases provider handlers still held by the renewal and password handlers.
            _renewTokenHandler.CleanUpProviderHandler();
            _passwordRemedyHandler.CleanUpProviderHandler();
        }
    }
}
