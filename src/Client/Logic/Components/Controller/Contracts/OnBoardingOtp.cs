using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// The second factor sent with an on-boarding login; State carries a pending RADIUS challenge.
    /// </summary>
    [DataContract]
    public class OnBoardingOtp
    {
        [DataMember(Name = "otp")]
        public string Otp { get; set; }

        [DataMember(Name = "state")]
        public string State { get; set; }
    }
}
