/*
 * Resets a FIDO device to factory state and then rewrites its marker data, but only after an
 * inspection confirms the device carries a valid marker for one of the trusted keys.
 * ResetAndReprovision checks the key list and reset key, inspects the card, may wait for a
 * presence touch, checks a time window, sends the reset and then calls Reprovision. The
 * _awaitingRewrite flag is set once the reset succeeds and cleared when provisioning succeeds, and
 * RetryReprovision on the same instance depends on it. Errors raised before the reset is sent
 * carry cardModified false, and rewrite failures carry true.
 */
using System.Security.Cryptography;
using DorroBex.Core.Results;
using DorroBex.Native;
using DorroBex.Native.Interop;

namespace DorroBex.Core.Cydenix;

/// <summary>Reset settings: whether the marker check is enforced, the trusted public keys, and how the reset key is loaded.</summary>
public sealed record CydenixResetPolicy(
    bool Enforced,
    IReadOnlyList<byte[]> TrustedKeys,
    Func<ECDsa> LoadResetKey)
{
    /// <summary>
    /// Enforcement flag and trusted keys come from CydenixMarker, while the reset key is loaded
    /// lazily on each call of LoadResetKey.
    /// </summary>
    public static CydenixResetPolicy Default { get; } = new(
        CydenixMarker.IsEnforced,
        CydenixMarker.TrustedKeys,
        () => CydenixResetKey.Load());
}

/// <summary>One reset attempt. A provisioning failure after a successful reset is partial, not a clean cancel.</summary>
public sealed class ResetOutcome
{
    /// <summary>
    /// When only a result is passed, the outcome reports no marker rewrite, no card change and no
    /// retry handle.
    /// </summary>
    public ResetOutcome(
        FidoResult result,
        CydenixResetError? cydenixError = null,
        bool markerRewritten = false,
        bool cardModified = false,
        IPendingCydenixRewrite? pendingRetry = null)
    {
        Result = result;
        CydenixError = cydenixError;
        MarkerRewritten = markerRewritten;
        CardModified = cardModified;
        PendingRetry = pendingRetry;
    }

    /// <summary>Single source of truth for both reset and provisioning.</summary>
    public FidoResult Result { get; }
    public bool IsSuccess => Result.IsSuccess;
    public CydenixResetError? CydenixError { get; }
    public bool MarkerRewritten { get; }
    /// <summary>Device state changed.</summary>
    public bool CardModified { get; }
    /// <summary>Only this object may retry a partial provisioning failure.</summary>
    public IPendingCydenixRewrite? PendingRetry { get; }
}

public sealed class CydenixResetter
{
    public const int ResetWindowMs = 10_000;
    public const int ResetTouchTimeoutMs = 10_000;

    private readonly IFidoDeviceSession _session;
    private readonly CydenixCard _card;
    private readonly Action<string>? _onProgress;
    private readonly Func<long> _elapsedMs;
    /// <summary>
    /// Stays true after a provisioning failure only if the follow-up inspection found the card
    /// blank.
    /// </summary>
    private bool _awaitingRewrite;

