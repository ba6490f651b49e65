/*
 * Runs the client's main loop, which moves through states such as idle, setup, signing in, signed
 * in and disconnecting, and drives the sign-in, VPN driver, site and user-action components that
 * belong to each state. Start calls Process on a fixed sleep interval, and each pass hands control
 * to the current state object, which calls back into ProcessSetup, ProcessLoggingIn,
 * ProcessSubLogic or ProcessDisconnecting. Event handlers from the token provider, action center
 * and controller mostly record a wanted next state in _queuedState. The switch itself happens at
 * the start of the next pass. Every switch runs DiscardState on the old state and then
 * PrepareState on the new one, so components are created and torn down in step with the states.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Shared.Base.Types;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.App.Connection;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ClientIdle;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Contracts;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.Ui.Interfaces;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Logic.Profile;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Client.Vpn;
using Shared.Debug;
using Shared.Extensions;
using Shared.Client.Resources;
using Shared.Utility.Version;

namespace Shared.Client.Logic
{
    public class BusinessLogic
    {
        /// <summary>
        /// Created in PrepareState for the signed-in state and set to null when that state is
        /// discarded, so it is null outside a signed-in session.
        /// </summary>
        private ControllerLogic _controllerLogic;
        private readonly UserActionLogicFactory _userActionLogicFactory;
        private readonly ControllerLogicFactory _controllerLogicFactory;
        private readonly SitesLogicFactory _sitesLogicFactory;
        private readonly SiteStatusProviderFactory _siteStatusProviderFactory;
        private readonly LoginLogicFactory _loginLogicFactory;
        private readonly VpnDriverLogicFactory _vpnDriverLogicFactory;
        private readonly ClientIdleLogicFactory _clientIdleLogicFactory;
        private readonly ClientAppsFactory _clientAppsFactory;
        private readonly IVersionUpdateLogic _versionUpdateLogic;
        private readonly ITokenProvider _tokenProvider;
        private readonly IActionCenterProvider _actionCenterProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly ISettingsManager _settingsManager;
        private readonly ISecureStorage _secureStorage;
        private readonly IPlatformTools _platformTools;
        private readonly SetupLogic _setupLogic;

        /// <summary>
        /// Passed through unchanged to every LoginLogic the factory creates.
        /// </summary>
        private readonly bool _isPlap;

        /// <summary>
        /// Sleep between loop passes, taken from the logic timeout setting and given to
        /// Thread.Sleep as milliseconds.
        /// </summary>
        private readonly int _processLoopWait;

        /// <summary>
        /// Set at the start of Dispose so that entitlement updates arriving after it no longer
        /// trigger a client update.
        /// </summary>
        private bool _disposing;
        /// <summary>
        /// Set by each logout request; it is read both by the login logic and when disconnecting,
        /// where true removes the certificate and stored credentials.
        /// </summary>
        private bool _removeCredentialsOnLogout;
        /// <summary>
        /// Last site list sent to the action center; UpdateAvailableSites compares against it so
        /// that unchanged lists are not sent again.
        /// </summary>
        private List<Site> _currentSites = new List<Site>();
        private bool _keepRunning = true;
        private LoginLogic _loginLogic;
        private VpnDriverLogic _vpnDriverLogic;
        private UserActionLifeCycleLogic _userActionLifeCycleLogic;
        private SitesLogic _sitesLogic;
        private SiteStatusProvider _siteStatusProvider;
        private IClientIdleLogic _clientIdleLogic;
        private bool _shouldAutoLogin;
        private ClientAppLogic _clientAppLogic;
        /// <summary>
        /// Set by RefreshConnectionStatus; the next Process pass sends the current status once and
        /// clears the flag.
        /// </summary>
        private bool _updateConnectionStatus;
        private IInternalState _internalState;
        /// <summary>
        /// Next state requested by an event handler, applied and cleared at the start of the next
        /// Process pass; a newer request overwrites an older one not yet applied.
        /// </summary>
        private IInternalState _queuedState;
        /// <summary>
        /// Error from the last logout request, passed to the login logic once and then cleared.
        /// </summary>
        private ErrorMessage _logoutErrorMessage;
        private LoginData _loginData;
        private Os _osInformation;

        /// <summary>
        /// Busy unless all three components report Idle; for example Idle, Busy, Idle folds to
        /// Busy. The components are read directly, so this needs a signed-in session.
        /// </summary>
        public LogicStatus Status => new[]
        {
            _vpnDriverLogic.Status,
            _controllerLogic.Status,
            _sitesLogic.Status
        }.Aggregate(LogicStatus.Idle, (acc, status) => new[] {acc, status}
            .All(s => s == LogicStatus.Idle)
                ? LogicStatus.Idle
                : LogicStatus.Busy);

        public BusinessLogic(
            LoginLogicFactory loginLogicFactory,
            VpnDriverLogicFactory vpnDriverLogicFactory,
            UserActionLogicFactory userActionLogicFactory,
            ControllerLogicFactory controllerLogicFactory,
            SitesLogicFactory sitesLogicFactory,
            SiteStatusProviderFactory siteStatusProviderFactory,
            ClientIdleLogicFactory clientIdleLogicFactory,
            ClientAppsFactory clientAppsFactory,
            SetupLogic setupLogic,
            AppConfiguration appConfig,
            IVersionUpdateLogic versionUpdateLogic,
            ITokenProvider tokenProvider,
            IActionCenterProvider actionCenterProvider,
            ICertificateProvider certificateProvider,
            bool waitForReady = true,
            bool isPlap = false)
        {
            _loginLogicFactory = loginLogicFactory;
            _vpnDriverLogicFactory = vpnDriverLogicFactory;
            _userActionLogicFactory = userActionLogicFactory;
            _controllerLogicFactory = controllerLogicFactory;
            _sitesLogicFactory = sitesLogicFactory;
            _siteStatusProviderFactory = siteStatusProviderFactory;
            _clientIdleLogicFactory = clientIdleLogicFactory;
            _clientAppsFactory = clientAppsFactory;
            _versionUpdateLogic = versionUpdateLogic;
            _tokenProvider = tokenProvider;
            _actionCenterProvider = actionCenterProvider;
            _certificateProvider = certificateProvider;
            _settingsManager = appConfig.SettingsManager;
            _secureStorage = appConfig.SecureStorage;
            _platformTools = appConfig.PlatformTools;

            // A current state must exist before UpdateInternalState, because the transition check
            // runs on the current state.
            _internalState = new IdleState(this);
            _loginData = new LoginData();
            _osInformation = appConfig.SystemInformationProvider.OsInformation;
            _processLoopWait = _settingsManager.TimeoutSettings.LogicTimeout;
            _setupLogic = setupLogic;
            _isPlap = isPlap;

            _actionCenterProvider.SetupLogic = _setupLogic;

            tokenProvider.OnEntitlementTokensUpdated += TokenProviderOnEntitlementTokenUpdated;
            tokenProvider.OnClaimsTokenUpdated += TokenProviderClaimsTokenUpdated;
            actionCenterProvider.OnShutdown += HandleOnShutdown;
            actionCenterProvider.OnLogout += HandleOnLogout;
            actionCenterProvider.OnReady += HandleOnReady;
            actionCenterProvider.OnWipeData += HandleOnWipeData;
            actionCenterProvider.OnSettingsUpdated += HandleOnSettingsUpdate;
            actionCenterProvider.OnLocaleInvoked += HandleOnLocaleInvoked;
            actionCenterProvider.OnAppShortcutLaunched += HandleAppShortcutLaunched;
            actionCenterProvider.OnCleanUpState += ActionCenterProviderOnCleanUpState;
            actionCenterProvider.AppSettings = new AppSettings(_setupLogic.RetrieveSetup())
            {
                AutoStart = _settingsManager.AutoStart,
                AutoSaml = _settingsManager.AutoSaml,
                ClientType = actionCenterProvider.ClientType
            };
            _setupLogic.OnSetupWillBeUpdated += SetupWillBeUpdated;
            _versionUpdateLogic.UpdateStateChanged += HandleUpdateStateChanged;

            // With waitForReady, Idle to Idle is not a valid transition, so the logic stays idle
            // until HandleOnReady queues setup. Otherwise Idle to Setup goes through at once and
            // auto-login is turned off.
            IInternalState newInternalState;
            if (waitForReady)
            {
                newInternalState = new IdleState(this);
            }
            else
            {
                newInternalState = new SetupState(this);
                _shouldAutoLogin = false;
            }

            UpdateInternalState(newInternalState);
        }

        /// <summary>
        /// Queues a move back to setup unless setup is already current, and turns off auto-login so
        /// the changed setup is not signed into at once.
        /// </summary>
        private void SetupWillBeUpdated()
        {
            if (!(_internalState is SetupState))
            {
                _queuedState = new SetupState(this);
            }
            _shouldAutoLogin = false;
        }

        private void HandleTokenConsumables(AuthorizationData authorizationData)
        {
            // The user action logic only exists while signed in, so consumables arriving at other
            // times are dropped.
            if (!(_internalState is LoggedInState))
            {
                return;
            }

            var consumables = new List<IConsumable>();

            // An empty message of the day still results in a call to Consume, with an empty list.
            if (!string.IsNullOrEmpty(authorizationData.MessageOfTheDay))
            {
                consumables.Add(new MotdConsumable(authorizationData.MessageOfTheDay));
            }

            _userActionLifeCycleLogic.Consume(consumables);
        }

        /// <summary>
        /// Null token data is ignored. Otherwise the message of the day, ring-fence rules and site
        /// entitlements are passed on first, and a client update is started only when an update URL
        /// is present and Dispose has not begun.
        /// </summary>
        private void TokenProviderOnEntitlementTokenUpdated(AuthorizationData authorizationData)
        {
            if (authorizationData == null)
            {
                return;
            }

            HandleTokenConsumables(authorizationData);
            _actionCenterProvider.RingfenceRules = authorizationData.RingfenceRules;
            _actionCenterProvider.SiteEntitlements = authorizationData.SiteEntitlements;

            Log.Trace($"Client auto-update URL '{authorizationData.ClientUpdateUrl}'");
            if (string.IsNullOrEmpty(authorizationData.ClientUpdateUrl))
            {
                return;
            }
            if (_disposing)
            {
                Log.Debug("Skipping auto-update because disposing");
                return;
            }

            Log.Debug($"Found client update URL '{authorizationData.ClientUpdateUrl}'");
            _versionUpdateLogic.TriggerVersionUpdate(authorizationData.ClientUpdateUrl);
        }

        private void TokenProviderClaimsTokenUpdated(ClaimsToken claimsToken)
        {
            // The session details are read, changed and written back, so the setter runs and the
            // other fields are kept. A null token clears the username.
            SessionDetailsContract sessionDetails = _actionCenterProvider.SessionDetails;
            sessionDetails.Username = claimsToken?.Info.Username;
            _actionCenterProvider.SessionDetails = sessionDetails;
        }

        /// <summary>
        /// Disposes every component that still exists and then stops the loop through Shutdown.
        /// Only the logout and ready handlers are detached here.
        /// </summary>
        public void Dispose()
        {
            Log.Debug("Begin dispose");
            _disposing = true;
            _logoutErrorMessage = null;
            _vpnDriverLogic?.Dispose();
            _controllerLogic?.Dispose();
            _loginLogic?.Dispose();
            _sitesLogic?.Dispose();
            _siteStatusProvider?.Dispose();
            _clientAppLogic?.Dispose();
            _userActionLifeCycleLogic?.Dispose();
            Shutdown();
            _actionCenterProvider.OnLogout -= HandleOnLogout;
            _actionCenterProvider.OnReady -= HandleOnReady;
            Log.Debug("Dispose finished");
        }

        private void Logout()
        {
            Log.Info("Logging out from gateways and cleaning up.");
            _shouldAutoLogin = false;
            // The cleared list is published at once so the UI shows no sites, and entitlements,
            // ring-fence rules and connection fields are reset to empty values.
            _currentSites.Clear();
            _actionCenterProvider.Sites = _currentSites;
            _tokenProvider.CleanUp();
            _actionCenterProvider.SiteEntitlements = new List<SiteEntitlements>();
            _actionCenterProvider.RingfenceRules = new List<RingfenceRuleContract>();
            HandleOnSessionDetailsChanged(new SessionDetailsContract());
            _platformTools.Pause = false;
            Log.Info("Logout done.");
        }

        /// <summary>
        /// Clearing _keepRunning ends Start after the current pass and its sleep. Disposing the
        /// login logic lets a sign-in in progress end.
        /// </summary>
        public void Shutdown()
        {
            _keepRunning = false;
            _loginLogic?.Dispose();
        }

        public void Start()
        {
            Log.Info("Process starting.");
            Log.Info("ApplicationVersion: " + ApplicationVersion.Current()?.Version);
            Log.Info("OSInformation: " + _osInformation.Name + " " + _osInformation.Version);
            Log.Info($"RuntimeVersion:  {Environment.Version}");

            // Runs on the caller's thread until Shutdown or a shutdown event clears _keepRunning.
            while (_keepRunning)
            {
                Time currentTime = Time.GetTimeInSecondsSinceStart();
                Process(currentTime);
                Thread.Sleep(_processLoopWait);
            }
        }

        private void Process(Time currentTime)
        {
            // Pending requests are applied before the current state runs, so a logout queued
            // during the last pass takes effect on this one.
            UpdateToQueuedState();

            _internalState.Process(currentTime);

            if (!_updateConnectionStatus)
            {
                return;
            }

            _actionCenterProvider.ConnectionStatus = _internalState.ConnectionStatus;
            _updateConnectionStatus = false;
        }

        internal void PrepareState(IInternalState internalState)
        {
            Log.Debug("Prepare state '" + internalState.PrintClassName() + "'");

            // Each state gets its own check rather than else-if, so a type would match more than
            // one branch only if it derived from another state class.
            if (internalState is IdleState)
            {
                //nothing to do
            }

            if (internalState is SetupState)
            {
                // The current state is sent only when no setup exists yet and no migration is
                // pending, so the UI can ask for a first setup.
                if (!_actionCenterProvider.AppSettings.Setup.Created && !_setupLogic.WillMigrate)
                {
                    _actionCenterProvider.SendCurrentState();
                }
            }

            if (internalState is LoggingInState)
            {
                // Fresh login data for each sign-in. Controller and identity provider come from
                // the selected profile and are null when no profile is selected. A waiting update
                // notice is carried over.
                var waitingNotices = _loginData.Consumables.OfType<UpdateClientConsumable>();
                _loginData = new LoginData
                {
                    ControllerUrl = _actionCenterProvider.AppSettings.Setup.SelectedProfile?.ControllerUrl,
                    IdentityProvider = _actionCenterProvider.AppSettings.Setup.SelectedProfile?.IdentityProvider
                };
                _loginData.Consumables.AddRange(waitingNotices);
                _loginLogic = _loginLogicFactory.Create(_loginData, _shouldAutoLogin, _isPlap);
            }

            if (internalState is LoggedInState)
            {
                // Creation order follows dependencies: the status provider feeds the VPN driver
                // and site logic, and the user action logic must exist before the site, client app
                // and controller logic that receive it.
                _siteStatusProvider = _siteStatusProviderFactory.Create(_loginData);

                _vpnDriverLogic = _vpnDriverLogicFactory
                    .Create(_siteStatusProvider);
                _vpnDriverLogic.OnVpnDriverSettingsChanged += HandleOnSessionDetailsChanged;

                _userActionLifeCycleLogic = _userActionLogicFactory.Create(_loginData.IdentityProvider);
                // Notices collected while signed out, such as a waiting update notice, are
                // delivered as soon as the user action logic exists.
                _userActionLifeCycleLogic.Consume(_loginData.Consumables);

                _sitesLogic = _sitesLogicFactory.Create(_siteStatusProvider, _userActionLifeCycleLogic);

                _clientAppLogic = _clientAppsFactory.Create(_sitesLogic, _userActionLifeCycleLogic);
                _clientAppLogic.ParseEntitlementToken(_actionCenterProvider.SiteEntitlements);

                _controllerLogic = _controllerLogicFactory.Create(_loginData, _userActionLifeCycleLogic);
                // A logout from the controller goes through the same queued path as one from the
                // action center.
                _controllerLogic.OnLogout += HandleOnLogout;

                _clientIdleLogic = _clientIdleLogicFactory.Create();
                _clientIdleLogic.OnTrigger += SignOutAfterIdle;

                // Runs last, after every consumer of the site status provider has been created.
                _siteStatusProvider.UpdateSiteConfig();
            }
        }

        private void HandleUpdateStateChanged(UpdateClientResult updateResult)
        {
            // Only the latest update result is kept: an earlier notice is removed before the new
            // one is added.
            _loginData.Consumables.RemoveAll(consumable => consumable is UpdateClientConsumable);
            UpdateClientConsumable updateClientConsumable = new UpdateClientConsumable(updateResult);
            // Signed out, the notice waits in the login data until the next signed-in state
            // consumes it. Signed in, it is delivered at once.
            if (_userActionLifeCycleLogic == null)
            {
                _loginData.Consumables.Add(updateClientConsumable);
            }
            else
            {
                _userActionLifeCycleLogic?.Consume(updateClientConsumable);
            }
        }

        /// <summary>
        /// Only Connected, Ip4 and Ip6 are copied, so the username set from the claims token is
        /// kept. Logout passes an empty contract, which resets these three.
        /// </summary>
        private void HandleOnSessionDetailsChanged(SessionDetailsContract vpnSessionDetails)
        {
            SessionDetailsContract sessionDetails = _actionCenterProvider.SessionDetails;
            sessionDetails.Connected = vpnSessionDetails.Connected;
            sessionDetails.Ip4 = vpnSessionDetails.Ip4;
            sessionDetails.Ip6 = vpnSessionDetails.Ip6;
            _actionCenterProvider.SessionDetails = sessionDetails;
        }

        internal void DiscardState(IInternalState internalState)
        {
            Log.Debug("Discard state '" + internalState.PrintClassName() + "'");

            if (internalState is IdleState)
            {
                //nothing to do
            }

            if (internalState is LoggingInState)
            {
                _loginLogic = null;
            }

            // Leaving the signed-in state drops the controller, user action and idle logic. The
            // VPN driver, status provider, site and client app logic stay until the disconnecting
            // state is discarded.
            if (internalState is LoggedInState)
            {
                _vpnDriverLogic.OnVpnDriverSettingsChanged -= HandleOnSessionDetailsChanged;

                _controllerLogic.OnLogout -= HandleOnLogout;
                _controllerLogic.Dispose();
                _controllerLogic = null;

                _userActionLifeCycleLogic.Dispose();
                _userActionLifeCycleLogic = null;

                _clientIdleLogic.OnTrigger -= SignOutAfterIdle;
                _clientIdleLogic = null;
            }

            if (internalState is DisconnectingState)
            {
                _vpnDriverLogic.Dispose();
                _vpnDriverLogic = null;
                _siteStatusProvider.Dispose();
                _siteStatusProvider = null;
                _sitesLogic.Dispose();
                _sitesLogic = null;
                _clientAppLogic.Dispose();
                _clientAppLogic = null;

                // Fresh login data keeps update notices that arrive before the next sign-in.
                _loginData = new LoginData();
            }
        }

        internal void ProcessSubLogic(Time currentTime)
        {
            // When the platform says the client should not run, the whole pass is skipped,
            // including site publishing.
            if (!_platformTools.ShouldIBeRunning)
            {
                return;
            }

            // Reads the signed-in components directly, so this is only called while they exist.
            _clientIdleLogic.Process(currentTime);
            _userActionLifeCycleLogic.Process();
            _controllerLogic.Process(currentTime);
            ProcessVpnDriver(currentTime);
            // Site state is synchronized from the status provider before the client apps run, and
            // the resulting list is published last.
            _sitesLogic.SynchronizeSites(_siteStatusProvider.Sites, currentTime);
            _clientAppLogic.Process();
            UpdateAvailableSites();
        }

        public void ProcessSetup(Time currentTime)
        {
            // Returns early while setup is still in progress. After a shutdown request the logic
            // stays in setup rather than starting a sign-in.
            if (!_setupLogic.Process(currentTime))
            {
                return;
            }

            if (!_keepRunning)
            {
               return;
            }

            UpdateInternalState(new LoggingInState(this));
        }

        internal void ProcessLoggingIn(Time currentTime)
        {
            // The pending logout error and credential flag reach the login logic once, and the
            // error is cleared right after, so it is shown on one pass only.
            bool loggedIn = _loginLogic.Process(_logoutErrorMessage, _removeCredentialsOnLogout);
            _logoutErrorMessage = null;

            if (!loggedIn)
            {
                return;
            }

            if (!_keepRunning)
            {
                return;
            }

            // The UI is not told yet. The VPN driver and sub-logic run first within this same
            // pass, and only then is the signed-in status sent.
            UpdateInternalState(
                new LoggedInState(
                    this,
                    _settingsManager.TimeoutSettings.ConnectingStatusTimeout),
                false);
            ProcessVpnDriver(currentTime); //HACK! Eliminates the need to start N process loops before logging in
            ProcessSubLogic(currentTime); //HACK! Eliminates the need to start N system sleeps before showing login prompt
            NotifyNewState(_internalState);
        }

        internal void ProcessDisconnecting()
        {
            Log.Info("Disconnecting.");

            // Certificate and credentials are removed only for logouts that asked for it. An idle
            // sign-out or a driver failure keeps them.
            if (_removeCredentialsOnLogout)
            {
                ClearLoginSettings();
                _actionCenterProvider.AppSettings.Setup.ClearRememberMe();
            }

            Logout();
            // This transition discards the disconnecting state, which disposes the VPN driver and
            // site components and resets the login data.
            UpdateInternalState(new SetupState(this));
            _actionCenterProvider.CleanUp();
            _actionCenterProvider.SendCurrentState();
            Log.Debug($"Disconnect complete, internalstate '{_internalState}'");
        }

        public void ProcessVpnDriver(Time currentTime)
        {
            try
            {
                _vpnDriverLogic.Process(currentTime);
            }
            catch (ApiVersionIncompatibleException e)
            {
                Log.Error("Incompatible TUN driver detected. Details: " + e.Message);
            }
            catch (VpnDriverMalfunctionException e)
            {
                Log.Error("Error in TUN driver. Error: " + e.Message);
                HandleOnLogout(false, new ErrorMessage(e.Message));
            }
        }

        private void UpdateToQueuedState()
        {
            if (_queuedState == null)
            {
                return;
            }

            Log.Debug($"Queued state '{_queuedState}']");
            // The action center is cleaned up before the disconnecting state's own processing
            // begins.
            if (_queuedState is DisconnectingState)
            {
                _actionCenterProvider.CleanUp();
            }

            UpdateInternalState(_queuedState);
            // The request is cleared even when the current state refused the transition. For
            // example, a disconnect queued while idle is dropped.
            _queuedState = null;
        }

        /// <summary>
        /// The ready event sets whether the next sign-in is automatic. When idle, it starts setup;
        /// in any other state it only sends the current state again.
        /// </summary>
        private void HandleOnReady(ReadyParams readyParams)
        {
            _shouldAutoLogin = readyParams.AutoLogin;
            if (_internalState is IdleState)
            {
                _queuedState = new SetupState(this);
            }
            else
            {
                _actionCenterProvider.SendCurrentState();
            }
        }

        private void ActionCenterProviderOnCleanUpState()
        {
            // Drops any transition requested but not yet applied.
            _queuedState = null;
        }

        /// <summary>
        /// Only records the request; the disconnect happens on the next loop pass, and the error
        /// message is shown on the following sign-in.
        /// </summary>
        private void HandleOnLogout(bool removeCredentials, ErrorMessage errorMessage)
        {
            Log.Debug($"Logout request with '{removeCredentials}'");
            _removeCredentialsOnLogout = removeCredentials;
            _queuedState = new DisconnectingState(this);
            _logoutErrorMessage = errorMessage;
        }

        private void HandleOnShutdown()
        {
            Log.Debug("Shutdown requested");
            _keepRunning = false;
            _loginLogic?.Dispose();
        }

        /// <summary>
        /// Wipes secure storage and settings; the current state is left as it is.
        /// </summary>
        private void HandleOnWipeData()
        {
            _secureStorage.Wipe();
            _settingsManager.Wipe();
        }

        private void HandleOnSettingsUpdate(AppSettings settings)
        {
            _settingsManager.AutoStart = settings.AutoStart;
            _settingsManager.AutoSaml = settings.AutoSaml;
        }

        private void HandleOnLocaleInvoked(string locale)
        {
            Log.Info($"Setting locale to {locale}.");
            I18NHelper.SetLanguageFromLocale(locale);
        }

        public void RefreshConnectionStatus()
        {
            _updateConnectionStatus = true;
        }

        /// <summary>
        /// When the current state rejects the move, nothing changes and no status is sent. When it
        /// accepts, the old state is discarded and the new one prepared before _internalState
        /// changes.
        /// </summary>
        private void UpdateInternalState(IInternalState newState, bool updateUi = true)
        {
            if (!_internalState.DoTransition(newState))
            {
                return;
            }

            Log.Debug($"NewLogicState '{newState}', prev '{_internalState}']");
            _internalState = newState;

            if (!updateUi)
            {
                return;
            }

            NotifyNewState(newState);
        }

        /// <summary>
        /// A failure while sending the status is swallowed, so it cannot interrupt the state change
        /// that has already happened.
        /// </summary>
        private void NotifyNewState(IInternalState state)
        {
            try
            {
                _actionCenterProvider.ConnectionStatus = state.ConnectionStatus;
            }
            catch (Exception)
            {
               // Swallow
            }
        }

        private void ClearLoginSettings()
        {
            Log.Info("Removing VPN certificate.");
            _certificateProvider.RemoveClientCertificate(_loginData.ControllerUrl);
            Log.Info("Removing credentials.");
            _secureStorage.RemoveCredentials();
        }

        /// <summary>
        /// An empty list counts as None. For example, 2 of 3 connected gives Partially, and 3 of 3
        /// gives All.
        /// </summary>
        public ConnectedSitesStatus GetConnectedSites()
        {
            List<Site> sites = _sitesLogic.GetSites();
            int connectedSites = sites.Count(site => site.Connected);

            if (connectedSites == 0)
            {
                return ConnectedSitesStatus.None;
            }

            return connectedSites != sites.Count ? ConnectedSitesStatus.Partially : ConnectedSitesStatus.All;
        }

        private void UpdateAvailableSites()
        {
            // Each site gets its short name, description and entitlement count from the token. The
            // list is sent only when it differs from the last one, but it is always stored for the
            // next comparison.
            List<Site> sites = _sitesLogic.GetSites();
            sites.ForEach(UpdateSiteWithShortName);

            if (!Site.AreSitesEqual(sites, _currentSites))
            {
                _actionCenterProvider.Sites = sites;
            }

            _currentSites = sites;
        }

        private void SignOutAfterIdle()
        {
            Log.Info("Signing out after staying idle.");
            // Credentials are kept, and the next sign-in shows the localized idle warning.
            HandleOnLogout(false, new ErrorMessage(I18NHelper.Localize("Warning.SignOutAfterIdle")));
        }

        public enum ConnectedSitesStatus
        {
            None,
            Partially,
            All
        }

        /// <summary>
        /// The user action logic exists only while signed in; before that (a SAML sign-in) nothing is shown.
        /// </summary>
        private void HandleAppShortcutLaunched(string uri, string source, bool succeeded)
        {
            // A successful launch reports nothing.
            if (!succeeded)
            {
                _userActionLifeCycleLogic?.Consume(new UnsupportedShortcutConsumable(source));
            }
        }

        private void UpdateSiteWithShortName(Site site)
        {
            // Without a token for the site, the short name and description become null and the
            // entitlement count 0.
            EntitlementToken entitlementToken = _tokenProvider.GetEntitlementToken(site.Name);
            site.ShortName = entitlementToken?.SiteInfo?.ShortName;
            site.Description = entitlementToken?.SiteInfo?.Description;
            site.EntitlementCount = entitlementToken?.SiteEntitlements?.Entitlements?.Count ?? 0;
        }
    }
}
