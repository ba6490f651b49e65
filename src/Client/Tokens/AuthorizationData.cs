/*
 * Immutable holder that TokenProvider stores and hands to SiteStatusProvider and the entitlement
 * event.
 */
using System.Collections.Generic;
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// The entitlement tokens of the signed-in user, one per site, and what came with them.
    /// </summary>
    public class AuthorizationData
    {
        /// <summary>
        /// Readers treat a null list as having no tokens: TokenProvider and SiteStatusProvider both
        /// guard it with null checks.
        /// </summary>
        public List<EntitlementToken> Tokens { get; }
        public List<SiteEntitlements> SiteEntitlements { get; }
        public string MessageOfTheDay { get; }
        public List<RingfenceRuleContract> RingfenceRules { get; }
        public string ClientUpdateUrl { get; }

        public AuthorizationData(List<EntitlementToken> tokens, List<SiteEntitlements> siteEntitlements,
            string messageOfTheDay, List<RingfenceRuleContract> ringfenceRules, string clientUpdateUrl)
        {
            Tokens = tokens;
            SiteEntitlements = siteEntitlements;
            MessageOfTheDay = messageOfTheDay;
            RingfenceRules = ringfenceRules;
            ClientUpdateUrl = clientUpdateUrl;
        }
    }
}
