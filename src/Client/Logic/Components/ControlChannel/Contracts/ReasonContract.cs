using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts
{
    /// <summary>
    /// A gateway asks the user for a reason before granting access.
    /// </summary>
    [DataContract]
    public class ReasonContract : RemedyContract
    {
        [DataMember(Name = "message")]
        public string Message { get; set; }

        [DataMember(Name = "claimSuffix")]
        public string ClaimSuffix { get; set; }

        [DataMember(Name = "actionIdentifier")]
        public string ActionIdentifier { get; set; }
    }
}
