using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts
{
    /// <summary>
    /// The token with Id ends in TimeLeft seconds.
    /// </summary>
    [DataContract]
    public class TokenRenewalNotificationContract
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "timeLeft")]
        public int TimeLeft { get; set; }
    }
}
