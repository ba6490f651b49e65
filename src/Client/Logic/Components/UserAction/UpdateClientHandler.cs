/*
 * Tracks one client update notice across the update states reported to it. A Complete result
 * either creates the notice and stores the start-update delegate, or refreshes an existing
 * notice's link and stops its download indicator. Downloading and Error only toggle the indicator
 * on an existing notice. When the user accepts the notice, Process calls the stored delegate; on
 * failure it shows the error and returns the notice to its informed state.
 */
using System;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.UserAction
{
    public class UpdateClientHandler : UserActionLifeCycleHandler
    {
        /// <summary>
        /// Set only when a Complete result creates the notice; later Complete results refresh the
        /// notice but keep this delegate.
        /// </summary>
        private StartUpdatingDelegate _startUpdating;
        private NewClientUpdateAction _updateClientAction;

        public UpdateClientHandler(UserActionLifeCycleLogic logic) : base(logic)
        {
        }

        public override void Consume(IConsumable action, ConsumableProperties props)
        {
            if (!(action is UpdateClientConsumable updateClientConsumable))
            {
                return;
            }

            var result = updateClientConsumable.UpdateResult;

            switch (result.State)
            {
                case UpdateClientState.Complete:
                    // An existing notice means the update was already started from it, so the
                    // notice is refreshed rather than requested again.
                    var requestPresent = _updateClientAction != null;

                    if (requestPresent)
                    {
                        // An empty link keeps the previous link and platform flag.
                        if (!string.IsNullOrEmpty(result.UpdateLink))
                        {
                            _updateClientAction.UpdateLink = result.UpdateLink;
                            _updateClientAction.RedHatSeven = result.IsRedHatSeven;
                        }

                        _updateClientAction.IsDownloading = false;
                        Logic.RequestNewInput(_updateClientAction);
                        return;
                    }

                    _startUpdating = result.StartUpdating;
                    _updateClientAction = new NewClientUpdateAction
                    {
                        IsInformed = true,
                        UpdateLink = result.UpdateLink,
                        RedHatSeven = result.IsRedHatSeven
                    };

                    RequestAction(_updateClientAction, props);
                    return;
                case UpdateClientState.Downloading:
                    // Without a notice there is nothing to update, so the state falls through to
                    // the debug log below.
                    if (_updateClientAction == null)
                    {
                        break;
                    }

                    _updateClientAction.IsDownloading = true;
                    Logic.RequestNewInput(_updateClientAction);
                    return;
                case UpdateClientState.Error:
                    if (_updateClientAction == null)
                    {
                        break;
                    }

                    _updateClientAction.IsDownloading = false;
                    Logic.RequestNewInput(_updateClientAction);
                    return;
            }

            // Reached for unlisted states and for Downloading or Error arriving before any notice
            // exists.
            Log.Debug($"Unhandled update state: '{Enum.GetName(typeof(UpdateClientState), result.State)}'");
        }

        public override void Process(IUserAction action)
        {
            if (!(action is NewClientUpdateAction))
            {
                return;
            }

            // Leaves the informed view before the update starts.
            _updateClientAction.IsInformed = false;
            Logic.RequestNewInput(_updateClientAction);

            // True means the update started, and the notice stays until a later state result
            // updates it.
            if (_startUpdating(out ErrorMessage errorMessage))
            {
                return;
            }

            // On failure the notice goes back to informed, with the error shown and no download
            // indicator.
            _updateClientAction.ErrorMessage = errorMessage;
            _updateClientAction.IsInformed = true;
            _updateClientAction.IsDownloading = false;
            Logic.RequestNewInput(_updateClientAction);
        }
    }
}
