using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// The controller's answer to an authorization request: one entitlement token per site and
    /// the settings that come with them.
    /// </summary>
    [DataContract]
    public class AuthorizationResponseContract
    {
        [DataMember(Name = "entitlementTokens")]
        public List<string> EntitlementTokens { get; set; }

        [DataMember(Name = "messageOfTheDay")]
        public string MessageOfTheDay { get; set; }

        [DataMember(Name = "ringfenceRules")]
        public List<RingfenceRuleContract> RingfenceRules { get; set; }

        [DataMember(Name = "clientUpdateUrl")]
        public string ClientUpdateUrl { get; set; }
    }
}
