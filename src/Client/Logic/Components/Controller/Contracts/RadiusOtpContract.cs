using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// A one-time code answering a RADIUS challenge, which sends the challenge state back.
    /// </summary>
    [DataContract]
    public class RadiusOtpContract : OtpContract
    {
        [DataMember(Name = "state")]
        public string State { get; set; }
    }
}
