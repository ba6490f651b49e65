using System.Runtime.Serialization;

namespace Shared.Client.Spa
{
    /// <summary>
    /// A site's SPA config with the knock mode ("none", "udp-tcp", …) its gateways expect.
    /// </summary>
    [DataContract]
    public class SpaConfigWithMode : SpaConfig
    {
        [DataMember(Name = "mode")] public string Mode { get; set; }
    }
}
