using Shared.Client.Tokens;

namespace Shared.Client.Logic.Provider.Interfaces
{
    /// <summary>
    /// The tokens of the current session, shared by every component, and whether they still hold.
    /// </summary>
    public interface ITokenProvider
    {
        event ClaimsTokenUpdatedDelegate OnClaimsTokenUpdated;
        event EntitlementTokensUpdatedDelegate OnEntitlementTokensUpdated;

        /// <summary>
        /// Setting a token marks it Valid.
        /// </summary>
        ClaimsToken ClaimsToken { get; set; }

        /// <summary>
        /// Setting it marks the entitlement tokens Valid.
        /// </summary>
        AuthorizationData AuthorizationData { get; set; }

        TokenValidity ClaimsTokenValidity { get; set; }
        TokenValidity EntitlementTokensValidity { get; set; }

        /// <summary>
        /// A gateway reported that the token with this id ends in timeLeft seconds (0: now).
        /// </summary>
        void UpdateTokenId(string tokenId, int timeLeft);

        /// <summary>
        /// The entitlement token for a site, or null.
        /// </summary>
        EntitlementToken GetEntitlementToken(string siteName);

        void CleanUp();
    }
}
