/*
 * Data contract for one app in a gateway's app list, where the DataMember names give the JSON
 * keys. ClientAppLogic serializes each value and reads it back as a ClientApp, matching it through
 * these same key names.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Shared.Client.Logic.Components.ClientApps.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts
{
    /// <summary>
    /// One app shortcut in a gateway's app-update notice.
    /// </summary>
    [DataContract]
    public class AppContract
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "entitlementName")]
        public string EntitlementName { get; set; }

        /// <summary>
        /// Lands in ClientApp's private _blocked field, which IsBlocked reads.
        /// </summary>
        [DataMember(Name = "blocked")]
        public bool Blocked { get; set; }

        [DataMember(Name = "blockedDescription")]
        public string BlockedDescription { get; set; }

        [DataMember(Name = "data")]
        public ClientAppData Data { get; set; }

        [DataMember(Name = "remedies")]
        public List<ClientAppRemedy> Remedies { get; set; }
    }
}
