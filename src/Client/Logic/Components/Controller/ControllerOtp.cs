using Shared.Client.Resources;

namespace Shared.Client.Logic.Components.Controller
{
    /// <summary>
    /// Texts shown when the controller rejects a second factor.
    /// </summary>
    public static class ControllerOtp
    {
        /// <summary>
        /// A rejected answer is reported as a wrong code, or for push and FIDO2 as a failed
        /// additional authentication; any other rejection is an internal error.
        /// </summary>
        public static string GetOtpErrorMessage(bool push, bool fido2, bool isErrorInvalidInput)
        {
            if (!isErrorInvalidInput)
            {
                return DisplayMessages.InternalError;
            }

            return push || fido2 ? DisplayMessages.AdditionalAuthenticationFailed : DisplayMessages.InvalidOtp;
        }
    }
}
