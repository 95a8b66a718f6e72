namespace DorroBex.Native;

/// <summary>
/// Parameters for a CTAP2 GetAssertion operation.
/// </summary>
public sealed record AssertionRequest(
    string RpId,
    byte[] ClientDataHash,
    bool UserPresence,
    int TimeoutMs);
