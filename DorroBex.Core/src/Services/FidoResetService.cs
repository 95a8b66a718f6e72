/*
 * Performs factory resets of FIDO devices and checks whether a device carries a trusted CYDENIX
 * key marker. When the policy is not enforced, a plain double-touch reset runs: it waits for a
 * touch, then sends the reset command, and each step has a 10 second limit. When the policy is
 * enforced, the policy's reset key drives a CydenixResetter that resets the device and rewrites
 * the marker. If that rewrite fails but can be retried, the open session, resetter and key are
 * handed to a PendingRewrite instead of being released. Outcomes are recorded per device path in
 * CydenixKeyRegistry, and native codes are normalized before they are reported.
 */
using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using DorroBex.Core.Cydenix;
using DorroBex.Core.Results;
using DorroBex.Native;
using DorroBex.Native.Diagnostics;
using DorroBex.Native.Interop;

namespace DorroBex.Core.Services;

public sealed class FidoResetService : IFidoResetService
{
    public const int ResetTouchTimeoutMs = 10_000;
    private readonly ILogger<FidoResetService> _logger;
    private readonly IFidoDeviceSessionFactory _sessionFactory;
    private readonly CydenixResetPolicy _policy;
    /// <summary>
    /// Session-open timeout used only by DoCheck; both reset paths open their sessions with
    /// Timeout.Infinite.
    /// </summary>
    private const int CheckGateTimeoutMs = 3000;

    public FidoResetService(ILogger<FidoResetService> logger, IFidoDeviceSessionFactory sessionFactory)
        : this(logger, sessionFactory, CydenixResetPolicy.Default) { }

    public FidoResetService(ILogger<FidoResetService> logger, IFidoDeviceSessionFactory sessionFactory, CydenixResetPolicy policy)
    {
        _logger = logger;
        _sessionFactory = sessionFactory;
        _policy = policy;
    }

    public async Task<ResetOutcome> ResetDeviceDoubleTouchAsync(string devicePath, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        // Device calls block, so they run on the thread pool. Because the token is also passed to
        // Task.Run, a token already cancelled before the task starts yields a cancelled task and
        // the device is never touched.
        return await Task.Run(() =>
        {
            if (!_policy.Enforced)
                return new ResetOutcome(DoResetDoubleTouch(devicePath, progress, ct));
            return DoCydenixReset(devicePath, progress, ct);
        }, ct);
    }

    public async Task<CydenixKeyCheck> CheckCydenixKeyAsync(string devicePath, CancellationToken ct = default)
    {
        return await Task.Run(() => DoCheck(devicePath, ct), ct);
    }

    /// <summary>
    /// Checks run in this order: policy off gives NotRequired; then no trusted keys, no loadable
    /// reset key, or a reset key whose public point is not trusted gives ResetUnavailable. All of
    /// these return before the device is opened. Only then is the card inspected, and a read
    /// failure or an unsupported mode returns Unknown rather than failing.
    /// </summary>
    private CydenixKeyCheck DoCheck(string path, CancellationToken ct)
    {
        if (!_policy.Enforced)
            return CydenixKeyCheck.NotRequired;
        if (_policy.TrustedKeys.Count == 0)
            return CydenixKeyCheck.ResetUnavailable;
        // The reset key is loaded here only to compare its public half. It is disposed before the
        // session opens.
        using (var key = _policy.LoadResetKey())
        {
            if (key is null)
                return CydenixKeyCheck.ResetUnavailable;
            var pub = CydenixCard.PublicKeyUncompressed(key);
            // Compares bytes of the uncompressed public point against each trusted entry.
            if (!_policy.TrustedKeys.Any(k => k.AsSpan().SequenceEqual(pub)))
                return CydenixKeyCheck.ResetUnavailable;   // 恢復鎖不是身分驗證：key 落在 blob 外視為不可用
        }
        try
        {
            using var session = _sessionFactory.Open(path, CheckGateTimeoutMs);
            var status = new CydenixCard(session).Inspect(_policy.TrustedKeys, false, ct);
            _logger.LogInformation("CYDENIX key 檢查：A={A} M={M} valid={Valid}",
                status.CountA, status.CountM, status.MarkerValid);
            // MarkerValid is compared with true, so both null and false give NotCydenixKey.
            return status.MarkerValid == true ? CydenixKeyCheck.Verified : CydenixKeyCheck.NotCydenixKey;
        }
        catch (CydenixTouchRequiredException)
        {
            // 卡不支援 up=false（真實狀態未知）：不執行任何動作，留到還原時再驗（需觸碰）
            _logger.LogInformation("CYDENIX key 檢查：卡不支援 up=false，留到還原時再驗（需觸碰）");
            return CydenixKeyCheck.Unknown;
        }
        catch (Exception ex) when (ex is CydenixResetException or FidoException)
        {
            _logger.LogWarning(ex, "CYDENIX key 檢查失敗，Path={Path}", path);
            return CydenixKeyCheck.Unknown;
        }
    }

