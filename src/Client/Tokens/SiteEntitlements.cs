using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.Tokens
{
    /// <summary>
    /// The entitlements the user has on one site; lists of these sort by site name.
    /// </summary>
    [DataContract]
    public class SiteEntitlements : IComparable<SiteEntitlements>
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "entitlements")]
        public List<Entitlement> Entitlements { get; set; } = new List<Entitlement>();

        public int CompareTo(SiteEntitlements other)
        {
            return string.Compare(Name, other?.Name, StringComparison.Ordinal);
        }
    }
}
