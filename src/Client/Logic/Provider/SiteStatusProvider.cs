/*
 * Rebuilds one controller's VPN deployment from the entitlement tokens of TokenProvider and the
 * DNS settings of ControllerApi. The constructor only subscribes to the token and DNS events, so
 * Deployment stays null until the first event or an explicit UpdateSiteConfig call.
 * UpdateSiteConfig sets the list of configured site names. UpdateSiteStatus then only fills in
 * statuses for those names. Dispose must be called to unsubscribe, because the token provider and
 * controller API keep a reference to this object through their events.
 */
using System.Collections.Generic;
using System.Linq;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.Controller;
using Shared.Client.Logic.Components.Controller.Types;
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.IdentityProviders;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Spa;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Vpn;

namespace Shared.Client.Logic.Provider
{
    /// <summary>
    /// The sites of one sign-in. The deployment is built from the entitlement tokens (one site a
    /// token: its gateways, routes, client addresses and SPA key) with the controller's DNS
    /// settings, and rebuilt when either changes. Site statuses follow the configured sites: a
    /// new site starts "disconnected", a site no longer configured is dropped.
    /// </summary>
    public class SiteStatusProvider : ISiteStatusProvider
    {
        /// <summary>
        /// Mode for a site whose SPA config has a key; NoSpaMode is used when the key is null.
        /// </summary>
        private const string SpaMode = "udp-tcp";
        private const string NoSpaMode = "none";

        private readonly ControllerUrl _controllerUrl;
        private readonly ITokenProvider _tokenProvider;
        private readonly ICertificateProvider _certificateProvider;
        private readonly ControllerApi _controllerApi;

        /// <summary>
        /// Statuses are keyed by site name, the same name CreateSite gives each VpnSite.
        /// </summary>
        public Sites Sites { get; } = new Sites();

        public VpnDeployment Deployment { get; private set; }

        public SiteStatusProvider(ControllerUrl controllerUrl, IdentityProvider identityProvider,
            ITokenProvider tokenProvider, ICertificateProvider certificateProvider, ControllerApi controllerApi,
            IUntrustedClaimsHandler untrustedClaimsHandler, bool isAlwaysOnClient)
        {
            _controllerUrl = controllerUrl;
            _tokenProvider = tokenProvider;
            _certificateProvider = certificateProvider;
            _controllerApi = controllerApi;
            // Both subscriptions end in UpdateSiteConfig; Dispose removes exactly these two
            // handlers.
            _tokenProvider.OnEntitlementTokensUpdated += HandleEntitlementTokensUpdated;
            _controllerApi.OnDnsSettingsChanged += UpdateSiteConfig;
        }

        public void UpdateSiteConfig()
        {
            // With no authorization data the list is empty, so the deployment has no sites and
            // every status is removed below.
            var tokens = _tokenProvider.AuthorizationData?.Tokens ?? new List<EntitlementToken>();
            // Tokens without SiteInfo are skipped because CreateSite reads every site field from
            // it.
            var sites = tokens.Where(token => token.SiteInfo != null).Select(CreateSite).ToList();
            var dnsSettings = _controllerApi.DnsSettings;
            Deployment = new VpnDeployment
            {
                Sites = sites,
                DnsServers = dnsSettings.DnsServers,
                SearchDomains = dnsSettings.DnsSearchDomains
            };

            var names = sites.Select(site => site.Name).ToList();
            // The keys to remove are copied with ToList first, because removing while enumerating
            // Keys would throw. Example: statuses {A, B} and new names {B, C}: A is removed, B
            // keeps its status, C gets a new SiteStatus.
            foreach (var name in Sites.Statuses.Keys.Except(names).ToList())
            {
                Sites.Statuses.Remove(name);
            }

            // Two tokens with the same site name give two sites in the deployment but one status
            // entry.
            foreach (var name in names.Where(name => !Sites.Statuses.ContainsKey(name)))
            {
                Sites.Statuses[name] = new SiteStatus();
            }

            Log.Info($"Site configuration of '{_controllerUrl}': {string.Join(", ", names)}");
        }

        /// <summary>
        /// Takes the statuses of the configured sites from the driver's report; a configured site
        /// missing from it counts as disconnected.
        /// </summary>
        public void UpdateSiteStatus(Sites sites)
        {
            // Keys are copied because the loop assigns into the dictionary. Names in the report
            // that are not configured are ignored. A null report resets every status.
            foreach (var name in Sites.Statuses.Keys.ToList())
            {
                Sites.Statuses[name] = sites?.Statuses != null && sites.Statuses.TryGetValue(name, out var status) && status != null
                    ? status
                    : new SiteStatus();
            }
        }

        public void Dispose()
        {
            _tokenProvider.OnEntitlementTokensUpdated -= HandleEntitlementTokensUpdated;
            _controllerApi.OnDnsSettingsChanged -= UpdateSiteConfig;
        }

        private void HandleEntitlementTokensUpdated(AuthorizationData authorizationData)
        {
            UpdateSiteConfig();
        }

        private VpnSite CreateSite(EntitlementToken token)
        {
            var siteInfo = token.SiteInfo;
            var spa = _certificateProvider.GetSpa(token);
            return new VpnSite
            {
                Name = siteInfo.Name ?? siteInfo.Id,
                Ip4 = siteInfo.Ip4,
                Ip6 = siteInfo.Ip6,
                Routes = siteInfo.Routes ?? new List<string>(),
                ExcludedRoutes = siteInfo.ExcludedRoutes ?? new List<string>(),
                Gateways = siteInfo.Gateways ?? new List<VpnGateway>(),
                EntitlementBasedRouting = siteInfo.EntitlementBasedRouting,
                SpaConfigWithMode = new SpaConfigWithMode
                {
                    Name = spa.Name,
                    Key = spa.Key,
                    Mode = spa.Key == null ? NoSpaMode : SpaMode
                }
            };
        }
    }
}
