/*
 * The UI uses this interface to read the state the logic publishes. The events tell it when
 * something changed, and the get-only properties give the current values. The methods carry the
 * user's choices and commands back. Several properties mirror the provider interface, where the
 * same data is set.
 */
using System.Collections.Generic;
using Shared.Client.App;
using Shared.Client.App.Connection;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Profile;
using Shared.Client.Tokens;
using Shared.Client.Types;
using Shared.Client.Vpn;

namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    /// <summary>
    /// The UI's side of the action center: it reads the shared state and the pending prompts and
    /// passes the user's requests on.
    /// </summary>
    public interface IActionCenterConsumer
    {
        event PendingConsumerActionsUpdatedDelegate OnPendingConsumerActionsUpdated;
        event ConnectionStatusDelegate OnConnectionStatus;
        event SitesUpdatedDelegate OnSitesUpdated;
        event SendCurrentStateDelegate OnSendCurrentState;
        event AppShortcutsDelegate OnAppShortcutsUpdated;
        event SessionDetailsChangedDelegate OnSessionDetailsChanged;
        event EntitlementTokenUpdatedDelegate OnEntitlementTokenUpdated;

        /// <summary>
        /// Get-only here; on the provider side these (SetupLogic, ConnectionStatus, Sites,
        /// RingfenceRules) are set-only.
        /// </summary>
        SetupLogic SetupLogic { get; }
        AppSettings AppSettings { get; }
        List<RingfenceRuleContract> RingfenceRules { get; }
        ConnectionStatus ConnectionStatus { get; }
        SessionDetailsContract SessionDetails { get; }
        List<Site> Sites { get; }
        AppShortcutStore AppShortcutStore { get; }
        List<SiteEntitlements> SiteEntitlements { get; }
        /// <summary>
        /// Both interfaces expose the same get-only map, so the UI and the logic share one mapping
        /// between user actions and ids.
        /// </summary>
        BiDirectionalDictionary<IUserAction> UserActionToId { get; }

        List<IAction> GetPendingConsumerActions();

        void SetLocale(string locale);
        void SetAutoStart(bool autoStart);
        void SetAutoSaml(bool autoSaml);
        void AppTriggered(string id);
        void AppCanceled();
        void Logout(ErrorMessage errorMessage, bool clearCredentials);
        void Shutdown();
        void WipeData();
        void Ready(ReadyParams readyParams);
    }
}
