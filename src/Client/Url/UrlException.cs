using System;

namespace Shared.Client.Url
{
    /// <summary>
    /// A controller address or profile link that cannot be used. It is a FormatException, so
    /// code that skips malformed stored data skips it too.
    /// </summary>
    public class UrlException : FormatException
    {
        /// <summary>
        /// Text for the user; Message carries the details for the log.
        /// </summary>
        public string UserFriendlyError { get; }

        public UrlException(string message, string userFriendlyError) : base(message)
        {
            UserFriendlyError = userFriendlyError;
        }
    }
}
