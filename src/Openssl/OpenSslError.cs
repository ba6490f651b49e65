/*
 * Holds the error code returned by the native connect call and maps it to a fixed English
 * description on demand.
 */
namespace Shared.Openssl
{
    public struct OpenSslError
    {
        public SslErrorCode error_code { get; set; }

        /// <summary>
        /// The text is recomputed from error_code on each read, so changing the code changes the
        /// text.
        /// </summary>
        public string error_text => GetErrorDescription();

        private string GetErrorDescription()
        {
            switch (error_code)
            {
                case SslErrorCode.NO_ERROR:
                    return "No error";
                case SslErrorCode.ERR_CONNECT_GENERIC_ERROR:
                    return "Generic error";
                case SslErrorCode.ERR_CONNECT_DECODE_ERROR:
                    return "Failed to decode CA/client certificate";
                case SslErrorCode.ERR_CONNECT_SSL_ERROR:
                    return "Generic TLS error";
                case SslErrorCode.ERR_CONNECT_CLIENT_CERT_ERROR:
                    return "Failed to verify client certificate";
                case SslErrorCode.ERR_CONNECT_CA_CERT_ERROR:
                    return "Failed to verify CA certificate";
                case SslErrorCode.ERR_CONNECT_NAME_ERROR:
                    return "Certificate hostname/IP mismatch";
                case SslErrorCode.ERR_CONNECT_TIMEOUT_ERROR:
                    return "Timeout";
                // The SPA error reports the same text as the generic error, so the text alone
                // cannot tell them apart.
                case SslErrorCode.ERR_CONNECT_SPA_ERROR:
                    return "Generic error";
                default:
                    // Codes not listed fall through here and show the enum's own string form in
                    // parentheses.
                    return $"Unknown error ({error_code})";
            }
        }
    }
}
