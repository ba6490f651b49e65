using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.UserAction.Types
{
    /// <summary>
    /// The message of the day that came with the entitlements.
    /// </summary>
    public class MotdConsumable : IConsumable
    {
        public string Message { get; }

        public MotdConsumable(string message)
        {
            Message = message;
        }
    }
}
