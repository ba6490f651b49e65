using System.Collections.Generic;
using System.Runtime.Serialization;
using Shared.Client.Spa;

namespace Shared.Vpn
{
    /// <summary>
    /// One site of a deployment: its allocated addresses, routes and gateways.
    /// </summary>
    [DataContract]
    public class VpnSite
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "ip4", EmitDefaultValue = false)]
        public string Ip4 { get; set; }

        [DataMember(Name = "ip6", EmitDefaultValue = false)]
        public string Ip6 { get; set; }

        /// <summary>
        /// Static routes in "address/prefix" form.
        /// </summary>
        [DataMember(Name = "routes")]
        public List<string> Routes { get; set; } = new List<string>();

        [DataMember(Name = "excludedRoutes")]
        public List<string> ExcludedRoutes { get; set; } = new List<string>();

        [DataMember(Name = "gateways")]
        public List<VpnGateway> Gateways { get; set; } = new List<VpnGateway>();

        [DataMember(Name = "spaConfigWithMode", EmitDefaultValue = false)]
        public SpaConfigWithMode SpaConfigWithMode { get; set; }

        /// <summary>
        /// True when the gateway sends the site's routes (ROUTES control packets).
        /// </summary>
        [DataMember(Name = "entitlementBasedRouting")]
        public bool EntitlementBasedRouting { get; set; }
    }
}
