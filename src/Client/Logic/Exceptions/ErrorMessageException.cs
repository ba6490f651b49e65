using System;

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
    }
}
