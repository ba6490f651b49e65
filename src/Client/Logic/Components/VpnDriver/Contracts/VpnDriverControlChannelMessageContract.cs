using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.VpnDriver.Contracts
{
    /// <summary>
    /// A control-channel message for the gateway of one site (or from it): the site name and the
    /// JSON-RPC message as an object, so it is serialised as JSON rather than as a string.
    /// </summary>
    [DataContract]
    public class VpnDriverControlChannelMessageContract
    {
        [DataMember(Name = "siteId")]
        public string SiteId { get; set; }

        [DataMember(Name = "message")]
        public object Message { get; set; }
    }
}
