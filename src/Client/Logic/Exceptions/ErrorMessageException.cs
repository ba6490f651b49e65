using System;
using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Exceptions
{
    /// <summary>
    /// An error whose message is shown to the user as it is.
    /// </summary>
    public class ErrorMessageException : Exception
    {
        public ErrorMessageException(string message) : base(message)
        {
        }

        /// <summary>
        /// extraMessage is shown below the message, for example the server's own explanation.
        /// </summary>
        public ErrorMessageException(string message, string extraMessage) : base(message)
        {
            ExtraErrorMessage = extraMessage == null ? null : new ErrorMessage(extraMessage);
        }

        public ErrorMessage ErrorMessage => new ErrorMessage(Message);

        public ErrorMessage ExtraErrorMessage { get; }
    }
}
