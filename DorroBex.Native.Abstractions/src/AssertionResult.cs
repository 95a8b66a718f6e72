/*
 * Immutable record holding one assertion's credential id, user id, DER signature and raw
 * authenticator data.
 */
namespace DorroBex.Native;

public sealed record AssertionResult(
    byte[] CredentialId,
    byte[] UserId,
    byte[] SignatureDer,
    byte[] AuthDataRaw);
