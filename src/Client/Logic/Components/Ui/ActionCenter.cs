using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Shared.Client.App;
using Shared.Client.App.Connection;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.ProviderActions;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Profile;
using Shared.Client.Tokens;
using Shared.Client.Types;
using Shared.Client.Vpn;
using Shared.Debug;
using Shared.Extensions;
using Shared.Utility.Json;
using Log = Shared.Debug.Log;

namespace Shared.Client.Logic.Components.Ui
{
    ///<summary>
    ///  This class is very peculiar in its design.
    ///
    ///  The boundary of the css layer is very blurry with respect to this class.
    ///  It persists state that are easy modifying for a css layer.
    ///  Though it is important that it does not hold on to state that can be
    ///  recalculated in a much more deterministic way.
    ///
    ///  Design questions:
    ///   - What is the cost of moving all state to the controller?
    ///   - What is the cost of making this interface as stateless as possible?
    ///   
    ///   To clarify:
    ///   Currently this class is used as a shared state, holding both the state of the Singleton-like Controller and the 
    ///   Client itself. It's used as a medium to communicate the necessary state between them both ways.
    ///   This is for the most part a good design choice, but some attributes/state are kept on ActionCenter that
    ///   should be kept in the Controller instead.    
    ///</summary>
    public class ActionCenter : IActionCenterConsumer, IActionCenterProvider, IAppLauncher
    {
        /// <summary>
        /// Shared state between the controller and the interface. Setters raise events so both
        /// sides stay in step.
        /// </summary>
        public event AppShortcutsDelegate OnAppShortcutsUpdated;

        public event PendingConsumerActionsUpdatedDelegate OnPendingConsumerActionsUpdated;
        public event ConnectionStatusDelegate OnConnectionStatus;
        public event SitesUpdatedDelegate OnSitesUpdated;
        public event EntitlementTokenUpdatedDelegate OnEntitlementTokenUpdated;
        public event AppSettingsUpdatedDelegate OnSettingsUpdated;
        public event LocaleInvokedDelegate OnLocaleInvoked;
        public event CleanUpStateDelegate OnCleanUpState;
        public event SessionDetailsChangedDelegate OnSessionDetailsChanged;
        public event SendCurrentStateDelegate OnSendCurrentState;
        public event AppTriggeredDelegate OnAppTriggered;
        public event AppCanceledDelegate OnAppCanceled;
        public event ShutdownDelegate OnShutdown;
        public event LogoutDelegate OnLogout;
        public event ReadyDelegate OnReady;
        public event WipeDataDelegate OnWipeData;
        public event AppShortcutLaunchedDelegate OnAppShortcutLaunched;

        private readonly List<IAction> _actions;
        private readonly IShortcutHandler _shortcutHandler;
        private SetupLogic _setupLogic;
        private AppShortcutStore _appShortcutStore;

        public AppSettings AppSettings { get; set; }

        private ConnectionStatus _status = ConnectionStatus.Idle;
        private List<Site> _sites = new List<Site>();
        private List<SiteEntitlements> _siteEntitlements = new List<SiteEntitlements>();
        private List<RingfenceRuleContract> _ringfenceRules = new List<RingfenceRuleContract>();
        private SessionDetailsContract _sessionDetails = new SessionDetailsContract();

        /// <summary>
        /// The authentication-server/session connection status
        /// </summary>
        public ConnectionStatus ConnectionStatus
        {
            get => _status;
            // Setting the same status again is ignored, so listeners hear only real changes.
            set 
            {
                if (_status == value)
                {
                    return;
                }
                
                Log.Debug($"New connection status '{value}'");
                _status = value;
                NotifyOnConnectionStatusUpdates(_status);
            }
        }

        /// <summary>
        /// Currently available sites.
        ///
        /// Contains site name and site status.
        /// </summary>
        public List<Site> Sites
        {
            get => _sites;
            // Every assignment raises the event, even when the same list is set again.
            set
            {
                _sites = value;
                NotifyOnSitesUpdated();
            }
        }

        /// <summary>
        /// Available "one" entitlements in a VPN session.
        ///
        /// We manage this for access to entitlement refresh timers, which manage automatic termination of access to entitlements.
        /// </summary>
        public List<SiteEntitlements> SiteEntitlements
        {
            get => _siteEntitlements;
            set
            {
                _siteEntitlements = value;
                NotifyOnEntitlementUpdated();
            }
        }

