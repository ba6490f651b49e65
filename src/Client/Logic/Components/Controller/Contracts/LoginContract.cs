/*
 * Request body sent to authenticate at the controller, serialised under the JSON names in each
 * DataMember attribute. Nothing in this type checks which members are filled; the code building it
 * decides that.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// Body of an authentication request: the provider, the device and the provider's proof.
    /// </summary>
    [DataContract]
    public class LoginContract
    {
        [DataMember(Name = "providerName")]
        public string ProviderName { get; set; }

        [DataMember(Name = "username")]
        public string Username { get; set; }

        [DataMember(Name = "password")]
        public string Password { get; set; }

        [DataMember(Name = "samlResponse")]
        public string SamlResponse { get; set; }

        /// <summary>
        /// DeviceId, Platform and Hostname describe the machine that is signing in.
        /// </summary>
        [DataMember(Name = "deviceId")]
        public string DeviceId { get; set; }

        [DataMember(Name = "platform")]
        public string Platform { get; set; }

        [DataMember(Name = "hostname")]
        public string Hostname { get; set; }

        /// <summary>
        /// Certificate proof, carried as Base64 data, signature and certificate.
        /// </summary>
        [DataMember(Name = "signedData")]
        public SignedData SignedData { get; set; }

        [DataMember(Name = "onBoardingCookie")]
        public string OnBoardingCookie { get; set; }

        /// <summary>
        /// Second factor for an on-boarding login; null when none is sent.
        /// </summary>
        [DataMember(Name = "otp")]
        public OnBoardingOtp Otp { get; set; }
    }
}
