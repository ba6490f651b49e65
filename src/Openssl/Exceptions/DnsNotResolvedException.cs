/*
 * IOException thrown by OpenSslSocket.Connect when no address is found.
 */
using System.IO;

namespace Shared.Openssl.Exceptions
{
    public class DnsNotResolvedException : IOException
    {
        public DnsNotResolvedException(string message) : base(message)
        {
        }
    }
}