        /// <summary>
        /// List of the Ringfence Rules passed to the client
        /// from the gateway WebSocket
        /// </summary>
        public List<RingfenceRuleContract> RingfenceRules
        {
            get => _ringfenceRules;
            // Shares the entitlement event with SiteEntitlements, so listeners must reread both
            // lists.
            set
            {
                _ringfenceRules = value;
                NotifyOnEntitlementUpdated();
            }
        }

        /// <summary>
        /// Detailed information about the current session.  Mutable because some connect-wizard workflow apps, like Wire Guard, partially initialize these details.
        /// </summary>
        public SessionDetailsContract SessionDetails
        {
            get => _sessionDetails;
            set
            {
                _sessionDetails = value;
                NotifyOnSessionDetailsChanged();
            }
        }

        /// <summary>
        /// Id and matching description between map URLs launched by the OS
        /// and the URL contents these URLs correspond to.
        ///
        ///  See `enum CommandId` in Controller.cs for a list of Ids that may be relevant here.
        /// </summary>
        public AppShortcutStore AppShortcutStore
        {
            get => _appShortcutStore;
            set
            {
                _appShortcutStore = value;
                OnAppShortcutsUpdated?.Invoke(_appShortcutStore);
            }
        }

        /// <summary>
        ///  A UI app's access to the setup logic.
        /// </summary>
        public SetupLogic SetupLogic
        {
            get => _setupLogic;
            // Unsubscribes from the old logic first, so setup updates never reach SendCurrentState
            // twice. Setting null throws.
            set
            {
                if (_setupLogic != null)
                {
                    _setupLogic.OnSetupUpdated -= SendCurrentState;
                }

                _setupLogic = value;
                _setupLogic.OnSetupUpdated += SendCurrentState;
            }
        }

        /// <summary>
        /// Bidirectional mapping between javascript and C# User action elements.
        /// </summary>
        [SuppressMessage("ReSharper", "UnusedAutoPropertyAccessor.Global")]
        public BiDirectionalDictionary<IUserAction> UserActionToId { get; } = new BiDirectionalDictionary<IUserAction>();

        public ClientType ClientType { get; }

        public ActionCenter(IShortcutHandler shortcutHandler, ClientType clientType)
        {
            _actions = new List<IAction>();
            _appShortcutStore = new AppShortcutStore();
            _shortcutHandler = shortcutHandler;
            ClientType = clientType;
        }

        public void SendCurrentState()
        {
            OnSendCurrentState?.Invoke();
        }

        /// <summary>
        /// Pending OTP tasks are stopped before the actions are cleared. Entitlements, rules and
        /// session details are kept.
        /// </summary>
        public void CleanUp()
        {
            _sites = new List<Site>();
            foreach (var action in _actions)
            {
                if (action is OtpAction otpAction)
                {
                    otpAction.StopTask();
                }
            }
            _actions.Clear();
            _appShortcutStore.Clear();
            NotifyOnPendingConsumerActionsUpdated();
        }

        public void CleanState()
        {
            Log.Debug("Clean state");
            OnCleanUpState?.Invoke();
        }

        public void Logout(ErrorMessage errorMessage = null, bool clearCredentials = true)
        {
            Log.Debug("Logging out");
            NotifyOnLogout(clearCredentials, errorMessage);
        }

        public void Shutdown()
        {
            Log.Debug("Shutting down");
            NotifyOnShutdown();
        }

        public void ClearProfile()
        {
            AppSettings.Setup.ClearProfile();
        }

        public void WipeData()
        {
            Log.Debug("Wiping data");
            NotifyOnWipeData();
        }

        public void Ready(ReadyParams readyParams)
        {
            Log.Trace("Received ready");
            NotifyOnReady(readyParams);
        }

        public void SetAutoStart(bool autoStart)
        {
            AppSettings.AutoStart = autoStart;
            NotifyOnSettingsUpdated(AppSettings);
        }

        public void SetAutoSaml(bool autoSaml)
        {
            AppSettings.AutoSaml = autoSaml;
            NotifyOnSettingsUpdated(AppSettings);
        }

        public void SetDisplayName(string displayName)
        {
            AppSettings.Setup.UpdateDisplayName(displayName);
            NotifyOnSettingsUpdated(AppSettings);
        }

        public void SetLocale(string locale)
        {
            OnLocaleInvoked?.Invoke(locale);
        }

        public void AppTriggered(string id)
        {
            OnAppTriggered?.Invoke(id);
        }

        public void AppCanceled()
        {
            OnAppCanceled?.Invoke();
        }

