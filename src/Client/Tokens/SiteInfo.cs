using System.Collections.Generic;
using System.Runtime.Serialization;
using Shared.Vpn;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// The site an entitlement token is for, as written in the token.
    /// </summary>
    [DataContract]
    public class SiteInfo
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "shortName")]
        public string ShortName { get; set; }

        [DataMember(Name = "description")]
        public string Description { get; set; }

        [DataMember(Name = "spaKey")]
        public string SpaKey { get; set; }

        /// <summary>
        /// The site's name; sites, their status and their control channel are keyed by it.
        /// </summary>
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "gateways")]
        public List<VpnGateway> Gateways { get; set; }

        /// <summary>
        /// Networks reached through the site, in "address/prefix" form.
        /// </summary>
        [DataMember(Name = "routes")]
        public List<string> Routes { get; set; }

        [DataMember(Name = "excludedRoutes")]
        public List<string> ExcludedRoutes { get; set; }

        /// <summary>
        /// Addresses this client uses on the site.
        /// </summary>
        [DataMember(Name = "ip4")]
        public string Ip4 { get; set; }

        [DataMember(Name = "ip6")]
        public string Ip6 { get; set; }

        /// <summary>
        /// True when the site's gateway sends the routes (ROUTES control packets).
        /// </summary>
        [DataMember(Name = "entitlementBasedRouting")]
        public bool EntitlementBasedRouting { get; set; }
    }
}
