/*
 * Seed for a RADIUS challenge holding the response message, RADIUS state and timeout; it copies
 * state and timeout onto the action before requesting input, and splices the response into message
 * templates.
 */
using Shared.Client.Logic.Components.Ui.ProviderActions;

namespace Shared.Client.Logic.Components.UserAction.Types.Otp
{
    public class RadiusChallenge : OtpSeedWithTimeout
    {
        public const string RadiusMessagePlaceholder = "%RADIUS_MESSAGE%";
        private string ResponseMessage { get; }
        public string State { get; }

        public RadiusChallenge(string responseMessage, string state, int timeout)
        {
            ResponseMessage = responseMessage;
            State = state;
            Timeout = timeout;
        }

        public override void InitializeAction(OtpAction action, OtpRemedyHandler handler)
        {
            action.RadiusState = State;
            action.Timeout = Timeout;
            handler.RequestNewInput(action);
        }

        public override void DefaultActionData(OnBoardingOtpAction action)
        {
        }

        public static string ReplaceRadiusMessagePlaceholder(string message, IOtpSeed seed)
        {
            // Example: "Code: %RADIUS_MESSAGE%" with response "a\r\nb" gives "Code: a<br/>b"; CRLF
            // is replaced first, so it makes one break, not two. A non-RADIUS seed or null
            // response inserts an empty string.
            return message.Replace(RadiusMessagePlaceholder,
                (seed as RadiusChallenge)?.ResponseMessage?.Replace("\r\n", "<br/>")
                                                .Replace("\n", "<br/>")
                                                .Replace("\r", "<br/>") ??
                string.Empty);
        }
    }
}
