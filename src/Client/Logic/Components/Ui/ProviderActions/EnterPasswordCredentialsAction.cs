/*
 * User action asking for a password for a remedy, whose display name is passed to the base
 * constructor.
 */
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    public class EnterPasswordCredentialsAction : UserAction
    {
        public RemedyProperties RemedyProperties { get; }
        public string Password { get; set; }

        public EnterPasswordCredentialsAction(string id, string message, RemedyProperties remedyProperties) : base(id, message, remedyProperties.DisplayName)
        {
            RemedyProperties = remedyProperties;
        }

        public override string ToString()
        {
            // The password itself is never printed: a non-empty value shows as three asterisks,
            // and a null or empty one shows as nothing.
            return $"RemedyProperties: {RemedyProperties}, Message: {Message}, Password: {(string.IsNullOrEmpty(Password) ? "" : "***")}";
        }
        
        public override string Type => "enterPasswordCredentials";
    }
}
