using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts
{
    /// <summary>
    /// A gateway asks the user to prove again who they are with the identity provider ProviderId.
    /// </summary>
    [DataContract]
    public class PasswordAuthenticationContract : RemedyContract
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
