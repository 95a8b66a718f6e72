namespace DorroBex.Native;

public static class FidoTimeoutNormalizer
{
    /// <summary>
    /// Transport and CBOR receive failures (1 to 4) become 58, so the user sees the touch-timeout
    /// message.
    /// </summary>
    public static int NormalizePinAuthTimeout(int rc)
    {
        // 1..4: transport / CBOR receive errors -> 58: action timeout
        if (rc is >= 1 and <= 4)
            return 58;
        return rc;
    }

    /// <summary>
    /// For reset, a missing device (-2) is also reported as a touch timeout.
    /// </summary>
    public static int NormalizeResetPresenceTimeout(int rc)
    {
        // -2: not found
        if (rc == -2)
            return 58;
        if (rc is >= 1 and <= 4)
            return 58;
        return NormalizePinAuthTimeout(rc);
    }
}
