/*
 * Contract for one open FIDO device: capability flags, CBOR info, PIN setup and retry counts,
 * PIN-protected credential management, reset, touch waits, credential creation and assertion.
 * Except for GetCborInfo and CancelPending, the operations report an int status code, either
 * returned directly or as the Rc of a tuple. Results come back through out parameters or tuple
 * rows. Each PIN-taking operation receives a SecurePin.
 */
using DorroBex.Native.Security;

namespace DorroBex.Native;

public interface IFidoDeviceSession : IDisposable
{
    bool IsFido2 { get; }
    bool IsWinHello { get; }
    bool SupportsCredman { get; }
    bool SupportsPin { get; }
    bool HasPin { get; }
    bool SupportsUv { get; }

    CborInfo GetCborInfo();

    int SetPin(SecurePin newPin, SecurePin? oldPin);
    int GetRetryCount(out int retries);

    int GetCredmanMetadata(SecurePin pin, out long existing, out long remaining);
    (int Rc, List<(string RpId, string? RpName)> Rows) EnumerateRps(SecurePin pin);
    (int Rc, List<RkData> Rows) EnumerateRks(string rpId, SecurePin pin);
    int DeleteCredential(byte[] credentialId, SecurePin pin);
    int RenameCredential(byte[] credentialId, byte[] userId, string userName, string newDisplayName, SecurePin pin);
    /// <summary>
    /// Reset takes an explicit timeout and an optional cancellation token, as do WaitForTouch,
    /// MakeCredential and GetAssertion.
    /// </summary>
    int Reset(int timeoutMs, CancellationToken ct = default);

    void CancelPending();
    int WaitForTouch(int timeoutMs, CancellationToken ct = default);

    int MakeCredential(MakeCredentialRequest request, out MakeCredentialResult result, CancellationToken ct = default);
    int GetAssertion(AssertionRequest request, out IReadOnlyList<AssertionResult> results, CancellationToken ct = default);
}
