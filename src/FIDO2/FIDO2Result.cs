/*
 * Holds the outcome of a FIDO2 wrapper call: a result string plus a FIDO2Error whose helpers sort
 * the error code into categories a caller can act on. These are an invalid key, a PIN that is
 * needed, a PIN that is rejected or blocked, or a transient failure worth retrying.
 */
namespace Shared.FIDO2
{
    public struct FIDO2Error
    {
        public FIDO2ErrorCode error_code { get; set; }

        public bool IsInvalidKey()
        {
            // True for the credential errors and for not-allowed; every code not listed here gives
            // false.
            return error_code == FIDO2ErrorCode.FIDO_ERR_INVALID_CREDENTIAL ||
                   error_code == FIDO2ErrorCode.FIDO_ERR_NO_CREDENTIALS ||
                   error_code == FIDO2ErrorCode.FIDO_ERR_NOT_ALLOWED;
        }

        public bool IsPinRequired()
        {
            return error_code == FIDO2ErrorCode.FIDO_ERR_PIN_REQUIRED;
        }

        public bool IsPinInvalid()
        {
            return error_code == FIDO2ErrorCode.PIN_INVALID ||
                error_code == FIDO2ErrorCode.FIDO_ERR_PIN_INVALID ||
                error_code == FIDO2ErrorCode.FIDO_ERR_PIN_BLOCKED ||
                error_code == FIDO2ErrorCode.FIDO_ERR_PIN_AUTH_INVALID ||
                error_code == FIDO2ErrorCode.FIDO_ERR_PIN_AUTH_BLOCKED;
        }

        /// <summary>
        /// Transmit, receive, denied-operation and timeout errors count as retryable; how often to
        /// retry is left to the caller.
        /// </summary>
        public bool ShouldRetry()
        {
            return error_code == FIDO2ErrorCode.FIDO_ERR_TX ||
                   error_code == FIDO2ErrorCode.FIDO_ERR_RX ||
                   error_code == FIDO2ErrorCode.FIDO_ERR_OPERATION_DENIED ||
                   error_code == FIDO2ErrorCode.FIDO_ERR_USER_ACTION_TIMEOUT ||
                   error_code == FIDO2ErrorCode.FIDO_ERR_ACTION_TIMEOUT;
        }
    }
    public class FIDO2Result
    {
        public string Result { get; }
        public FIDO2Error ErrorCode { get; }

        public FIDO2Result(string result, FIDO2Error errorCode)
        {
            Result = result;
            ErrorCode = errorCode;
        }
    }
}
