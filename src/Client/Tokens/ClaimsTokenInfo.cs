using System.Runtime.Serialization;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// The readable part of a claims token: its id, the user and the distinguished name that the
    /// VPN client certificate is issued for.
    /// </summary>
    [DataContract]
    public class ClaimsTokenInfo
    {
        [DataMember(Name = "jti")]
        public string TokenId { get; set; }

        [DataMember(Name = "username")]
        public string Username { get; set; }

        [DataMember(Name = "distinguishedName")]
        public string DistinguishedName { get; set; }

        /// <summary>
        /// Expiry as seconds since the Unix epoch; 0 when the token carries none.
        /// </summary>
        [DataMember(Name = "exp")]
        public long Expires { get; set; }

        public override string ToString()
        {
            return $"TokenId: {TokenId}, Username: {Username}, DistinguishedName: {DistinguishedName}, Expires: {Expires}";
        }
    }
}
