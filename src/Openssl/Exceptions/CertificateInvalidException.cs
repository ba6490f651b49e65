/*
 * IOException for a certificate failure; the hostname mismatch error derives from it.
 */
using System.IO;

namespace Shared.Openssl.Exceptions
{
    public class CertificateInvalidException : IOException
    {
        public CertificateInvalidException(string message) : base(message)
        {
        }
    }
}
