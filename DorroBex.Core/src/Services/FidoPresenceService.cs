/*
 * Confirms a user is present at a key, optionally gating on the CYDENIX marker first. DoVerify
 * opens one session and registers the token to call CancelPending on it; when the policy is
 * enforced it inspects the marker with touch allowed and stores the verdict in the shared
 * CydenixKeyRegistry, which the device service reads when listing. A marker check that itself
 * needed a touch counts as the presence proof; otherwise a separate WaitForTouch follows.
 * Cancellation surfaces as OperationCanceledException, while other failures become a failed
 * UnlockOutcome.
 */
using Microsoft.Extensions.Logging;
using DorroBex.Core.Results;
using DorroBex.Core.Cydenix;
using DorroBex.Native;
using DorroBex.Native.Interop;

namespace DorroBex.Core.Services;

/// <summary>
/// <see cref="IFidoPresenceService"/> 的實作。
///
/// <para>流程：</para>
/// <list type="number">
///   <item>開啟裝置 session</item>
///   <item>（強制時）檢查 CYDENIX key 標記</item>
///   <item>等待使用者觸碰</item>
///   <item>以 CancellationToken 觸發時中止等待</item>
///   <item>回傳成功（已觸碰）或失敗（逾時 / 取消）結果</item>
/// </list>
/// </summary>
public sealed class FidoPresenceService : IFidoPresenceService
{
    private readonly ILogger<FidoPresenceService> _logger;
    private readonly IFidoDeviceSessionFactory _sessionFactory;
    private readonly CydenixResetPolicy _policy;

    public FidoPresenceService(
        ILogger<FidoPresenceService> logger,
        IFidoDeviceSessionFactory sessionFactory)
        : this(logger, sessionFactory, CydenixResetPolicy.Default)
    {
    }

    public FidoPresenceService(
        ILogger<FidoPresenceService> logger,
        IFidoDeviceSessionFactory sessionFactory,
        CydenixResetPolicy policy)
    {
        _logger = logger;
        _sessionFactory = sessionFactory;
        _policy = policy;
    }

    /// <summary>
    /// 等待使用者觸碰 FIDO 金鑰。
    /// 在背景 MTA 執行緒執行，支援取消。
    /// </summary>
    /// <param name="devicePath">裝置路徑（來自 FidoDeviceInfo.Path）。</param>
    /// <param name="timeoutMs">
    ///   逾時時間（毫秒）。預設 30000。
    /// </param>
    /// <param name="ct">CancellationToken。觸發後中止等待。</param>
    public async Task<UnlockOutcome> VerifyTouchAsync(
        string devicePath,
        int timeoutMs = 30000,
        CancellationToken ct = default)
    {
        // The token also ends an in-progress wait through the registration made in DoVerify.
        return await Task.Run(() => DoVerify(devicePath, timeoutMs, ct), ct);
    }

    private UnlockOutcome DoVerify(string path, int timeoutMs, CancellationToken ct)
    {
        _logger.LogInformation("等待使用者觸碰裝置：{Path}（CYDENIX key 標記強制={Enforced}）", path, _policy.Enforced);

        try
        {
            // Checked before opening, so a token already cancelled on entry never opens the
            // device.
            ct.ThrowIfCancellationRequested();

            IFidoDeviceSession session = _sessionFactory.Open(path, Timeout.Infinite);

            // Usings unwind inner first, so the cancel registration is disposed before the
            // session.
            using (session)
            using (ct.Register(() =>
            {
                try { session.CancelPending(); }
                catch { /* 取消程序若因 handle 已釋放而失敗無所謂 */ }
            }))
            {
                // ── 閘層：只有 CYDENIX key 才能通過 ────
                if (_policy.Enforced)
                {
                    CydenixCardStatus st;
                    try
                    {
                        // Passing true lets Inspect wait for a touch when the marker needs one,
                        // unlike the device service's silent check.
                        st = new CydenixCard(session).Inspect(_policy.TrustedKeys, true, ct);
                    }
                    catch (CydenixResetException ex) when (ex.Error == CydenixResetError.Cancelled)
                    {
                        // A cancelled inspection becomes the same OperationCanceledException as
                        // any other cancellation and is rethrown below.
                        throw new OperationCanceledException(ct);
                    }
                    catch (CydenixResetException ex)
                    {
                        _logger.LogWarning(ex, "讀取 CYDENIX key 標記失敗，Path={Path}", path);
                        // A NativeCode of 0 is replaced by FIDO_ERR_INTERNAL, so a failure never
                        // carries 0, which is FIDO_OK.
                        return new UnlockOutcome(FidoResult.Fail(ex.NativeCode != 0 ? ex.NativeCode : FidoConstants.FIDO_ERR_INTERNAL), false);
                    }

                    // null counts as a rejection as well as false.
                    if (st.MarkerValid != true)
                    {
                        CydenixKeyRegistry.Set(path, CydenixKeyStatus.NotCydenixKey);   // 下次列舉時篩掉
                        _logger.LogWarning("不是 CYDENIX key（A={A} M={M} valid={Valid}），拒絕使用：{Path}", st.CountA, st.CountM, st.MarkerValid, path);
                        // The result is Ok and the second value true marks the rejection, so the
                        // flag, not the result, tells a refused key from a success.
                        return new UnlockOutcome(FidoResult.Ok(), true);
                    }
                    // Replaces any earlier NeedsTouch entry, so later enumerations list the device
                    // as checked.
                    CydenixKeyRegistry.Set(path, CydenixKeyStatus.Verified);          // CYDENIX key 已辨識
                    // 標記檢查已含觸碰 → 直接視為驗證成功，不需再次觸碰。
                    if (st.NeededTouch)
                    {
                        _logger.LogInformation("CYDENIX key 標記驗證成功（含觸碰）：{Path}", path);
                        return new UnlockOutcome(FidoResult.Ok(), false);
                    }
                    // 靜默標記：fall through，回傳前要求觸碰
                }

                // Reached when enforcement is off or the marker was read without a touch;
                // timeoutMs bounds the wait and the token can end it early.
                int rc = session.WaitForTouch(timeoutMs, ct);

                if (rc == FidoConstants.FIDO_OK)
                {
                    _logger.LogInformation("觸碰驗證成功：{Path}", path);
                    return new UnlockOutcome(FidoResult.Ok(), false);
                }

                _logger.LogWarning("觸碰驗證失敗，rc={Rc}，Path={Path}", rc, path);
                // A nonzero code, such as from a timeout, is returned as a failure with no
                // rejection flag.
                return new UnlockOutcome(FidoResult.Fail(rc), false);
            }
        }
        catch (OperationCanceledException)
        {
            // Rethrown so the general catch below does not turn cancellation into a failed
            // outcome.
            throw;
        }
        catch (FidoException ex)
        {
            _logger.LogError(ex, "觸碰驗證 native 失敗，Path={Path}", path);
            return new UnlockOutcome(FidoResult.Fail(ex.NativeCode), false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "觸碰驗證例外，Path={Path}", path);
            return new UnlockOutcome(FidoResult.Fail(ex), false);
        }
    }
}
