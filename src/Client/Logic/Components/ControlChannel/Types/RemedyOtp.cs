/*
 * Immutable payload of a gateway's one-time-code remedy, holding the prompt, its remedy properties
 * and the action identifier, all set once in the constructor.
 */
using Shared.Client.Logic.Components.UserAction.Interfaces;
using Shared.Client.Logic.Components.UserAction.Types;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// A gateway asks for a one-time code.
    /// </summary>
    public class RemedyOtp : IConsumable
    {
        public string Message { get; }
        public RemedyProperties RemedyProperties { get; }
        public string ActionIdentifier { get; }

        public RemedyOtp(string message, RemedyProperties remedyProperties, string actionIdentifier)
        {
            Message = message;
            RemedyProperties = remedyProperties;
            ActionIdentifier = actionIdentifier;
        }

        /// <summary>
        /// Log text of all three values; RemedyProperties appears through its own ToString, and any
        /// null value shows as empty.
        /// </summary>
        public override string ToString() =>
            $"ActionIdentifier: {ActionIdentifier}, RemedyProperties: {RemedyProperties}, Message: {Message}";
    }
}
