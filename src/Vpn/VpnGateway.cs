using System;
using System.Runtime.Serialization;

namespace Shared.Vpn
{
    /// <summary>
    /// One gateway of a site. The health fields are runtime state kept by the device and are not
    /// part of the deployment.
    /// </summary>
    [DataContract]
    public class VpnGateway
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "hostname")]
        public string Hostname { get; set; }

        [DataMember(Name = "port")]
        public int Port { get; set; }

        /// <summary>
        /// "dtls" for DTLS, anything else for TLS.
        /// </summary>
        [DataMember(Name = "protocol")]
        public string Protocol { get; set; } = "tls";

        /// <summary>
        /// Relative share in the weighted choice of a gateway.
        /// </summary>
        [DataMember(Name = "weight")]
        public int Weight { get; set; }

        public uint AppsTotal { get; set; }

        public uint AppsUnhealthy { get; set; }

        public DateTime AppsHealthTime { get; set; } = DateTime.MinValue;

        public DateTime DeadAt { get; set; } = DateTime.MinValue;
    }
}
