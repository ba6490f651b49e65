/*
 * Runs the remedy steps attached to a client app shortcut one at a time, then launches the app
 * unless it is blocked. AppInteractionHandler holds at most one AppInteraction, and pressing an
 * app replaces it. Each step either shows the first active remedy not yet used or finishes by
 * launching. A finished user action only sets a flag, and the next step runs when
 * SynchronizeInteractions is called. AppInteraction re-reads the client app from the store on
 * every query and remembers used remedies by action identifier, so each remedy is shown at most
 * once per press.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Store;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Debug;

namespace Shared.Client.Logic.Components.ClientApps.Interaction
{
    public class AppInteraction : IDisposable
    {
        private readonly IUserActionInteractionProvider _userActionInteractionProvider;
        private readonly ClientAppStoreFetcher _clientAppStoreFetcher;

        /// <summary>
        /// Holds the action identifiers of remedies already shown during this interaction; only the
        /// keys matter.
        /// </summary>
        private readonly Dictionary<string, bool> _usedRemedies;
        private readonly string _displayName;

        public AppInteraction(IUserActionInteractionProvider userActionInteractionProvider, ClientAppStoreFetcher clientAppStoreFetcher, string displayName)
        {
            _userActionInteractionProvider = userActionInteractionProvider;
            _clientAppStoreFetcher = clientAppStoreFetcher;

            _usedRemedies = new Dictionary<string, bool>();

            _displayName = displayName;
        }

        public void Dispose()
        {
            _userActionInteractionProvider.TryRemoveExisting();
        }

        public string GetAppUri()
        {
            return _clientAppStoreFetcher.GetClientApp().Data.Uri;
        }

        public string GetAppDisplayName()
        {
            return _clientAppStoreFetcher.GetClientApp().DisplayName;
        }

        public bool InteractionsExists()
        {
            return GetAvailableUserActions().Any();
        }

        public bool InteractionBlocked()
        {
            return _clientAppStoreFetcher.GetClientApp().IsBlocked();
        }

        /// <summary>
        /// Callers must check InteractionsExists first, because First throws
        /// InvalidOperationException when no remedy is left.
        /// </summary>
        public void PrepareNextInteraction(IUserActionEndListener userActionEndListener)
        {
            IEnumerable<ClientAppRemedy> availableUserActions = GetAvailableUserActions();
            SetupUserActionAppInteraction(availableUserActions.First(), userActionEndListener);
        }

        private void SetupUserActionAppInteraction(ClientAppRemedy clientAppRemedy, IUserActionEndListener userActionEndListener)
        {
            Log.Info($"Triggering Remedy Action {clientAppRemedy.Type} for the App Shortcut.");

            IConsumable consumable = Remedies.RemedyCreation.CreateConsumable(clientAppRemedy);
            _userActionInteractionProvider.CreateUserInteraction(consumable, userActionEndListener, new ConsumableProperties {ShowFullscreen = true, DisplayName = _displayName });

            // Marked only after the interaction is created, so a failure while creating it leaves
            // the remedy available for the next attempt.
            _usedRemedies.Add(clientAppRemedy.Params.ActionIdentifier, true);
        }

        /// <summary>
        /// For example, remedies A (active), B (inactive) and C (active) give A first, then C once
        /// A is marked used, then nothing. ToList fixes the result at call time.
        /// </summary>
        private IEnumerable<ClientAppRemedy> GetAvailableUserActions()
        {
            return _clientAppStoreFetcher.GetClientApp().Remedies
                .Where(remedy => remedy.Active && !_usedRemedies.ContainsKey(remedy.Params.ActionIdentifier))
                .ToList();
        }
    }

    public class AppInteractionHandler : IUserActionEndListener
    {
        private readonly ClientAppStore _clientAppStore;
        private readonly IUserActionInteractionProvider _userActionInteractionProvider;
        private readonly IAppLauncher _appLauncher;

        private AppInteraction _existingAppInteraction;

        private bool _processNextInteraction;

        public AppInteractionHandler(ClientAppStore clientAppStore, IUserActionInteractionProvider userActionInteractionProvider, IAppLauncher appLauncher)
        {
            _clientAppStore = clientAppStore;
            _userActionInteractionProvider = userActionInteractionProvider;
            _appLauncher = appLauncher;
        }

        /// <summary>
        /// Any running interaction is disposed first, so pressing another app abandons the previous
        /// app's remaining remedies. An unknown id throws MissingIdException to the caller after
        /// the old interaction is already gone.
        /// </summary>
        public void HandleAppPressed(string id)
        {
            Log.Info($"Starting the process for App Shortcut '{id}'.");

            if (_existingAppInteraction != null)
            {
                DisposeAppInteraction();
            }

            if (!_clientAppStore.StoredAppExists(id))
            {
                throw new Exceptions.MissingIdException($"Could not retrieve stored client app with ID '{id}'");
            }

            var clientAppStoreFetcher = new ClientAppStoreFetcher(id, _clientAppStore);

            ClientApp existingClientApp = clientAppStoreFetcher.GetClientApp();

            _existingAppInteraction = new AppInteraction(_userActionInteractionProvider, clientAppStoreFetcher, existingClientApp.DisplayName);

            NextUserActionInteraction();
        }

        public void HandleAppCanceled()
        {
            _existingAppInteraction?.Dispose();
            _existingAppInteraction = null;
        }

        /// <summary>
        /// Consumes the flag set by UserActionFinished, so each finished action advances exactly
        /// one step no matter how often this is called.
        /// </summary>
        public void SynchronizeInteractions()
        {
            if (!_processNextInteraction)
            {
                return;
            }

            _processNextInteraction = false;
            NextUserActionInteraction();
        }
        /// <summary>
        /// Either shows the next remedy and keeps the interaction alive, or finishes the app. A
        /// missing app id during lookup is logged and the interaction is disposed. Reaching the
        /// final dispose after AppInteractionFinished changes nothing, because disposal is
        /// null-checked.
        /// </summary>
        private void NextUserActionInteraction()
        {
            if (_existingAppInteraction == null)
            {
                Log.Warn("App Shortcut is not available for interaction.");
                return;
            }

            try
            {
                if (_existingAppInteraction.InteractionsExists())
                {
                    _existingAppInteraction.PrepareNextInteraction(this);
                    return;
                }
                AppInteractionFinished();
            }
            catch (Exceptions.MissingIdException e)
            {
                Log.Warn($"Failed to prepare user interaction on app with message '{e.Message}'");
            }

            DisposeAppInteraction();
        }

        /// <summary>
        /// Called when a user action ends. The next step is deferred to SynchronizeInteractions
        /// instead of running inside this callback.
        /// </summary>
        public void UserActionFinished()
        {
            _processNextInteraction = true;
        }

        /// <summary>
        /// URI and name are read up front because the interaction is released at the end whether
        /// the app launched, failed to launch or was blocked.
        /// </summary>
        private void AppInteractionFinished()
        {
            string uri = _existingAppInteraction.GetAppUri();
            string displayName = _existingAppInteraction.GetAppDisplayName();

            if (!_existingAppInteraction.InteractionBlocked())
            {
                try
                {
                    _appLauncher.Launch(uri, displayName);
                }
                catch (Shared.Client.Logic.Exceptions.ErrorMessageException e)
                {
                    Log.Error($"App {uri} crashed unexpectedly. {e.Message}");
                }
            }
            else
            {
                Log.Info($"AppShortcut URL was prevented from opening. {uri}");
            }

            DisposeAppInteraction();
        }

        /// <summary>
        /// Clears the pending flag as well, so a step requested before disposal is not applied to a
        /// later interaction.
        /// </summary>
        private void DisposeAppInteraction()
        {
            _processNextInteraction = false;
            _existingAppInteraction?.Dispose();
            _existingAppInteraction = null;
        }
    }
}
