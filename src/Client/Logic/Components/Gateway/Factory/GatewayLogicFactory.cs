using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.ControlChannel.Factory;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic.Components.Gateway.Factory
{
    /// <summary>
    /// Creates the gateway logic of each site of one sign-in; every control channel goes through
    /// the one channel factory, and each gateway gets its own back-off timeout.
    /// </summary>
    public class GatewayLogicFactory
    {
        private readonly VpnDriverTextCommunicationFactory _controlChannelFactory;
        private readonly ITokenProvider _tokenProvider;
        private readonly UntrustedClaimsHandler _untrustedClaimsHandler;
        private readonly ISiteStatusProvider _siteStatusProvider;
        private readonly IRemedyConsumer _remedyConsumer;

        public GatewayLogicFactory(VpnDriverTextCommunicationFactory controlChannelFactory,
            TimeoutSettings timeoutSettings, ITokenProvider tokenProvider, UntrustedClaimsHandler untrustedClaimsHandler,
            ICertificateProvider certificateProvider, ISiteStatusProvider siteStatusProvider,
            IRemedyConsumer remedyConsumer)
        {
            _controlChannelFactory = controlChannelFactory;
            _tokenProvider = tokenProvider;
            _untrustedClaimsHandler = untrustedClaimsHandler;
            _siteStatusProvider = siteStatusProvider;
            _remedyConsumer = remedyConsumer;
        }

        public GatewayLogic Create(string siteName)
        {
            return new GatewayLogic(siteName, _controlChannelFactory, TimeoutSettings.CreateBackoffTimeout(),
                _tokenProvider, _untrustedClaimsHandler, _siteStatusProvider, _remedyConsumer);
        }

        /// <summary>
        /// Closes the control channels that are still open.
        /// </summary>
        public void Dispose()
        {
            _controlChannelFactory.Dispose();
        }
    }
}
