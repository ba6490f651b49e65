using System.Linq;
using Shared.Client.Logic.Provider.Interfaces;
using Shared.Client.Tokens;
using Shared.Debug;

namespace Shared.Client.Logic.Provider
{
    /// <summary>
    /// The single in-memory store of the session's tokens. Setting a token marks it Valid and
    /// raises its event; until entitlement tokens are held they count as expired. A gateway
    /// notice about a token marks it for renewal: the claims token needs a refresh while time is
    /// left and a new token when none is; the entitlement tokens are fetched again.
    /// </summary>
    public class TokenProvider : ITokenProvider
    {
        private readonly object _lock = new object();
        private ClaimsToken _claimsToken;
        private AuthorizationData _authorizationData;
        private TokenValidity _entitlementTokensValidity;

        public event ClaimsTokenUpdatedDelegate OnClaimsTokenUpdated;
        public event EntitlementTokensUpdatedDelegate OnEntitlementTokensUpdated;

        public ClaimsToken ClaimsToken
        {
            get
            {
                lock (_lock)
                {
                    return _claimsToken;
                }
            }
            set
            {
                lock (_lock)
                {
                    _claimsToken = value;
                    ClaimsTokenValidity = TokenValidity.Valid;
                }

                OnClaimsTokenUpdated?.Invoke(value);
            }
        }

        public AuthorizationData AuthorizationData
        {
            get
            {
                lock (_lock)
                {
                    return _authorizationData;
                }
            }
            set
            {
                lock (_lock)
                {
                    _authorizationData = value;
                    EntitlementTokensValidity = TokenValidity.Valid;
                }

                OnEntitlementTokensUpdated?.Invoke(value);
            }
        }

        public TokenValidity ClaimsTokenValidity { get; set; }

        /// <summary>
        /// Expired while no entitlement tokens are held, so the first ones are fetched after
        /// sign-in.
        /// </summary>
        public TokenValidity EntitlementTokensValidity
        {
            get => AuthorizationData == null ? TokenValidity.Expired : _entitlementTokensValidity;
            set => _entitlementTokensValidity = value;
        }

        public void UpdateTokenId(string tokenId, int timeLeft)
        {
            lock (_lock)
            {
                if (_claimsToken != null && _claimsToken.Info?.TokenId == tokenId)
                {
                    ClaimsTokenValidity = timeLeft > 0 ? TokenValidity.NeedsRefresh : TokenValidity.Expired;
                    Log.Info($"Claims token [{tokenId}] marked {ClaimsTokenValidity}.");
                    return;
                }

                if (_authorizationData?.Tokens != null && _authorizationData.Tokens.Any(token => token.TokenId == tokenId))
                {
                    EntitlementTokensValidity = TokenValidity.Expired;
                    Log.Info($"Entitlement token [{tokenId}] marked {EntitlementTokensValidity}.");
                    return;
                }
            }

            Log.Debug($"Token [{tokenId}] is not held; notice ignored.");
        }

        /// <summary>
        /// A site is named by the site name in its token, or by the site id when it has none.
        /// </summary>
        public EntitlementToken GetEntitlementToken(string siteName)
        {
            return AuthorizationData?.Tokens?.FirstOrDefault(token =>
                (token.SiteInfo?.Name ?? token.SiteInfo?.Id) == siteName);
        }

        public void CleanUp()
        {
            ClaimsToken = null;
            AuthorizationData = null;
        }
    }
}
