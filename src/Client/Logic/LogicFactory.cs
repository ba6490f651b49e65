/*
 * Builds the shared object graph for the client logic once and hands it to every BusinessLogic it
 * creates. The constructor makes one token provider, one certificate provider, one
 * untrusted-claims handler and one controller API, and passes these same instances into each
 * sub-factory. As a result, all logic created later shares the same token, certificate and claims
 * state. The Proxy and Mobile helpers and the public constructor differ in how the VPN driver,
 * version update logic, provider handler factory, client type and always-on flag are supplied.
 */
using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.ClientApps;
using Shared.Client.Logic.Components.ClientApps.Interfaces;
using Shared.Client.Logic.Components.ClientIdle;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.ControlChannel.Factory;
using Shared.Client.Logic.Components.Gateway.Factory;
using Shared.Client.Logic.Components.Login;
using Shared.Client.Logic.Components.Login.Handler.Factory;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Components.UserAction;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Client.Logic.Profile;
using Shared.Client.Logic.Provider;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.FIDO2;
using Shared.Service.Interfaces;

namespace Shared.Client.Logic
{
    public class LogicFactory
    {
        private readonly AppConfiguration _appConfig;
        private readonly ActionCenter _actionCenter;
        private readonly ITokenProvider _tokenProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly IVersionUpdateLogic _versionUpdateLogic;
        private readonly SetupLogic _setupLogic;

        private readonly LoginLogicFactory _loginLogicFactory;
        private readonly VpnDriverLogicFactory _vpnDriverLogicFactory;
        private readonly UserActionLogicFactory _userActionLogicFactory;
        private readonly ControllerLogicFactory _controllerLogicFactory;
        private readonly SitesLogicFactory _sitesLogicFactory;
        private readonly SiteStatusProviderFactory _siteStatusProviderFactory;
        private readonly ClientIdleLogicFactory _clientIdleLogicFactory;
        private readonly ClientAppsFactory _clientAppsFactory;

        /// <summary>
        /// Timeout settings, settings manager and secure storage are read through the app
        /// configuration on each access rather than cached in fields.
        /// </summary>
        private TimeoutSettings TimeoutSettings => _appConfig.SettingsManager.TimeoutSettings;
        private ISettingsManager SettingsManager => _appConfig.SettingsManager;
        private ISecureStorage SecureStorage => _appConfig.SecureStorage;

        /// <summary>
        /// Proxy clients use the Lite client type and get a provider handler factory built from the
        /// action center.
        /// </summary>
        public static LogicFactory Proxy(AppConfiguration appConfig, IVpnDriver vpnDriver,
            ActionCenter actionCenter, IVersionUpdateLogic versionUpdateLogic)
        {
            return new LogicFactory(appConfig, vpnDriver, actionCenter, versionUpdateLogic,
                new ProviderHandlerFactory(actionCenter), ClientType.Lite);
        }

        /// <summary>
        /// Mobile clients get a NullVersionUpdateLogic, the Full client type and a provider handler
        /// factory supplied by the caller.
        /// </summary>
        public static LogicFactory Mobile(AppConfiguration appConfig, IVpnDriver vpnDriver,
            ActionCenter actionCenter, ProviderHandlerFactory providerHandlerFactory)
        {
            return new LogicFactory(appConfig, vpnDriver, actionCenter, new NullVersionUpdateLogic(),
                providerHandlerFactory, ClientType.Full);
        }

        /// <summary>
        /// Creates the VPN driver from the text communication factory and builds a new provider
        /// handler factory; isAlwaysOnClient is only forwarded to the site status provider factory.
        /// </summary>
        public LogicFactory(AppConfiguration appConfig, ITextCommunicationFactory pipeFactory,
            ActionCenter actionCenter, IVersionUpdateLogic updateLogic, ClientType clientType, bool isAlwaysOnClient = false) :
            this(appConfig
                , CreateDefaultVpnDriver(pipeFactory, appConfig.PlatformTools)
                , actionCenter
                , updateLogic
                , new ProviderHandlerFactory(actionCenter)
                , clientType,
                isAlwaysOnClient)
        {
        }

