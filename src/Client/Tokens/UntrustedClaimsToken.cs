using System.Collections.Generic;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// Claims the device reports about itself. The client builds it and nobody signs it, hence
    /// untrusted.
    /// </summary>
    public class UntrustedClaimsToken
    {
        public IDictionary<string, object> Plain { get; } = new Dictionary<string, object>();

        /// <summary>
        /// A claim that is already present is replaced.
        /// </summary>
        public void AddClaim(string key, object value)
        {
            Plain[key] = value;
        }

        public void AddClaims(IDictionary<string, object> claims)
        {
            if (claims == null)
            {
                return;
            }

            foreach (var claim in claims)
            {
                AddClaim(claim.Key, claim.Value);
            }
        }

        public override string ToString() => string.Join(", ", Plain.Keys);
    }
}
