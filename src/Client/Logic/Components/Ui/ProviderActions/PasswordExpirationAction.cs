using System;

namespace Shared.Client.Logic.Components.Ui.ProviderActions
{
    /// <summary>
    /// Warns that the password expires soon; acknowledging it closes it.
    /// </summary>
    public class PasswordExpirationAction : UserAction
    {
        /// <summary>
        /// When the password expires, as an ISO 8601 timestamp.
        /// </summary>
        public string ExpirationTimestamp { get; }

        public PasswordExpirationAction(string message, string expirationTimestamp) : base(Guid.NewGuid().ToString(), message)
        {
            ExpirationTimestamp = expirationTimestamp;
        }

        public override string Type => "passwordExpiration";
    }
}
