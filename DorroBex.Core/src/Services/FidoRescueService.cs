/*
 * Runs the rescue flow for FIDO devices: it lists allowed devices as candidates, starts a rescue
 * on one card, and finishes it with a rescue code. Each call runs on a thread-pool task.
 * BeginAsync and CompleteAsync both go through Run, which opens a session, links cancellation to
 * it and turns exceptions into a CydenixRescueOutcome instead of throwing. Results are recorded in
 * the static CydenixKeyRegistry by device path.
 */
using Microsoft.Extensions.Logging;
using DorroBex.Core.Cydenix;
using DorroBex.Native;

namespace DorroBex.Core.Services;

/// <summary>
/// 「進入救援模式」的 Core 門面：列出候選行動卡、開始救援、輸入救援碼完成。
/// </summary>
public sealed class FidoRescueService : IFidoRescueService
{
    private readonly ILogger<FidoRescueService> _logger;
    private readonly IFidoDeviceSessionFactory _sessionFactory;
    private readonly IFidoDeviceEnumerator _enumerator;
    /// <summary>
    /// Passed unchanged to both Begin and Complete.
    /// </summary>
    private readonly IReadOnlyList<byte[]> _trustedKeys;

    /// <summary>
    /// Uses CydenixMarker.TrustedKeys; the second constructor lets a caller supply other keys.
    /// </summary>
    public FidoRescueService(
        ILogger<FidoRescueService> logger,
        IFidoDeviceSessionFactory sessionFactory,
        IFidoDeviceEnumerator enumerator)
        : this(logger, sessionFactory, enumerator, CydenixMarker.TrustedKeys)
    {
    }

    public FidoRescueService(
        ILogger<FidoRescueService> logger,
        IFidoDeviceSessionFactory sessionFactory,
        IFidoDeviceEnumerator enumerator,
        IReadOnlyList<byte[]> trustedKeys)
    {
        _logger = logger;
        _sessionFactory = sessionFactory;
        _enumerator = enumerator;
        _trustedKeys = trustedKeys;
    }

    public Task<IReadOnlyList<RescueCandidate>> GetCandidatesAsync(CancellationToken ct = default)
    {
        // The token only stops the task from starting; once enumeration runs, it is not
        // interrupted.
        return Task.Run<IReadOnlyList<RescueCandidate>>(() =>
        {
            var devices = _enumerator.EnumerateDevicePaths();
            // Filters through EvnoVikDevicePolicy.IsAllowed. Product names are trimmed, and
            // BeginAsync builds its product code from this trimmed name.
            return devices
                .Where(EvnoVikDevicePolicy.IsAllowed)
                .Select(e => new RescueCandidate(e.Path, e.ProductName.Trim(), e.VendorId, e.ProductId))
                .ToList();
        }, ct);
    }

    public Task<CydenixRescueOutcome> BeginAsync(
        RescueCandidate card, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        return Task.Run(() => Run(card.Path, "開始", progress, ct, rescuer =>
        {
            // The product code comes from the candidate's name, so a card must come from
            // GetCandidatesAsync or carry the same name.
            var started = rescuer.Begin(_trustedKeys, CydenixRescueCode.ProductCode(card.ProductName), ct);
            _logger.LogInformation("救援：{State} reset={Reset} {Path}", started.State, started.CardWasReset, card.Path);
            // Only AlreadyUnlocked marks the key Verified here. Every other state leaves it
            // NotCydenixKey until CompleteAsync succeeds.
            if (started.State == CydenixRescueState.AlreadyCydenixKey)
            {
                CydenixKeyRegistry.Set(card.Path, CydenixKeyStatus.Verified);
            }
            else
            {
                CydenixKeyRegistry.Set(card.Path, CydenixKeyStatus.NotCydenixKey);
            }
            // On success the outcome carries the request code, with no error and no detail.
            return new CydenixRescueOutcome(started.State, started.RequestCode, null, started.CardWasReset, null);
        }), ct);
    }

    public Task<CydenixRescueOutcome> CompleteAsync(
        string path, string rescueCode, IProgress<string>? progress = null, CancellationToken ct = default)
    {
        return Task.Run(() =>
        {
            try
            {
                // The code is parsed before any device is opened, so a malformed code returns with
                // CardModified false and native code 0 without touching the card.
                CydenixRescuer.ParseResponse(rescueCode);
            }
            catch (CydenixRescueException ex)
            {
                _logger.LogInformation("救援碼格式錯誤：{Error} {Message}", ex.Error, ex.Message);
                return new CydenixRescueOutcome(null, null, ex.Error, false, CydenixErrorDetail.Format(ex.Error.ToString(), 0));
            }

            return Run(path, "輸入救援碼", progress, ct, rescuer =>
            {
                rescuer.Complete(_trustedKeys, rescueCode, ct);
                // Reaching this line means Complete did not throw. Any failure surfaces as an
                // exception that Run maps to an outcome.
                CydenixKeyRegistry.Set(path, CydenixKeyStatus.Verified);
                _logger.LogInformation("救援完成：{Path}", path);
                return new CydenixRescueOutcome(CydenixRescueState.Completed, null, null, true, null);
            });
        }, ct);
    }

    /// <summary>開啟設備、驅動回呼 / 取消連動、把例外映射成結果。</summary>
    private CydenixRescueOutcome Run(
        string path,
        string step,
        IProgress<string>? progress,
        CancellationToken ct,
        Func<CydenixRescuer, CydenixRescueOutcome> body)
    {
        // This is declared outside the try so the finally block can still cancel and dispose it.
        IFidoDeviceSession? session = null;
        try
        {
            // With an infinite timeout, a pending device wait ends only through CancelPending or a
            // device error.
            session = _sessionFactory.Open(path, Timeout.Infinite);
            var rescuer = new CydenixRescuer(session, key => progress?.Report(key), null);
            // Cancelling the token calls CancelPending, and any error there is swallowed. If the
            // token cannot cancel, a default registration is used, whose disposal does nothing.
            using var reg = ct.CanBeCanceled ? ct.Register(() => { try { session.CancelPending(); } catch { } }) : default;
            return body(rescuer);
        }
        catch (CydenixRescueException ex)
        {
            _logger.LogWarning(ex, "救援（{Step}）失敗：{Error} modified={Modified}", step, ex.Error, ex.CardModified);
            // The entry is downgraded only when the card was changed. Otherwise the registry keeps
            // its previous status.
            if (ex.CardModified)
            {
                CydenixKeyRegistry.Set(path, CydenixKeyStatus.NotCydenixKey);
            }
            return new CydenixRescueOutcome(null, null, ex.Error, ex.CardModified, CydenixErrorDetail.Format(ex.Error.ToString(), ex.NativeCode));
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported with CardModified false.
            return new CydenixRescueOutcome(null, null, CydenixRescueError.Cancelled, false, null);
        }
        catch (FidoException ex)
        {
            _logger.LogError(ex, "救援（{Step}）FidoException，Path={Path}", step, path);
            // Device errors keep their native code in the detail. The next catch has no native
            // code, so it records the exception type name instead.
            return new CydenixRescueOutcome(null, null, CydenixRescueError.ReadFailed, false, CydenixErrorDetail.Format("ReadFailed", ex.NativeCode));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "救援（{Step}）發生例外，Path={Path}", step, path);
            return new CydenixRescueOutcome(null, null, CydenixRescueError.ReadFailed, false, "ReadFailed — " + ex.GetType().Name);
        }
        finally
        {
            // CancelPending runs first, with its errors swallowed, so Dispose is still reached.
            try { session?.CancelPending(); } catch { }
            session?.Dispose();
        }
    }
}
