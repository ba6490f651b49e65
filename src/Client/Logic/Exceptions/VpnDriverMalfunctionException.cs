using System;

namespace Shared.Client.Logic.Exceptions
{
    /// <summary>
    /// The VPN driver failed a request; the session cannot go on with it.
    /// </summary>
    public class VpnDriverMalfunctionException : Exception
    {
        public VpnDriverMalfunctionException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
