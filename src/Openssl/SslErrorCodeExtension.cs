/*
 * Maps a native TLS connect error code to the exception OpenSslSocket throws when no handle was
 * returned.
 */
using Shared.Client.Resources;
using Shared.Openssl.Exceptions;

namespace Shared.Openssl
{
    internal static class SslErrorCodeExtension
    {
        public static System.Exception ToException(this SslErrorCode errorCode)
        {
            switch (errorCode)
            {
                // Client and CA certificate failures share one localized exception. The hostname
                // exception derives from it, so catching CertificateInvalidException covers all
                // three.
                case SslErrorCode.ERR_CONNECT_CLIENT_CERT_ERROR:
                case SslErrorCode.ERR_CONNECT_CA_CERT_ERROR:
                    return new CertificateInvalidException(I18NHelper.Localize("Exception.InvalidCert"));
                case SslErrorCode.ERR_CONNECT_NAME_ERROR:
                    return new CertificateHostnameNotMatchedException();
                default:
                    return new OpenSslConnectException(I18NHelper.Localize("Exception.ConnectionFail"));
            }
        }
    }
}
