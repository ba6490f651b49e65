/*
 * The logic uses this interface to publish state and to hear requests. The events tell it what the
 * UI asked for. The properties that are only settable push state out for the consumer side to
 * read. RequestNewInput and RemoveRequest add or drop prompts among the pending actions.
 */
using System.Collections.Generic;
using Shared.Client.App;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Profile;
using Shared.Client.Tokens;
using Shared.Client.Types;
using Shared.Client.Vpn;

namespace Shared.Client.Logic.Components.Ui.Interfaces
{
    /// <summary>
    /// The business logic's side of the action center: it sets the shared state, asks for prompts
    /// and hears the UI's requests.
    /// </summary>
    public interface IActionCenterProvider
    {
        event ShutdownDelegate OnShutdown;
        event LogoutDelegate OnLogout;
        event ReadyDelegate OnReady;
        event WipeDataDelegate OnWipeData;
        event AppSettingsUpdatedDelegate OnSettingsUpdated;
        event LocaleInvokedDelegate OnLocaleInvoked;
        event AppShortcutLaunchedDelegate OnAppShortcutLaunched;
        event CleanUpStateDelegate OnCleanUpState;

        AppSettings AppSettings { get; set; }
        ClientType ClientType { get; }
        SetupLogic SetupLogic { set; }
        ConnectionStatus ConnectionStatus { set; }
        List<Site> Sites { set; }
        /// <summary>
        /// Readable and settable here, unlike Sites and RingfenceRules, which this side can only
        /// set.
        /// </summary>
        List<SiteEntitlements> SiteEntitlements { get; set; }
        List<RingfenceRuleContract> RingfenceRules { set; }
        SessionDetailsContract SessionDetails { get; set; }
        BiDirectionalDictionary<IUserAction> UserActionToId { get; }

        void SendCurrentState();
        void CleanUp();
        void RequestNewInput(IAction action);
        /// <summary>
        /// silent defaults to false; callers pass true to remove a prompt quietly.
        /// </summary>
        void RemoveRequest(IAction action, bool silent = false);
    }
}
