namespace DorroBex.Native;

/// <summary>
/// Parameters for a CTAP2 MakeCredential operation.
/// </summary>
public sealed record MakeCredentialRequest(
    string RpId,
    string RpName,
    byte[] UserId,
    string UserName,
    byte[] ClientDataHash,
    bool ResidentKey,
    bool HmacSecret,
    int CredProtect,
    int TimeoutMs);