        private LogicFactory(AppConfiguration appConfig, IVpnDriver vpnDriver, ActionCenter actionCenter,
            IVersionUpdateLogic versionUpdateLogic, ProviderHandlerFactory providerHandlerFactory
            , ClientType clientType, bool isAlwaysOnClient = false)
        {
            _appConfig = appConfig;
            _actionCenter = actionCenter;
            _versionUpdateLogic = versionUpdateLogic;
            // This single token provider is shared with the certificate provider, the controller
            // and login APIs, the controller, sites and site status factories, and every
            // BusinessLogic.
            _tokenProvider = new TokenProvider();

            var untrustedClaimsHandler = new UntrustedClaimsHandler(_actionCenter,
                appConfig.SystemInformationProvider,
                appConfig.DemandClaimProvider,
                appConfig.DeviceScriptHandler,
                TimeoutSettings.RunScriptTimeout,
                TimeoutSettings.DeviceClaimsUpdateInterval,
                clientType);

            // Created after the token provider because it takes it as a dependency;
            // RemoveClientCertificate reads the current claims token through it.
            _certificateProvider = new Provider.CertificateProvider(appConfig.SecureStorage, _tokenProvider);


            var deviceInfo = appConfig.SystemInformationProvider.DeviceInfo;
            // Needs the certificate provider, token provider and claims handler, so it must be
            // created after them. The same instance is also handed to UserActionLogicFactory as
            // its remedy action handler.
            var controllerApi = new ControllerApi(SecureStorage, _certificateProvider, _tokenProvider,
                untrustedClaimsHandler, deviceInfo, TimeoutSettings.ConnectionTimeout);
            var controllerLoginApi = new ControllerLoginApi(controllerApi, _certificateProvider, SecureStorage,
                _tokenProvider, deviceInfo);
            // SetupLogic is created once here, and the same instance is passed to every
            // BusinessLogic.
            _setupLogic = new SetupLogic(SettingsManager, SecureStorage, controllerLoginApi);

            var loginHandlerFactory = new LoginHandlerFactory(providerHandlerFactory, appConfig.SettingsManager,
                appConfig.SecureStorage, actionCenter, controllerLoginApi, appConfig.FIDO2Communication);
            _loginLogicFactory = new LoginLogicFactory(loginHandlerFactory);
            _vpnDriverLogicFactory = new VpnDriverLogicFactory(vpnDriver, _certificateProvider);
            _userActionLogicFactory = new UserActionLogicFactory(actionCenter, controllerApi, untrustedClaimsHandler, providerHandlerFactory, appConfig.FIDO2Communication);
            // IsService is read once here, so each factory keeps the value it had at this moment.
            _controllerLogicFactory = new ControllerLogicFactory(SettingsManager.IsService, controllerApi, _tokenProvider, _certificateProvider);
            _sitesLogicFactory = new SitesLogicFactory(vpnDriver, appConfig.SettingsManager.TimeoutSettings, _tokenProvider, untrustedClaimsHandler, _certificateProvider);

            _siteStatusProviderFactory = new SiteStatusProviderFactory(_tokenProvider, _certificateProvider, controllerApi, untrustedClaimsHandler, isAlwaysOnClient);
            _clientIdleLogicFactory = new ClientIdleLogicFactory(SettingsManager.IsService, controllerApi, _appConfig.SystemInformationProvider);
            _clientAppsFactory = new ClientAppsFactory(_actionCenter);
        }

        /// <summary>
        /// Each call creates a new BusinessLogic but reuses the factories, setup logic and
        /// providers built by the constructor; waitForReady and isPlap are only passed through.
        /// </summary>
        public BusinessLogic CreateBusinessLogic(bool waitForReady = true, bool isPlap = false)
        {
            return new BusinessLogic(_loginLogicFactory,
                _vpnDriverLogicFactory,
                _userActionLogicFactory,
                _controllerLogicFactory,
                _sitesLogicFactory,
                _siteStatusProviderFactory,
                _clientIdleLogicFactory,
                _clientAppsFactory,
                _setupLogic,
                _appConfig,
                _versionUpdateLogic, _tokenProvider, _actionCenter, _certificateProvider,
                waitForReady,
                isPlap);
        }

        /// <summary>
        /// Wires driver events into the platform tools: a pause or resume message sets Pause to the
        /// received value, and any status change clears Pause.
        /// </summary>
        private static IVpnDriver CreateDefaultVpnDriver(ITextCommunicationFactory communicationFactory,
            IPlatformTools platformTools)
        {
            var driverCommunication = new VpnDriverCommunication(communicationFactory);
            driverCommunication.OnPauseOrResumeReceived += pause => platformTools.Pause = pause;
            driverCommunication.OnStatusChanged += status => platformTools.Pause = false;
            return new VpnDriver(driverCommunication);
        }
    }
}
