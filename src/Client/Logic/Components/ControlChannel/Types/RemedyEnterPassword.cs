/*
 * Immutable payload of a gateway's enter-password remedy: the text for the user, the remedy
 * properties and an action identifier, all fixed at construction.
 */
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// A gateway asks the user to authenticate again with an identity provider.
    /// </summary>
    public class RemedyEnterPassword : IConsumable
    {
        public string Message { get; }
        public RemedyProperties RemedyProperties { get; }
        public string ActionIdentifier { get; }

        public RemedyEnterPassword(string message, RemedyProperties remedyProperties, string actionIdentifier)
        {
            Message = message;
            RemedyProperties = remedyProperties;
            ActionIdentifier = actionIdentifier;
        }

        /// <summary>
        /// Formats all three values for logging; RemedyProperties prints through its own ToString,
        /// and null values print as empty.
        /// </summary>
        public override string ToString() =>
            $"ActionIdentifier: {ActionIdentifier}, RemedyProperties: {RemedyProperties}, Message: {Message}";
    }
}
