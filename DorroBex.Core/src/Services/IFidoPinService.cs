/*
 * Asynchronous PIN operations addressed by device path; PINs travel as SecurePin, and results come
 * back as FidoResult, with the retry count as an int.
 */
using DorroBex.Core.Results;
using DorroBex.Native.Security;

namespace DorroBex.Core.Services;

public interface IFidoPinService
{
    Task<FidoResult> SetPinAsync(string devicePath, SecurePin newPin, CancellationToken ct = default);
    Task<FidoResult> ChangePinAsync(
        string devicePath, SecurePin currentPin, SecurePin newPin, CancellationToken ct = default);
    Task<FidoResult<int>> GetRetryCountAsync(string devicePath, CancellationToken ct = default);
}