        /// <summary>
        /// Returns a copy, so callers can iterate while actions are added or removed.
        /// </summary>
        public List<IAction> GetPendingConsumerActions()
        {
            Log.Trace("Retrieve pending consumer actions");
            return new List<IAction>(_actions);
        }

        public void Launch(string uri, string source)
        {
            Log.Info($"Launching App with URL '{uri}'");
            var isAppLink = _shortcutHandler.HandleUrl(uri);
            OnAppShortcutLaunched?.Invoke(uri, source, isAppLink);
        }

        /// <summary>
        /// An action already in the list is not added again, but it is still reset to waiting and
        /// announced.
        /// </summary>
        public void RequestNewInput(IAction action)
        {
            if (!ActionAlreadyExist(action))
            {
                AddAction(action);
            }

            Log.Debug($"Request new input for '{action.PrintClassName()}'");

            action.WaitForUserInput();
            NotifyActionUpdated(action);
        }
         
        /// <summary>
        /// Silent removal finishes the action but raises no pending-actions event.
        /// </summary>
        public void RemoveRequest(IAction action, bool silent = false)
        {
            if (Log.IsDebugEnabled)
            {
                var silently = silent ? "silently" : "";
                Log.Debug($"RemoveRequest '{action.PrintClassName()}' {silently}");
            }

            if (!ActionAlreadyExist(action))
            {
                Log.Debug("Action could not be found");
                return;
            }

            try
            {
                _actions.Remove(action);
            }
            catch (ArgumentOutOfRangeException)
            {
                Log.Warn("Action already removed.");
                return;
            }

            action.Finish();

            if (!silent)
            {
                NotifyActionUpdated(action);
            }

        }

        private void NotifyActionUpdated(IAction action)
        {
            // Just notify and let the controller handle logic on how to go about updating
            if (action != null)
            {
                NotifyOnPendingConsumerActionsUpdated();
            }
        }

        /// <summary>
        /// Only one client-update prompt is kept; a new one replaces any older ones.
        /// </summary>
        private void AddAction(IAction action)
        {
            if (action is IUserAction userAction)
            {
                // The user action's id is registered here before the action joins the list.
                UserActionToId.AddObject(userAction, userAction.Id);
            }

            if (action is NewClientUpdateAction)
            {
                var clientUpdateActions = _actions.FindAll(a => a is NewClientUpdateAction);
                foreach (var update in clientUpdateActions)
                {
                    _actions.Remove(update);
                }
            }

            _actions.Add(action);
        }

        /// <summary>
        /// Uses the action's own equality, which is reference equality unless an action overrides
        /// it.
        /// </summary>
        private bool ActionAlreadyExist(IAction action)
        {
            return _actions.Contains(action);
        }

        // --- notify handlers ---
        private void NotifyOnShutdown()
        {
            OnShutdown?.Invoke();
        }

        private void NotifyOnWipeData()
        {
            OnWipeData?.Invoke();
        }

        private void NotifyOnLogout(bool removeCredentials, ErrorMessage errorMessage)
        {
            Log.Trace("[NotifyOnLogout]");
            OnLogout?.Invoke(removeCredentials, errorMessage);
        }

        private void NotifyOnReady(ReadyParams readyParams)
        {
            if (Log.IsDebugEnabled)
            {
                Log.Debug($"NotifyOnReady with '{Serializer.ToJson(readyParams)}'");
            } 
           
            OnReady?.Invoke(readyParams);
        }

        private void NotifyOnPendingConsumerActionsUpdated()
        {
            Log.Trace("[NotifyOnPendingConsumerActionsUpdated]");
            OnPendingConsumerActionsUpdated?.Invoke();
        }

        private void NotifyOnConnectionStatusUpdates(ConnectionStatus status)
        {
            Log.Trace("[NotifyOnConnectionStatusUpdates]");
            OnConnectionStatus?.Invoke(status);
        }

        private void NotifyOnSitesUpdated()
        {
            Log.Trace("[NotifyOnSitesUpdated]");
            OnSitesUpdated?.Invoke();
        }

        private void NotifyOnEntitlementUpdated()
        {
            Log.Trace("[NotifyOnEntitlementUpdated]");
            OnEntitlementTokenUpdated?.Invoke();
        }

        private void NotifyOnSessionDetailsChanged()
        {
            Log.Trace("[NotifyOnSessionDetailsChanged]");
            OnSessionDetailsChanged?.Invoke();
        }

        private void NotifyOnSettingsUpdated(AppSettings settings)
        {
            Log.Trace("[NotifyOnSettingsUpdated]");
            OnSettingsUpdated?.Invoke(settings);
        }
    }
}
