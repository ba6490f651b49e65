using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts
{
    /// <summary>
    /// A gateway asks for a one-time code from the identity provider with ProviderId.
    /// </summary>
    [DataContract]
    public class OtpContract : RemedyContract
    {
        [DataMember(Name = "message")]
        public string Message { get; set; }

        [DataMember(Name = "claimSuffix")]
        public string ClaimSuffix { get; set; }

        [DataMember(Name = "providerId")]
        public string ProviderId { get; set; }

        [DataMember(Name = "actionIdentifier")]
        public string ActionIdentifier { get; set; }
    }
}