    /// <summary>
    /// The session and reset key are owned by this method and released in finally. The one
    /// exception is when the reset flag is set; that happens only once ownership has passed to a
    /// PendingRewrite.
    /// </summary>
    private ResetOutcome DoCydenixReset(string path, IProgress<string>? progress, CancellationToken ct)
    {
        _logger.LogInformation("還原原廠設定（CYDENIX key 標記）：{Path}", path);
        ECDsa? resetKey = null;
        IFidoDeviceSession? session = null;
        var reset = false;
        try
        {
            resetKey = _policy.LoadResetKey();
            // No open timeout, because the reset waits on user touches. Cancellation reaches the
            // device through RegisterCancel instead.
            session = _sessionFactory.Open(path, Timeout.Infinite);
            // The resetter is bound to sink.Report once, here. A later retry redirects its
            // progress by changing sink.Target.
            var sink = new ProgressSink { Target = progress };   // 可變委派目標：PendingRewrite 重試可換掉
            var resetter = new CydenixResetter(session, sink.Report);
            // This registration ends with the inner scope, including on the hand-off path. After
            // that, cancelling the original token no longer cancels the session kept for a retry.
            using var reg = RegisterCancel(session, ct);
            try
            {
                resetter.ResetAndReprovision(_policy.TrustedKeys, resetKey, ct);
                CydenixKeyRegistry.Set(path, CydenixKeyStatus.Verified);
                _logger.LogInformation("還原原廠設定並重新寫入 CYDENIX key 標記成功：{Path}", path);
                return new ResetOutcome(FidoResult.Ok(), default, markerRewritten: true, cardModified: true);
            }
            catch (CydenixResetException ex) when (resetter.CanRetry)
            {
                // 已還原但重新寫入失敗：不釋放 session，保留連線等待重試
                _logger.LogWarning(ex, "已還原但重新寫入失敗，保留連線等待重試：{Path}", path);
                // From here on, PendingRewrite owns the session, resetter, key and sink; its
                // DisposeCore releases them.
                var pending = new PendingRewrite(this, path, session, resetter, resetKey, sink);
                // Setting this flag stops the finally block below from disposing objects that now
                // belong to the pending rewrite.
                reset = true;
                return Failure(ex, pending);
            }
        }
        catch (CydenixResetException ex)
        {
            // The path is recorded as NotCydenixKey only if the card was actually changed. A
            // failure before any write leaves the registry entry as it was.
            if (ex.CardModified) CydenixKeyRegistry.Set(path, CydenixKeyStatus.NotCydenixKey);
            _logger.LogWarning(ex, "還原原廠設定（CYDENIX key）失敗：{Error} modified={Modified}", ex.Error, ex.CardModified);
            return Failure(ex);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported as an unmodified card with the fixed keepalive-cancel code.
            return new ResetOutcome(
                FidoResult.Fail(FidoConstants.FIDO_ERR_KEEPALIVE_CANCEL, null),
                CydenixResetError.Cancelled, markerRewritten: false, cardModified: false);
        }
        catch (FidoException ex)
        {
            _logger.LogError(ex, "還原原廠設定（CYDENIX key）FidoException，Path={Path}", path);
            // A native failure is reported as ReadFailed, and its code is normalized the same way
            // as the reset paths.
            return new ResetOutcome(
                FidoResult.Fail(FidoTimeoutNormalizer.NormalizeResetPresenceTimeout(ex.NativeCode), CydenixErrorDetail.Format(nameof(CydenixResetError.ReadFailed), ex.NativeCode)),
                CydenixResetError.ReadFailed);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "還原原廠設定（CYDENIX key）發生例外，Path={Path}", path);
            return new ResetOutcome(FidoResult.Fail(ex));
        }
        finally
        {
            // Skipped only when the session and key were handed to a PendingRewrite.
            if (!reset)
            {
                // Any pending touch wait is cancelled before Dispose, and exceptions are swallowed
                // so that disposal still happens.
                try { session?.CancelPending(); } catch { }   // 卡在觸碰等待會佔住連線
                session?.Dispose();
                resetKey?.Dispose();
            }
        }
    }

    /// <summary>
    /// When the token fires, CancelPending is called and its exceptions are swallowed. A token that
    /// cannot be cancelled gets a default registration, whose Dispose does nothing.
    /// </summary>
    private static CancellationTokenRegistration RegisterCancel(IFidoDeviceSession session, CancellationToken ct) =>
        ct.CanBeCanceled ? ct.Register(() => { try { session.CancelPending(); } catch { } }) : default;

    private static ResetOutcome Failure(CydenixResetException e, IPendingCydenixRewrite? pending = null)
    {
        // Cancel, touch timeout and expired window map to fixed codes. Other errors keep the
        // native code, or FIDO_ERR_INTERNAL when that is zero.
        var raw = e.Error switch
        {
            CydenixResetError.Cancelled => FidoConstants.FIDO_ERR_KEEPALIVE_CANCEL,
            CydenixResetError.TouchTimeout => FidoConstants.FIDO_ERR_ACTION_TIMEOUT,
            CydenixResetError.ResetWindowExpired => FidoConstants.FIDO_ERR_NOT_ALLOWED,
            _ => e.NativeCode != 0 ? e.NativeCode : FidoConstants.FIDO_ERR_INTERNAL,
        };
        // Every selected code goes through the normalizer, the fixed ones included. For example, a
        // ReadFailed error with NativeCode 0 becomes FIDO_ERR_INTERNAL before normalization.
        var native = FidoTimeoutNormalizer.NormalizeResetPresenceTimeout(raw);
        return new ResetOutcome(FidoResult.Fail(native, CydenixErrorDetail.Format(e.Error.ToString(), e.NativeCode)),
            e.Error, markerRewritten: false, cardModified: e.CardModified, pending);
    }

    /// <summary>
    /// Two steps share one session: WaitForTouch consumes the first touch, and the Reset command
    /// itself waits for the second. A cancelled token surfaces as a thrown
    /// OperationCanceledException, while device and other errors are returned as failed results.
    /// </summary>
    private FidoResult DoResetDoubleTouch(string path, IProgress<string>? progress, CancellationToken ct)
    {
        _logger.LogInformation("重置裝置（雙觸碰）：{Path}，timeoutMs={Timeout}", path, ResetTouchTimeoutMs);
        IFidoDeviceSession? session = null;
        try
        {
            session = _sessionFactory.Open(path, Timeout.Infinite);

            // This registration is disposed in the inner finally, before the outer finally
            // disposes the session.
            var reg = ct.CanBeCanceled
                ? ct.Register(() => { try { session?.CancelPending(); } catch { } })
                : default;

            try
            {
                progress?.Report("Reset.Progress.TouchFirst");
                // Checked before each blocking step, so an already-cancelled token never starts a
                // device wait.
                ct.ThrowIfCancellationRequested();
                var t1Utc = DateTime.UtcNow;
                var sw1 = System.Diagnostics.Stopwatch.StartNew();
                _logger.LogInformation("FactoryReset Touch1 START utc={Utc} timeoutMs={Timeout} path={Path}",
                    t1Utc, ResetTouchTimeoutMs, path);
                var rc = session.WaitForTouch(ResetTouchTimeoutMs, ct);
                sw1.Stop();
                _logger.LogInformation("FactoryReset Touch1 END elapsedMs={Elapsed} rc={Rc}",
                    sw1.ElapsedMilliseconds, rc);
                // Cancellation is detected either from the returned code or from the token flag. A
                // cancel that the device reported with a different code still ends up as
                // keepalive-cancel.
                if (IsCancelCode(rc) || ct.IsCancellationRequested)
                {
                    session.CancelPending();
                    return FidoResult.Fail(FidoConstants.FIDO_ERR_KEEPALIVE_CANCEL, null);
                }

                rc = FidoTimeoutNormalizer.NormalizeResetPresenceTimeout(rc);
                // Any non-OK code after normalizing stops the reset before the second touch, and
                // the device is told to cancel first.
                if (rc != FidoConstants.FIDO_OK)
                {
                    session.CancelPending();
                    return FailReset(rc);
                }

                ct.ThrowIfCancellationRequested();
                progress?.Report("Reset.Progress.TouchSecond");

                var t2Utc = DateTime.UtcNow;
                var sw2 = System.Diagnostics.Stopwatch.StartNew();
                _logger.LogInformation("FactoryReset Touch2/Reset START timeoutMs={Timeout}", ResetTouchTimeoutMs);
                // The second touch is taken by the Reset command itself, under the same 10 second
                // limit.
                rc = session.Reset(ResetTouchTimeoutMs, ct);
                sw2.Stop();
                _logger.LogInformation("FactoryReset Touch2/Reset END elapsedMs={Elapsed} rc={Rc}",
                    sw2.ElapsedMilliseconds, rc);
                if (IsCancelCode(rc) || ct.IsCancellationRequested)
                {
                    session.CancelPending();
                    return FidoResult.Fail(FidoConstants.FIDO_ERR_KEEPALIVE_CANCEL, null);
                }

                var raw2 = rc;
                rc = FidoTimeoutNormalizer.NormalizeResetPresenceTimeout(rc);
                // A warning is logged only when normalization changed the code.
                if (raw2 != rc)
                {
                    _logger.LogWarning(
                        "FactoryReset Touch2 remapped rc 0x{Raw:X2} → 0x{Norm:X2}",
                        raw2,
                        rc);
                }

                if (rc == FidoConstants.FIDO_OK)
                {
                    _logger.LogInformation("雙觸碰重置成功：{Path}", path);
                    return FidoResult.Ok();
                }

                session.CancelPending();
                return FailReset(rc);
            }
            finally
            {
                reg.Dispose();
            }
        }
        catch (OperationCanceledException)
        {
            try { session?.CancelPending(); } catch { }
            // The exception is rethrown so the Task.Run wrapper completes as cancelled rather than
            // returning a result.
            throw;
        }
        catch (FidoException ex)
        {
            try { session?.CancelPending(); } catch { }
            _logger.LogError(ex, "雙觸碰重置 FidoException，Path={Path}", path);
            // A FidoException becomes a failed result carrying the CTAP status name of its
            // normalized native code.
            return FailReset(ex.NativeCode);
        }
        catch (Exception ex)
        {
            try { session?.CancelPending(); } catch { }
            _logger.LogError(ex, "雙觸碰重置發生例外，Path={Path}", path);
            return FidoResult.Fail(ex);
        }
        finally
        {
            // The session is disposed on every path, including the rethrown cancellation.
            session?.Dispose();
        }
    }

    private static bool IsCancelCode(int rc) =>
        rc == FidoConstants.FIDO_ERR_KEEPALIVE_CANCEL;

    private static FidoResult FailReset(int nativeCode, string? extraDetail = null)
    {
        // Normalization happens here as well, so raw codes passed in from the catch blocks are
        // mapped too.
        var normalized = FidoTimeoutNormalizer.NormalizeResetPresenceTimeout(nativeCode);
        var detail = CtapStatusNames.Format(normalized);
        if (!string.IsNullOrEmpty(extraDetail))
            detail = $"{detail} — {extraDetail}";
        return FidoResult.Fail(normalized, detail);
    }

    /// <summary>
    /// Gives the resetter a fixed delegate whose destination can be swapped between attempts.
    /// </summary>
    private sealed class ProgressSink
    {
        public IProgress<string>? Target;

        public void Report(string key) => Target?.Report(key);
    }

    /// <summary>
    /// Holds a device that has been reset but still lacks its marker. Retries are serialized by a
    /// one-slot semaphore, and Dispose takes the same lock, so it waits for any running retry.
    /// Disposal happens once, after a successful retry, after a final failure, or when the caller
    /// disposes explicitly.
    /// </summary>
    private sealed class PendingRewrite : IPendingCydenixRewrite, IDisposable
    {
        private readonly FidoResetService _owner;
        private readonly string _path;
        private readonly IFidoDeviceSession _session;
        private readonly CydenixResetter _resetter;
        private readonly ECDsa _resetKey;
        private readonly ProgressSink _sink;
        private readonly SemaphoreSlim _lock;
        private bool _disposed;

        public PendingRewrite(FidoResetService owner, string path, IFidoDeviceSession session, CydenixResetter resetter, ECDsa resetKey, ProgressSink sink)
        {
            _owner = owner;
            _path = path;
            _session = session;
            _resetter = resetter;
            _resetKey = resetKey;
            _sink = sink;
            _lock = new SemaphoreSlim(1, 1);
        }

        public Task<ResetOutcome> RetryAsync(IProgress<string>? progress = null, CancellationToken ct = default)
        {
            return Task.Run(async () =>
            {
                // The wait sits outside the try block, so a cancelled wait never releases a lock
                // it did not take.
                await _lock.WaitAsync(ct);
                try
                {
                    // After a success or a final failure, DisposeCore has already run, so any
                    // later retry throws ObjectDisposedException.
                    ObjectDisposedException.ThrowIf(_disposed, this);
                    // Redirects the resetter's progress, which is bound through the sink, to this
                    // retry's reporter.
                    _sink.Target = progress;
                    // The registration is scoped to this retry, so the token only cancels the
                    // session while this attempt runs.
                    using var reg = RegisterCancel(_session, ct);
                    try
                    {
                        _resetter.RetryReprovision(_resetKey, ct);
                        CydenixKeyRegistry.Set(_path, CydenixKeyStatus.Verified);
                        _owner._logger.LogInformation("重試重新寫入 CYDENIX key 標記成功");
                        DisposeCore();
                        return new ResetOutcome(FidoResult.Ok(), default, markerRewritten: true, cardModified: true);
                    }
                    catch (CydenixResetException ex)
                    {
                        _owner._logger.LogWarning(ex, "重試重新寫入 CYDENIX key 標記失敗，canRetry={CanRetry}", _resetter.CanRetry);
                        // While the resetter can still retry, the same object is returned as the
                        // pending rewrite for another attempt. Otherwise the path is recorded as
                        // NotCydenixKey and everything is released.
                        if (_resetter.CanRetry)
                            return Failure(ex, this);
                        CydenixKeyRegistry.Set(_path, CydenixKeyStatus.NotCydenixKey);
                        DisposeCore();
                        return Failure(ex);
                    }
                }
                finally
                {
                    _lock.Release();
                }
            }, ct);
        }

        public void Dispose()
        {
            // Blocks synchronously until any running RetryAsync releases the lock.
            _lock.Wait();
            try
            {
                DisposeCore();
            }
            finally
            {
                _lock.Release();
            }
        }

        private void DisposeCore()
        {
            // The _disposed flag makes this run at most once, whether it is reached from a retry
            // or from Dispose.
            if (_disposed)
                return;
            _disposed = true;
            // Disposing while a retry is still possible means the marker was never rewritten, so
            // the path is recorded as NotCydenixKey.
            if (_resetter.CanRetry)
                CydenixKeyRegistry.Set(_path, CydenixKeyStatus.NotCydenixKey);
            try { _session.CancelPending(); } catch { }
            _session.Dispose();
            _resetKey.Dispose();
        }
    }
}
