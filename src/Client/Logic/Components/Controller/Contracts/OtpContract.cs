using System;
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// A one-time code answering a gateway's OTP remedy.
    /// </summary>
    [DataContract]
    public class OtpContract
    {
        [DataMember(Name = "claimSuffix")]
        public string ClaimSuffix { get; set; }

        [DataMember(Name = "otp")]
        public string Otp { get; set; }

        [DataMember(Name = "providerId")]
        public Guid ProviderId { get; set; }
    }
}
