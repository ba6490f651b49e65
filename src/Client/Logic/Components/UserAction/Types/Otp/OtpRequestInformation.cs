/*
 * Value type bundling one OTP request: remedy properties, the entered code, RADIUS state, timeout,
 * and the push, FIDO2 and send-password flags.
 */
namespace Shared.Client.Logic.Components.UserAction.Types.Otp
{
    public struct OtpRequestInformation
    {
        public RemedyProperties RemedyProperties { get; }

        /// <summary>
        /// The only settable member; every other value is fixed by the constructor.
        /// </summary>
        public string Otp { get; set; }
        public string State { get; }
        public int Timeout { get; }
        public bool Push { get; }

        //FIDO2
        public bool FIDO2 { get; }

        public bool SendPassword { get; }

        public OtpRequestInformation(RemedyProperties remedyProperties, string otp, string state, int timeout, bool push, bool fido2, bool sendPassword)
        {
            RemedyProperties = remedyProperties;
            Otp = otp;
            State = state;
            Timeout = timeout;
            Push = push;
            FIDO2 = fido2;

            SendPassword = sendPassword;
        }

        public override string ToString()
        {
            // Leaves out the OTP code and flags, printing only remedy properties, state and
            // timeout.
            return $"RemedyProperties: '{RemedyProperties}', State: '{State}', Timeout: '{Timeout}'";
        }
    }
}
