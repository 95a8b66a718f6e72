/*
 * Sets or changes a device PIN and reads its PIN retry counter, each call opening its own session
 * on a thread-pool thread with an unbounded open timeout. Outcomes come back as FidoResult: a
 * nonzero native return code, a FidoException's native code or any other exception becomes a
 * failure instead of propagating. The token only stops work that has not started; it is not passed
 * into the device operations.
 */
using Microsoft.Extensions.Logging;
using DorroBex.Core.Results;
using DorroBex.Native;
using DorroBex.Native.Interop;
using DorroBex.Native.Security;

namespace DorroBex.Core.Services;

/// <summary>
/// IFidoPinService 的實作。使用 fido_dev_set_pin（設定與更改）/ fido_dev_get_retry_count。
/// 所有操作都在 MTA 背景執行緒執行。
/// </summary>
public sealed class FidoPinService : IFidoPinService
{
    private readonly ILogger<FidoPinService> _logger;
    private readonly IFidoDeviceSessionFactory _sessionFactory;

    public FidoPinService(
        ILogger<FidoPinService> logger,
        IFidoDeviceSessionFactory sessionFactory)
    {
        _logger = logger;
        _sessionFactory = sessionFactory;
    }

    public async Task<FidoResult> SetPinAsync(string devicePath, SecurePin newPin,
        CancellationToken ct = default)
    {
        // Once DoSetOrChangePin starts, the PIN operation runs to completion regardless of the
        // token.
        return await Task.Run(() => DoSetOrChangePin(devicePath, newPin, null), ct);
    }

    public async Task<FidoResult> ChangePinAsync(string devicePath,
        SecurePin currentPin, SecurePin newPin, CancellationToken ct = default)
    {
        // A non-null current PIN is what makes the shared worker perform a change instead of a
        // first-time set.
        return await Task.Run(() => DoSetOrChangePin(devicePath, newPin, currentPin), ct);
    }

    public async Task<FidoResult<int>> GetRetryCountAsync(string devicePath,
        CancellationToken ct = default)
    {
        return await Task.Run(() => DoGetRetryCount(devicePath), ct);
    }

    private FidoResult DoSetOrChangePin(string path, SecurePin newPin, SecurePin? oldPin)
    {
        string op = oldPin is null ? "SetPin" : "ChangePin";
        IFidoDeviceSession? session = null;
        try
        {
            session = _sessionFactory.Open(path, Timeout.Infinite);

            // oldPin null asks the device to set a PIN; otherwise it is changed from oldPin to
            // newPin.
            int rc = session.SetPin(newPin, oldPin);
            if (rc == FidoConstants.FIDO_OK)
            {
                _logger.LogInformation("PIN 操作成功（{Op}）裝置 {Path}", op, path);
                return FidoResult.Ok();
            }

            _logger.LogWarning("fido_dev_set_pin 回傳 {Code} 裝置 {Path}", rc, path);
            return FidoResult.Fail(rc);
        }
        catch (FidoException ex)
        {
            _logger.LogError(ex, "PIN 操作（native）失敗，裝置 {Path}", path);
            return FidoResult.Fail(ex.NativeCode);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "PIN 操作發生例外，裝置 {Path}", path);
            return FidoResult.Fail(ex);
        }
        finally
        {
            // Dispose errors are swallowed so they cannot replace the result already being
            // returned from the try or catch blocks.
            try { session?.Dispose(); }
            catch (Exception) { }
        }
    }

    private FidoResult<int> DoGetRetryCount(string path)
    {
        try
        {
            using var session = _sessionFactory.Open(path, Timeout.Infinite);
            // retryCount is only read when rc is FIDO_OK; otherwise the code itself is returned as
            // the failure.
            int rc = session.GetRetryCount(out int retryCount);
            if (rc == FidoConstants.FIDO_OK)
                return FidoResult<int>.Ok(retryCount);

            _logger.LogWarning("fido_dev_get_retry_count 回傳 {Code} 裝置 {Path}", rc, path);
            return FidoResult<int>.Fail(rc);
        }
        catch (FidoException ex)
        {
            _logger.LogError(ex, "GetRetryCount（native）失敗，裝置 {Path}", path);
            return FidoResult<int>.Fail(ex.NativeCode);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "GetRetryCount 發生例外，裝置 {Path}", path);
            return FidoResult<int>.Fail(ex);
        }
    }
}
