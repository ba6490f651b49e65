/*
 * Deserialized from the controller's JSON through DataContract, with each property bound to the
 * key named in its DataMember. A key the controller leaves out keeps its default: null for the
 * strings, 0 for Timeout and false for the flags.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts
{
    /// <summary>
    /// The OTP seed the controller set up. Type (Secret, RadiusChallenge, Push, Fido2) says which
    /// of the other fields are filled.
    /// </summary>
    [DataContract]
    public class OtpInitializationResponseContract
    {
        [DataMember(Name = "type")]
        public string Type { get; set; }

        [DataMember(Name = "secret")]
        public string Secret { get; set; }

        [DataMember(Name = "barcode")]
        public string Barcode { get; set; }

        [DataMember(Name = "otpAuthUrl")]
        public string OtpAuthUrl { get; set; }

        [DataMember(Name = "responseMessage")]
        public string ResponseMessage { get; set; }

        /// <summary>
        /// State is sent back to the controller in OnBoardingOtp.State or RadiusOtpContract.State
        /// when a RADIUS challenge is answered.
        /// </summary>
        [DataMember(Name = "state")]
        public string State { get; set; }

        [DataMember(Name = "timeout")]
        public int Timeout { get; set; }

        [DataMember(Name = "sendPassword")]
        public bool SendPassword { get; set; }

        [DataMember(Name = "challenge")]
        public string Challenge { get; set; }

        [DataMember(Name = "isRegistrationFlow")]
        public bool IsRegistrationFlow { get; set; }
    }
}
