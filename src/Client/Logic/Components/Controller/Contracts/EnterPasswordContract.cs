using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// Answer to a gateway's enter-password remedy; exactly one of the password, the SAML response
    /// and the signed data is set.
    /// </summary>
    [DataContract]
    public class EnterPasswordContract
    {
        [DataMember(Name = "claimSuffix")]
        public string ClaimSuffix { get; set; }

        [DataMember(Name = "samlResponse")]
        public string SamlResponse { get; set; }

        [DataMember(Name = "signedData")]
        public SignedData SignedData { get; set; }

        [DataMember(Name = "password")]
        public string Password { get; set; }

        [DataMember(Name = "providerId")]
        public string ProviderId { get; set; }
    }
}
