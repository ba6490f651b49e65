/*
 * Certificate error with a fixed message for a native hostname-mismatch result.
 */
namespace Shared.Openssl.Exceptions
{
    public class CertificateHostnameNotMatchedException : CertificateInvalidException
    {
        public CertificateHostnameNotMatchedException() : base("Hostname doesn't match the server's certificate.")
        {
        }
    }
}
