using Shared.Client.Logic.Components.UserAction.Interfaces;

namespace Shared.Client.Logic.Components.Controller.Types
{
    /// <summary>
    /// Tells the user that the password expires soon.
    /// </summary>
    public class PasswordWarningConsumable : IConsumable
    {
        public string Message { get; }
        public string Expires { get; }

        public PasswordWarningConsumable(string message, string expires)
        {
            Message = message;
            Expires = expires;
        }
    }
}
