using System;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// The claims token expired or was revoked; a new one is needed.
    /// </summary>
    public class NewClaimsTokenRequiredException : Exception
    {
        public NewClaimsTokenRequiredException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
