/*
 * IOException for native connect failures, and for sending or reading on a lost socket.
 */
using System.IO;

namespace Shared.Openssl.Exceptions
{
    public class OpenSslConnectException : IOException
    {
        public OpenSslConnectException(string message) : base(message)
        {
        }
    }
}
