using System;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// The gateway could not validate the device claims.
    /// </summary>
    public class UntrustedClaimsTokenInvalidException : Exception
    {
        public UntrustedClaimsTokenInvalidException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
