/*
 * Builds a SitesLogic per call, each with its own gateway logic factory whose control channels are
 * text communications over the shared VPN driver. The site status provider and remedy consumer
 * vary per call, while the driver, timeout settings, token provider, claims handler and
 * certificate provider are fixed at construction.
 */
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.ControlChannel.Factory;
using Shared.Client.Logic.Components.Gateway.Factory;
using Shared.Client.Logic.Components.Sites;
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic
{
    public class SitesLogicFactory
    {
        private readonly IVpnDriver _vpnDriver;
        private readonly TimeoutSettings _timeoutSettings;
        private readonly ITokenProvider _tokenProvider;
        private readonly UntrustedClaimsHandler _untrustedClaimsHandler;
        private readonly ICertificateProvider _certificateProvider;

        public SitesLogicFactory(IVpnDriver vpnDriver, TimeoutSettings timeoutSettings, 
            ITokenProvider tokenProvider, UntrustedClaimsHandler untrustedClaimsHandler,
            ICertificateProvider certificateProvider)
        {
            _vpnDriver = vpnDriver;
            _timeoutSettings = timeoutSettings;
            _tokenProvider = tokenProvider;
            _untrustedClaimsHandler = untrustedClaimsHandler;
            _certificateProvider = certificateProvider;
        }

        public SitesLogic Create(ISiteStatusProvider siteStatusProvider, IRemedyConsumer remedyConsumer)
        {
            // A new control-channel factory is made on each Create, but all of them wrap the same
            // VPN driver instance.
            var controlChannelFactory = new VpnDriverTextCommunicationFactory(_vpnDriver);
            var gatewayLogicFactory = new GatewayLogicFactory(controlChannelFactory, _timeoutSettings, _tokenProvider, _untrustedClaimsHandler,
                _certificateProvider, siteStatusProvider, remedyConsumer);

            // Only the gateway logout timeout is given to SitesLogic directly; the full timeout
            // settings go to the gateway factory.
            return new SitesLogic(gatewayLogicFactory, _timeoutSettings.GatewayLogoutTimeout);
        }
    }
}
