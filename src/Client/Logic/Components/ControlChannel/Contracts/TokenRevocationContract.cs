using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.ControlChannel.Contracts
{
    /// <summary>
    /// The token with Id was revoked and stops working in TimeLeft seconds.
    /// </summary>
    [DataContract]
    public class TokenRevocationContract
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "reason")]
        public string Reason { get; set; }

        [DataMember(Name = "timeLeft")]
        public int TimeLeft { get; set; }
    }
}
