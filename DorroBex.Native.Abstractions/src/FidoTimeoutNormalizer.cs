using DorroBex.Native.Interop;

namespace DorroBex.Native;

public static class FidoTimeoutNormalizer
{
    /// <summary>
    /// libfido2's transport and CBOR receive failures (-1 to -4) become 58, so the user sees the
    /// touch-timeout message.
    /// </summary>
    public static int NormalizePinAuthTimeout(int rc)
    {
        // -4..-1: transport / CBOR receive errors -> 58: action timeout
        if (rc is >= FidoConstants.FIDO_ERR_RX_INVALID_CBOR and <= FidoConstants.FIDO_ERR_TX)
            return FidoConstants.FIDO_ERR_ACTION_TIMEOUT;
        return rc;
    }

    /// <summary>
    /// For reset, a missing device (FIDO_ERR_NOTFOUND) is also reported as a touch timeout.
    /// </summary>
    public static int NormalizeResetPresenceTimeout(int rc)
    {
        // not found
        if (rc == FidoConstants.FIDO_ERR_NOTFOUND)
            return FidoConstants.FIDO_ERR_ACTION_TIMEOUT;
        if (rc is >= FidoConstants.FIDO_ERR_RX_INVALID_CBOR and <= FidoConstants.FIDO_ERR_TX)
            return FidoConstants.FIDO_ERR_ACTION_TIMEOUT;
        return NormalizePinAuthTimeout(rc);
    }
}
