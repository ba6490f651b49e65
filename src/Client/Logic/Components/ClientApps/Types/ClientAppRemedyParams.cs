using System.Runtime.Serialization;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.ClientApps.Types
{
    /// <summary>
    /// The prompt of a remedy: its text, the action it answers and the claim and provider it is
    /// for.
    /// </summary>
    [DataContract]
    public class ClientAppRemedyParams
    {
        [DataMember(Name = "actionIdentifier")] public string ActionIdentifier { get; set; }

        [DataMember(Name = "message")] public string Message { get; set; }

        [DataMember(Name = "claimSuffix")] public string ClaimSuffix { get; set; }

        [DataMember(Name = "providerId")] public string ProviderId { get; set; }

        [DataMember(Name = "displayName")] public string DisplayName { get; set; }

        public RemedyProperties Properties => new RemedyProperties(ClaimSuffix, ProviderId, DisplayName);
    }
}
