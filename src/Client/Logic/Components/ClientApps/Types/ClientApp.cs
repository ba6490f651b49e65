using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.ClientApps.Types
{
    /// <summary>
    /// An app shortcut as a site's gateway reports it: what to open, the entitlement it belongs
    /// to, whether it is blocked and the remedies that can unblock it. The id and the site are set
    /// by the client.
    /// </summary>
    [DataContract]
    public class ClientApp
    {
        [DataMember(Name = "blocked")] private bool _blocked;

        public string Id { get; set; }

        [DataMember(Name = "name")] public string DisplayName { get; set; }

        [DataMember(Name = "entitlementName")] public string EntitlementName { get; set; }

        [DataMember(Name = "blockedDescription")] public string BlockedDescription { get; set; }

        [DataMember(Name = "data")] public ClientAppData Data { get; set; } = new ClientAppData();

        [DataMember(Name = "remedies")] public List<ClientAppRemedy> Remedies { get; set; } = new List<ClientAppRemedy>();

        public string SiteName { get; set; }

        public string SiteShortName { get; set; }

        public bool IsBlocked()
        {
            return _blocked;
        }
    }
}
