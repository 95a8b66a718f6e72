namespace DorroBex.Native.Interop
{
    /// <summary>
    /// FIDO2 status codes and constants.
    /// </summary>
    public static class FidoConstants
    {
        public const int FIDO_OK = 0x00;
        public const int FIDO_ERR_TX = -1;
        public const int FIDO_ERR_RX = -2;
        public const int FIDO_ERR_RX_NOT_CBOR = -3;
        public const int FIDO_ERR_RX_INVALID_CBOR = -4;
        public const int FIDO_ERR_INVALID_PARAM = -5;
        public const int FIDO_ERR_MISSING_PARAM = 0x06;
        public const int FIDO_ERR_USER_PRESENCE_REQUIRED = -8;
        public const int FIDO_ERR_INTERNAL = -9;
        public const int FIDO_ERR_CBOR_UNEXPECTED_TYPE = 0x11;
        public const int FIDO_ERR_INVALID_CBOR = 0x12;
        public const int FIDO_ERR_MISSING_PARAMETER = 0x14;
        public const int FIDO_ERR_LIMIT_EXCEEDED = 0x15;
        public const int FIDO_ERR_UNSUPPORTED_EXTENSION = 0x16;
        public const int FIDO_ERR_CREDENTIAL_EXCLUDED = 0x19;
        public const int FIDO_ERR_PROCESSING = 0x21;
        public const int FIDO_ERR_INVALID_CREDENTIAL = 0x22;
        public const int FIDO_ERR_USER_ACTION_PENDING = 0x23;
        public const int FIDO_ERR_OPERATION_PENDING = 0x24;
        public const int FIDO_ERR_NO_OPERATIONS = 0x25;
        public const int FIDO_ERR_UNSUPPORTED_ALGORITHM = 0x26;
        public const int FIDO_ERR_OPERATION_DENIED = 0x27;
        public const int FIDO_ERR_KEY_STORE_FULL = 0x28;
        public const int FIDO_ERR_NOT_BUSY = 0x29;
        public const int FIDO_ERR_NO_OPERATION_PENDING = 0x2a;
        public const int FIDO_ERR_UNSUPPORTED_OPTION = 0x2b;
        public const int FIDO_ERR_INVALID_OPTION = 0x2c;
        public const int FIDO_ERR_KEEPALIVE_CANCEL = 0x2d;
        public const int FIDO_ERR_NO_CREDENTIALS = 0x2e;
        public const int FIDO_ERR_USER_ACTION_TIMEOUT = 0x2f;
        public const int FIDO_ERR_NOT_ALLOWED = 0x30;
        public const int FIDO_ERR_PIN_INVALID = 0x31;
        public const int FIDO_ERR_PIN_BLOCKED = 0x32;
        public const int FIDO_ERR_PIN_AUTH_INVALID = 0x33;
        public const int FIDO_ERR_PIN_AUTH_BLOCKED = 0x34;
        public const int FIDO_ERR_PIN_NOT_SET = 0x35;
        public const int FIDO_ERR_PIN_REQUIRED = 0x36;
        public const int FIDO_ERR_PIN_POLICY_VIOLATION = 0x37;
        public const int FIDO_ERR_PIN_TOKEN_EXPIRED = 0x38;
        public const int FIDO_ERR_REQUEST_TOO_LARGE = 0x39;
        public const int FIDO_ERR_ACTION_TIMEOUT = 0x3a;
        public const int FIDO_ERR_UP_REQUIRED = 0x3b;
        public const int FIDO_ERR_UV_BLOCKED = 0x3c;
        public const int FIDO_ERR_UV_INVALID = 0x3f;
        /// <summary>
        /// libfido2's own codes (fido/err.h) are negative, so they never clash with the CTAP2
        /// statuses above. FIDO_ERR_ERR is not one of them and shares -1 with FIDO_ERR_TX.
        /// </summary>
        public const int FIDO_ERR_ERR = -1;
        public const int FIDO_ERR_NOTFOUND = -10;
        /// <summary>
        /// Debug flag for fido_init, not a status, so never compare results against it.
        /// </summary>
        public const int FIDO_DEBUG = 0x01;

        // UV mode modifiers (OR'd with modality for MakeCredential/GetAssert)
        public const ulong FIDO_UV_MODE_FP = 0x02;
        public const ulong FIDO_UV_MODE_VOICE = 0x08;
        public const ulong FIDO_UV_MODE_FACE = 0x10;
        public const ulong FIDO_UV_MODE_EYE = 0x40;
        public const ulong FIDO_UV_MODE_HAND = 0x100;
        /// <summary>
        /// 0x02 + 0x08 + 0x10 + 0x40 + 0x100 = 0x15A; keep this sum in step with the modality list.
        /// </summary>
        public const ulong FIDO_UV_MODE_BIOMETRIC = 0x15A; // FP | VOICE | FACE | EYE | HAND

        // FIDO option values (tristate)
        public const int FIDO_OPT_OMIT = 0;
        public const int FIDO_OPT_FALSE = 1;
        public const int FIDO_OPT_TRUE = 2;

        // COSE algorithm identifier for ES256 (P-256 ECDSA with SHA-256)
        public const int COSE_ES256 = -7;

        // Extensions bitfield for credentialEx extension
        public const int FIDO_EXT_HMAC_SECRET = 0x01;
        /// <summary>
        /// Extension bits combine with OR: 0x01 | 0x02 = 0x03 requests both.
        /// </summary>
        public const int FIDO_EXT_CRED_PROTECT = 0x02;
        /// <summary>
        /// A credProtect policy value, not an extension bit; it only shares 0x01 with
        /// FIDO_EXT_HMAC_SECRET.
        /// </summary>
        public const int FIDO_CRED_PROT_UV_OPTIONAL = 0x01;

        // Maximum devices for array allocation
        public const int FIDO_MAX_DEVICES = 64;
    }
}
