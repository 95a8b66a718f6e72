/*
 * Turns a raw int status into readable text for diagnostics. Name covers zero, the positive CTAP2
 * status bytes and libfido2's negative codes in one switch. Any other value falls to a placeholder
 * rather than an exception: 64 gives "UNKNOWN_STATUS(0x40)". Format builds on Name, writing the
 * number in front of the label. A non-negative code is shown in hex padded to at least two digits,
 * then decimal, then the name, so 6 becomes "0x06 (6) FIDO_ERR_MISSING_PARAM".
 */
namespace DorroBex.Native.Diagnostics;

/// <summary>
/// Holds no state, so both methods can be called from any thread and in any order. Format never
/// gives a negative number a hex prefix: -2 becomes "-2 (FIDO_ERR_RX)". Name alone still uses the
/// hex placeholder for an unknown negative code.
/// </summary>
public static class CtapStatusNames
{
    /// <summary>
    /// Names cover both libfido2's own codes (negative, as in fido/err.h) and CTAP2 status bytes.
    /// Unknown codes return a hex placeholder.
    /// </summary>
    public static string Name(int code) => code switch
    {
        0 => "FIDO_OK / CTAP2_OK",
        6 => "FIDO_ERR_MISSING_PARAM",

        17 => "CTAP2_ERR_CBOR_UNEXPECTED_TYPE",
        18 => "CTAP2_ERR_INVALID_CBOR",
        20 => "CTAP2_ERR_MISSING_PARAMETER",
        21 => "CTAP2_ERR_LIMIT_EXCEEDED",
        22 => "CTAP2_ERR_UNSUPPORTED_EXTENSION",
        25 => "CTAP2_ERR_CREDENTIAL_EXCLUDED",
        33 => "CTAP2_ERR_PROCESSING",
        34 => "CTAP2_ERR_INVALID_CREDENTIAL",
        35 => "CTAP2_ERR_USER_ACTION_PENDING",
        36 => "CTAP2_ERR_OPERATION_PENDING",
        37 => "CTAP2_ERR_NO_OPERATIONS",
        38 => "CTAP2_ERR_UNSUPPORTED_ALGORITHM",
        39 => "CTAP2_ERR_OPERATION_DENIED",
        40 => "CTAP2_ERR_KEY_STORE_FULL",
        41 => "CTAP2_ERR_NOT_BUSY",
        42 => "CTAP2_ERR_NO_OPERATION_PENDING",
        43 => "CTAP2_ERR_UNSUPPORTED_OPTION",
        44 => "CTAP2_ERR_INVALID_OPTION",
        45 => "CTAP2_ERR_KEEPALIVE_CANCEL",
        46 => "CTAP2_ERR_NO_CREDENTIALS",
        47 => "CTAP2_ERR_USER_ACTION_TIMEOUT",
        48 => "CTAP2_ERR_NOT_ALLOWED",
        49 => "CTAP2_ERR_PIN_INVALID",
        50 => "CTAP2_ERR_PIN_BLOCKED",
        51 => "CTAP2_ERR_PIN_AUTH_INVALID",
        52 => "CTAP2_ERR_PIN_AUTH_BLOCKED",
        53 => "CTAP2_ERR_PIN_NOT_SET",
        54 => "CTAP2_ERR_PIN_REQUIRED",
        55 => "CTAP2_ERR_PIN_POLICY_VIOLATION",
        56 => "CTAP2_ERR_PIN_TOKEN_EXPIRED",
        57 => "CTAP2_ERR_REQUEST_TOO_LARGE",
        58 => "CTAP2_ERR_ACTION_TIMEOUT",
        59 => "CTAP2_ERR_UP_REQUIRED",
        60 => "CTAP2_ERR_UV_BLOCKED",
        63 => "CTAP2_ERR_UV_INVALID",

        -1 => "FIDO_ERR_TX",
        -2 => "FIDO_ERR_RX",
        -3 => "FIDO_ERR_RX_NOT_CBOR",
        -4 => "FIDO_ERR_RX_INVALID_CBOR",
        -5 => "FIDO_ERR_INVALID_PARAM",
        -6 => "FIDO_ERR_INVALID_SIG",
        -7 => "FIDO_ERR_INVALID_ARGUMENT",
        -8 => "FIDO_ERR_USER_PRESENCE_REQUIRED",
        -9 => "FIDO_ERR_INTERNAL",
        -10 => "FIDO_ERR_NOTFOUND",
        -11 => "FIDO_ERR_COMPRESS",
        _ => $"UNKNOWN_STATUS(0x{code:X2})"
    };

    /// <summary>
    /// Negative codes stay in decimal, e.g. "-10 (FIDO_ERR_NOTFOUND)". Others show hex, decimal and
    /// name, e.g. "0x31 (49) CTAP2_ERR_PIN_INVALID".
    /// </summary>
    public static string Format(int code) =>
        code < 0 ? $"{code} ({Name(code)})" : $"0x{code:X2} ({code}) {Name(code)}";
}
