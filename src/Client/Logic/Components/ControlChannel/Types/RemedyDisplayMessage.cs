/*
 * Immutable payload of a gateway's display-message remedy, which the user-action component can
 * consume.
 */
using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// A gateway wants a message shown to the user.
    /// </summary>
    public class RemedyDisplayMessage : IConsumable
    {
        public string Message { get; }
        public string ActionIdentifier { get; }

        public RemedyDisplayMessage(string message, string actionIdentifier)
        {
            Message = message;
            ActionIdentifier = actionIdentifier;
        }

        /// <summary>
        /// Puts ActionIdentifier first for log lines; a null value prints as empty text.
        /// </summary>
        public override string ToString() => $"ActionIdentifier: {ActionIdentifier}, Message: {Message}";
    }
}
