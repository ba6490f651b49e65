using System.Collections.Generic;
using System.Linq;

namespace Shared.Client.Logic.Components.Ui.Types
{
    /// <summary>
    /// Standard class to hold an error message 
    /// </summary>
    public class ErrorMessage
    {
        /// <summary>
        /// The default is an empty message, which HasError treats as no error.
        /// </summary>
        public ErrorMessage(string message = "")
        {
            Message = message;
        }

        public string Message { get; }

        /// <summary>
        /// Check whether ErrorMessage has contents. Null safe.
        /// </summary>
        /// <param name="errorMessage"></param>
        /// <returns>true if not empty null, else false</returns>
        public static bool HasError(ErrorMessage errorMessage)
        {
            return !string.IsNullOrEmpty(errorMessage?.Message);
        }

        /// <summary>
        /// Create list of messages, filtering out all the ones that are missing.
        /// </summary>
        /// <param name="errorMessages"></param>
        /// <returns></returns>
        public static List<ErrorMessage> CreateErrorMessagesList(params ErrorMessage[] errorMessages)
        {
            return CreateErrorMessagesList(errorMessages.ToList());
        }

        /// <summary>
        /// Create list of messages, filtering out all the ones that are missing.
        /// </summary>
        /// <param name="errors"></param>
        /// <returns></returns>
        public static List<ErrorMessage> CreateErrorMessagesList(List<ErrorMessage> errors)
        {
            // A null list gives null, not an empty list. Null entries and entries with empty text
            // are dropped.
            return errors?.Where(HasError).ToList();
        }

        public override string ToString()
        {
            // A null message prints as "".
            return string.IsNullOrEmpty(Message) ? "" : Message;
        }
    }
}
