using System.Runtime.Serialization;

namespace Shared.Client.Tokens.Contracts
{
    /// <summary>
    /// The tokens a client presents: in the controller's bearer header and as the parameters of
    /// the gateway's login and update-tokens calls.
    /// </summary>
    [DataContract]
    public class AuthTokenContract
    {
        [DataMember(Name = "claimsToken")]
        public string ClaimsToken { get; set; }

        [DataMember(Name = "untrustedClaimsToken")]
        public string UntrustedClaimsToken { get; set; }

        [DataMember(Name = "entitlementToken")]
        public string EntitlementToken { get; set; }

        [DataMember(Name = "version")]
        public int Version { get; set; }
    }
}
