namespace DorroBex.Native;

/// <summary>Raw output of a successful MakeCredential.</summary>
public sealed record MakeCredentialResult(
    byte[] CredentialId,
    byte[] PublicKeyXy,
    byte[] AuthDataRaw);
