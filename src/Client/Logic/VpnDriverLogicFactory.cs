/*
 * Creates a VpnDriverLogic per site status provider, sharing one VPN driver and certificate
 * provider among all of them.
 */
using Shared.Client.Logic.Components.VpnDriver;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Provider.Interfaces;

namespace Shared.Client.Logic
{
    public class VpnDriverLogicFactory
    {
        private readonly IVpnDriver _vpnDriver;
        private readonly ICertificateProvider _certificateProvider;

        public VpnDriverLogicFactory(IVpnDriver vpnDriver, ICertificateProvider certificateProvider)
        {
            _vpnDriver = vpnDriver;
            _certificateProvider = certificateProvider;
        }

        public VpnDriverLogic Create(ISiteStatusProvider siteStatusProvider)
        {
            // TimeoutSettings.CreateBackoffTimeout is called on every Create, so the factory holds
            // no timeout of its own between calls.
            return new VpnDriverLogic(_vpnDriver, TimeoutSettings.CreateBackoffTimeout(), siteStatusProvider, _certificateProvider);
        }
    }
}
