using Shared.Vpn;

namespace Shared.Client.Logic.Components.VpnDriver.Interfaces
{
    /// <summary>
    /// The sites of the signed-in session: what to deploy to the driver, and the status of each
    /// configured site as the driver last reported it.
    /// </summary>
    public interface ISiteStatusProvider
    {
        /// <summary>
        /// One status per configured site, keyed by site name.
        /// </summary>
        Sites.Types.Sites Sites { get; }

        /// <summary>
        /// The sites with their gateways, routes and DNS; null until there are entitlement tokens.
        /// </summary>
        VpnDeployment Deployment { get; }

        void UpdateSiteStatus(Sites.Types.Sites sites);
    }
}
