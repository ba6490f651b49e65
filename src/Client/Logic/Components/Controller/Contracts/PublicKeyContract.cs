using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// The public key the controller signs a VPN client certificate for.
    /// </summary>
    [DataContract]
    public class PublicKeyContract
    {
        [DataMember(Name = "publicKey")]
        public string PublicKey { get; set; }
    }
}
