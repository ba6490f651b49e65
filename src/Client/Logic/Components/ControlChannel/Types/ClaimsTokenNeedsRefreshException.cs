using System;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// The gateway did not accept the claims token; refreshing it may be enough.
    /// </summary>
    public class ClaimsTokenNeedsRefreshException : Exception
    {
        public ClaimsTokenNeedsRefreshException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
