using System.Collections.Generic;
using System.Runtime.Serialization;
using Shared.Utility.Json;

namespace Shared.Vpn
{
    /// <summary>
    /// The sites to deploy to a VPN device, with the DNS servers and search domains to use.
    /// Two deployments are equal when their JSON forms are equal.
    /// </summary>
    [DataContract]
    public class VpnDeployment
    {
        [DataMember(Name = "sites")]
        public List<VpnSite> Sites { get; set; } = new List<VpnSite>();

        [DataMember(Name = "dnsServers")]
        public List<string> DnsServers { get; set; }

        /// <summary>
        /// Search domains; "dns.server.&lt;ip&gt;.&lt;domain&gt;" binds a server to a domain.
        /// </summary>
        [DataMember(Name = "searchDomains")]
        public List<string> SearchDomains { get; set; }

        public override bool Equals(object obj)
        {
            return obj is VpnDeployment other && Serializer.ToJson(this) == Serializer.ToJson(other);
        }

        public override int GetHashCode()
        {
            return Serializer.ToJson(this).GetHashCode();
        }
    }
}
