namespace Shared.Client.Tokens
{
    /// <summary>
    /// An entitlement token for one site: the raw text the gateway receives and what the client
    /// reads from it.
    /// </summary>
    public class EntitlementToken
    {
        public string Raw { get; }
        public string TokenId { get; }
        public SiteInfo SiteInfo { get; }
        public SiteEntitlements SiteEntitlements { get; }

        public EntitlementToken(string raw, string tokenId, SiteInfo siteInfo, SiteEntitlements siteEntitlements)
        {
            Raw = raw;
            TokenId = tokenId;
            SiteInfo = siteInfo;
            SiteEntitlements = siteEntitlements;
        }

        public override string ToString() => $"TokenId: {TokenId}, Site: {SiteInfo?.Id}";
    }
}
