using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.VpnDriver.Contracts
{
    /// <summary>
    /// The driver's report: the status of each deployed site and the device addresses.
    /// </summary>
    [DataContract]
    public class VpnDriverStatusContract
    {
        [DataMember(Name = "sites")] public Sites.Types.Sites Sites { get; set; } = new Sites.Types.Sites();

        [DataMember(Name = "ip4")] public string Ip4 { get; set; }

        [DataMember(Name = "ip6")] public string Ip6 { get; set; }
    }
}
