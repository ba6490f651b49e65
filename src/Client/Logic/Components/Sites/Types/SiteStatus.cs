using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Sites.Types
{
    /// <summary>
    /// Live status of one site as a VPN device reports it: the gateway host and address, a status text
    /// ("disconnected", "connected" or "up") and the last connect error code (0 for none).
    /// </summary>
    [DataContract]
    public class SiteStatus
    {
        [DataMember(Name = "host")]
        public string Host { get; set; }

        [DataMember(Name = "ip")]
        public string Ip { get; set; }

        [DataMember(Name = "status")]
        public string Status { get; set; } = "disconnected";

        [DataMember(Name = "errorCode")]
        public int ErrorCode { get; set; }
    }
}
