using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// One entitlement of a site as written in the entitlement token; entitlements sort by name.
    /// </summary>
    [DataContract]
    public class Entitlement : IComparable<Entitlement>
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "actions")]
        public List<EntitlementAction> Actions { get; set; } = new List<EntitlementAction>();

        [DataMember(Name = "conditions")]
        public List<string> Conditions { get; set; }

        public int CompareTo(Entitlement other)
        {
            return string.Compare(Name, other?.Name, StringComparison.Ordinal);
        }
    }
}
