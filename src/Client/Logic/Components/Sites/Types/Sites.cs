using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Sites.Types
{
    /// <summary>
    /// Status of every deployed site, keyed by site name.
    /// </summary>
    [DataContract]
    public class Sites
    {
        [DataMember(Name = "statuses")]
        public IDictionary<string, SiteStatus> Statuses { get; set; } = new Dictionary<string, SiteStatus>();
    }
}