    public CydenixResetter(IFidoDeviceSession session, Action<string>? onProgress = null,
                         Func<long>? elapsedMs = null)
    {
        _session = session;
        _onProgress = onProgress;
        _card = new CydenixCard(session, onProgress);
        // The default clock starts at construction, so the reset window is counted from when this
        // instance is created.
        if (elapsedMs is null)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            elapsedMs = () => sw.ElapsedMilliseconds;
        }
        _elapsedMs = elapsedMs;
    }

    /// <summary>After a failed rewrite, this exact object may retry while the card is still blank.</summary>
    public bool CanRetry => _awaitingRewrite;
    /// <summary>The card status inspected before the reset was sent.</summary>
    public CydenixCardStatus? Before { get; private set; }

    public void ResetAndReprovision(IReadOnlyList<byte[]> trustedKeys,
                                    ECDsa resetKey,
                                    CancellationToken ct = default)
    {
        if (trustedKeys.Count == 0)
            throw new CydenixResetException(CydenixResetError.NoTrustedKeys,
                "這個版本沒有設定任何信任的公鑰。", cardModified: false, nativeCode: 0);

        // The reset key's uncompressed public key must match one trusted key byte for byte. A null
        // or unmatched key fails here, before the device is touched.
        if (resetKey is null || !trustedKeys.Any(k => k.AsSpan().SequenceEqual(CydenixCard.PublicKeyUncompressed(resetKey))))
            throw new CydenixResetException(CydenixResetError.ResetKeyUnavailable,
                "這個版本沒有可用的重置私鑰。", cardModified: false, nativeCode: 0);

        CydenixCardStatus evidence;
        try
        {
            evidence = _card.Inspect(trustedKeys, verifyIdentity: true, ct);
        }
        catch (CydenixResetException e)
        {
            // Inspection failures are rewrapped with cardModified false because nothing
            // has been sent yet.
            throw new CydenixResetException(e.Error, e.Message,
                cardModified: false, nativeCode: e.NativeCode, inner: e);
        }
        // Anything but a true MarkerValid aborts with no change. A blank card reports NoMarker,
        // and any other card reports NotVerified.
        if (evidence.MarkerValid != true)
            throw new CydenixResetException(
                evidence.IsBlank ? CydenixResetError.NoMarker : CydenixResetError.NotVerified,
                "無法確認這把金鑰是 CYDENIX key，沒有做任何變更。",
                cardModified: false, nativeCode: 0);

        Before = evidence;
        // If the inspection did not already need a touch, one touch is requested here, so the
        // touch for the reset itself is announced as the second.
        if (!evidence.NeededTouch)
        {
            _onProgress?.Invoke("Reset.Progress.TouchFirst");
            var presence = _session.WaitForTouch(ResetTouchTimeoutMs, ct);
            presence = FidoTimeoutNormalizer.NormalizeResetPresenceTimeout(presence);
            if (presence != FidoConstants.FIDO_OK)
                throw ResetError(presence, ct);
        }

        // This check runs after any touch wait, so a slow touch counts against the window. Because
        // the test is >=, an elapsed time of exactly 10,000 ms already counts as expired and no
        // reset is sent.
        var elapsed = _elapsedMs();
        if (elapsed >= ResetWindowMs)
            throw new CydenixResetException(CydenixResetError.ResetWindowExpired,
                $"已超過插入後 10 秒（{elapsed} ms），沒有送出還原指令。",
                cardModified: false, nativeCode: 0);

        _onProgress?.Invoke("Reset.Progress.TouchSecond");
        var rc = _session.Reset(ResetTouchTimeoutMs, ct);
        if (rc != FidoConstants.FIDO_OK)
            throw ResetError(rc, ct);

        // This is set before Reprovision, so a failed rewrite leaves the flag to that method's
        // blank check instead of false.
        _awaitingRewrite = true;
        Reprovision(resetKey, ct);
    }

    /// <summary>
    /// This works only on the instance that performed the reset, and only while the flag is still
    /// set.
    /// </summary>
    public void RetryReprovision(ECDsa resetKey, CancellationToken ct = default)
    {
        if (!_awaitingRewrite)
            throw new InvalidOperationException("只有在同一次操作中還原成功、重新寫入失敗、卡仍空白時才能重試。");
        Reprovision(resetKey, ct);
    }

    private void Reprovision(ECDsa resetKey, CancellationToken ct)
    {
        try
        {
            _card.Provision(resetKey, ct);
            _awaitingRewrite = false;
        }
        catch (Exception e) when (e is CydenixResetException or CydenixTouchRequiredException or FidoException)
        {
            bool blank;
            // The re-inspection ignores the caller's token, so a cancelled operation can still
            // learn whether the card is blank. If the inspection itself fails, the card counts as
            // not blank and retry is disabled.
            try { blank = _card.Inspect(Array.Empty<byte[]>(), verifyIdentity: true, CancellationToken.None).IsBlank; }
            catch (Exception rediscover) when (rediscover is CydenixResetException or CydenixTouchRequiredException or FidoException) { blank = false; }
            _awaitingRewrite = blank;
            // A native code from CydenixResetException takes precedence over one from
            // FidoException. If neither is present, it is 0.
            var nativeCode = (e as CydenixResetException)?.NativeCode ?? (e as FidoException)?.NativeCode ?? 0;
            // A blank card yields RewriteFailedRetryable, and any other card yields RewriteFailed.
            // Both report cardModified true because the reset already happened.
            throw new CydenixResetException(blank ? CydenixResetError.RewriteFailedRetryable : CydenixResetError.RewriteFailed,
                "已還原原廠設定，但重新寫入 CYDENIX key 資料失敗：" + e.Message,
                cardModified: true, nativeCode: nativeCode,
                inner: e);
        }
    }

    /// <summary>
    /// The code is normalized before mapping, so raw return codes from WaitForTouch and Reset are
    /// handled alike. A cancelled token yields Cancelled whatever the code. For example,
    /// FIDO_ERR_NOT_ALLOWED maps to ResetWindowExpired, and unlisted codes map to ResetFailed.
    /// </summary>
    internal static CydenixResetException ResetError(int rc, CancellationToken ct)
    {
        rc = FidoTimeoutNormalizer.NormalizeResetPresenceTimeout(rc);
        var error = ct.IsCancellationRequested ? CydenixResetError.Cancelled : rc switch
        {
            FidoConstants.FIDO_ERR_KEEPALIVE_CANCEL => CydenixResetError.Cancelled,
            FidoConstants.FIDO_ERR_USER_ACTION_TIMEOUT or FidoConstants.FIDO_ERR_ACTION_TIMEOUT => CydenixResetError.TouchTimeout,
            FidoConstants.FIDO_ERR_NOT_ALLOWED => CydenixResetError.ResetWindowExpired,
            _ => CydenixResetError.ResetFailed,
        };

        // The message and nativeCode carry the normalized code, formatted as at least two hex
        // digits.
        return new CydenixResetException(error, $"還原原廠設定失敗（rc=0x{rc:X2}），沒有做任何變更。",
            cardModified: false, nativeCode: rc);
    }
}
