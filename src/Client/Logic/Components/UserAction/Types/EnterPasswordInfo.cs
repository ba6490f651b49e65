/*
 * Carries a user's answer to an enter-password remedy to validation; each factory fills the remedy
 * properties plus one of password, SAML token or signed data.
 */
using Shared.Client.Logic.Components.Controller.Contracts;

namespace Shared.Client.Logic.Components.UserAction.Types
{
    public class EnterPasswordInfo
    {
        public RemedyProperties RemedyProperties { get; set; }
        public string Password { get; set; }
        public string SamlToken { get; set; }
        public SignedData SignedData { get; set; }

        public static EnterPasswordInfo Credentials(RemedyProperties remedyProperties, string password)
        {
            return new EnterPasswordInfo { Password = password, RemedyProperties = remedyProperties };
        }

        public static EnterPasswordInfo Saml(RemedyProperties remedyProperties, string samlToken)
        {
            return new EnterPasswordInfo { SamlToken = samlToken, RemedyProperties = remedyProperties };
        }

        public static EnterPasswordInfo Certificate(RemedyProperties remedyProperties, SignedData signedData)
        {
            return new EnterPasswordInfo { SignedData = signedData, RemedyProperties = remedyProperties };
        }

        public override string ToString()
        {
            // Prints only the remedy properties, keeping the password, token and signed data out
            // of the text.
            return $"[ClaimSuffix: '{RemedyProperties}']";
        }
    }
}
