using System;

namespace Shared.Base.Exceptions
{
    /// <summary>
    /// An operation on a remote party failed for a reason the caller cannot fix by itself.
    /// </summary>
    public class OperationFailedException : Exception
    {
        public OperationFailedException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
