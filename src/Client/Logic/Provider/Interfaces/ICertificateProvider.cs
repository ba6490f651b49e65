/*
 * Certificate contract used per controller: CA certificate retrieval and rotation, VPN certificate
 * retrieval from a claims token, cleanup, and SPA settings per entitlement token.
 */
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Spa;
using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces
{
    /// <summary>
    /// The controller's CA certificate and the VPN client certificate of the session.
    /// </summary>
    public interface ICertificateProvider
    {
        string CaCertificate { get; set; }
        string VpnCertificate { get; }
        /// <summary>
        /// Set to mark a certificate for refetch; NoUpdate means nothing is pending.
        /// </summary>
        CertificationForceUpdate CertificationForceUpdate { get; set; }

        string RetrieveCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher, ISecureStorage storage);
        void RetrieveNextCaCertificate(ControllerUrl controllerUrl, ICaCertificateFetcher fetcher, ClaimsToken token);
        bool RetrieveVpnCertificate(IVpnCertificateFetcher fetcher, ClaimsToken token, ISecureStorage storage, string storageName);
        void RemoveClientCertificate(ControllerUrl controllerUrl);
        void CleanLoginTokens();
        /// <summary>
        /// SiteStatusProvider builds each site's knock from this result: a null Key selects mode
        /// "none", any other Key selects "udp-tcp".
        /// </summary>
        SpaConfig GetSpa(EntitlementToken entitlementToken);
    }
}
