namespace Shared.FIDO2
{
    /// <summary>
    /// Security key error codes as returned by the native FIDO2 shim (libfido2/CTAP2 values);
    /// PIN_INVALID and USER_CANCELLED are the shim's own codes.
    /// </summary>
    public enum FIDO2ErrorCode
    {
        NO_ERROR = 0,
        FIDO_ERR_TX = -1,
        FIDO_ERR_RX = -2,
        PIN_INVALID = -100,
        USER_CANCELLED = -101,
        FIDO_ERR_INVALID_CREDENTIAL = 0x22,
        FIDO_ERR_OPERATION_DENIED = 0x27,
        FIDO_ERR_NO_CREDENTIALS = 0x2E,
        FIDO_ERR_USER_ACTION_TIMEOUT = 0x2F,
        FIDO_ERR_NOT_ALLOWED = 0x30,
        FIDO_ERR_PIN_INVALID = 0x31,
        FIDO_ERR_PIN_BLOCKED = 0x32,
        FIDO_ERR_PIN_AUTH_INVALID = 0x33,
        FIDO_ERR_PIN_AUTH_BLOCKED = 0x34,
        FIDO_ERR_PIN_REQUIRED = 0x36,
        FIDO_ERR_ACTION_TIMEOUT = 0x3A
    }
}
