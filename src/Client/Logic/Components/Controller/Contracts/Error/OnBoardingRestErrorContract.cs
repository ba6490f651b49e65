/*
 * Onboarding error body: adds whether an OTP is required, its prompt message and the username to
 * the base id and message.
 */
using System.Runtime.Serialization;

namespace Shared.Client.Logic.Components.Controller.Contracts.Error
{
    public class OnBoardingRestErrorContract : RestErrorContract
    {
        [DataMember(Name = "otpRequired")]
        public bool OtpRequired { get; set; }

        [DataMember(Name = "otpMessage")]
        public string OtpMessage { get; set; }

        [DataMember(Name = "username")]
        public string Username { get; set; }
    }
}
