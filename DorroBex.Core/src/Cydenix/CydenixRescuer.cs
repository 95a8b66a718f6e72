/*
 * Drives a two-step key rescue over one FIDO device session. Begin inspects the card against the
 * trusted keys and then does one of three things: it reports that a valid marker is already there,
 * or it rebuilds the request code for a card that holds an A without an M, or, while the reset
 * window counted from construction is still open, it resets the card, creates a fresh A and
 * returns that A's request code. Complete parses a rescue code, checks that the card still waits
 * with an A and no M, verifies the marker against that A, and only then writes it. Failures reach
 * callers as CydenixRescueException.
 */
using DorroBex.Native;
using DorroBex.Native.Interop;

namespace DorroBex.Core.Cydenix;

/// <summary>What Begin found or did.</summary>
public sealed record CydenixRescueStart(CydenixRescueState State, string? RequestCode, bool CardWasReset);

/// <summary>救援流程的可預期失敗。</summary>
public sealed class CydenixRescueException : Exception
{
    /// <summary>
    /// A nativeCode of 0 means no native status is attached. cardModified stays false unless the
    /// thrower knows the card had already been changed, as after a completed reset.
    /// </summary>
    public CydenixRescueException(
        CydenixRescueError error,
        string message,
        bool cardModified = false,
        int nativeCode = 0,
        Exception? inner = null)
        : base(message, inner)
    {
        Error = error;
        // True only when the card was altered before the failure, so a caller can tell a plain
        // refusal from a half-finished rescue.
        CardModified = cardModified;
        NativeCode = nativeCode;
    }

    public CydenixRescueError Error { get; }
    public bool CardModified { get; }
    public int NativeCode { get; }
}

/// <summary>
/// Rescues a key by a request code and a rescue code: Begin leaves the key holding an A and no
/// marker, and the rescue code is the marker for that A signed by a trusted key.
/// </summary>
public sealed class CydenixRescuer
{
    private readonly IFidoDeviceSession _session;
    /// <summary>
    /// Built on the same session, so the card reads, the card writes and the reset in Begin all go
    /// to one device.
    /// </summary>
    private readonly CydenixCard _card;
    private readonly Action<string>? _onProgress;
    /// <summary>
    /// Returns milliseconds since the reset window opened. A caller may supply its own clock
    /// instead of the stopwatch started here.
    /// </summary>
    private readonly Func<long> _elapsedMs;

    public CydenixRescuer(IFidoDeviceSession session, Action<string>? onProgress = null, Func<long>? elapsedMs = null)
    {
        _session = session;
        _onProgress = onProgress;
        _card = new CydenixCard(session, onProgress);
        if (elapsedMs is null)
        {
            // As in CydenixResetter, the reset window counts from construction.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            elapsedMs = () => sw.ElapsedMilliseconds;
        }
        _elapsedMs = elapsedMs;
    }

    public CydenixRescueStart Begin(IReadOnlyList<byte[]> trustedKeys, byte productCode, CancellationToken ct = default)
    {
        RequireTrustedKeys(trustedKeys);
        var status = Inspect(trustedKeys, ct);
        // MarkerValid is nullable and only true counts, so null or false falls through to the
        // checks below.
        if (status.MarkerValid == true)
            return new CydenixRescueStart(CydenixRescueState.AlreadyCydenixKey, null, false);
        // An A without an M means the card is already waiting for a code, so the same request is
        // rebuilt from that A and nothing is reset.
        if (status.HasA && !status.HasM)
            return new CydenixRescueStart(CydenixRescueState.AwaitingCode,
                CydenixRescueCode.Request(productCode, status.CredentialIdA!), false);

        var elapsed = _elapsedMs();
        // The test is >=, so an elapsed value exactly equal to ResetWindowMs is already refused,
        // and no reset is sent.
        if (elapsed >= CydenixResetter.ResetWindowMs)
            throw new CydenixRescueException(CydenixRescueError.ResetWindowExpired,
                $"已超過插入後 10 秒（{elapsed} ms），沒有送出還原指令。");
        _onProgress?.Invoke("Rescue.Progress.Reset");
        var rc = _session.Reset(CydenixResetter.ResetTouchTimeoutMs, ct);
        if (rc != FidoConstants.FIDO_OK)
        {
            // ResetError turns the status into an error kind, a message and a native code. The
            // switch keeps cancellation, touch timeout and window expiry and folds every other
            // kind into ResetFailed, with CardModified left false.
            var failure = CydenixResetter.ResetError(rc, ct);
            throw new CydenixRescueException(failure.Error switch
            {
                CydenixResetError.Cancelled => CydenixRescueError.Cancelled,
                CydenixResetError.TouchTimeout => CydenixRescueError.TouchTimeout,
                CydenixResetError.ResetWindowExpired => CydenixRescueError.ResetWindowExpired,
                _ => CydenixRescueError.ResetFailed,
            }, failure.Message, nativeCode: failure.NativeCode);
        }

        try
        {
            return new CydenixRescueStart(CydenixRescueState.AwaitingCode,
                CydenixRescueCode.Request(productCode, _card.CreateA(ct)), true);
        }
        catch (Exception e) when (e is FidoException or CydenixResetException)
        {
            // The reset has already wiped the card, so CardModified is true. Only a FidoException
            // supplies a native code; a CydenixResetException reports 0.
            throw new CydenixRescueException(CydenixRescueError.CreateKeyFailed,
                "已還原原廠設定，但建立 CYDENIX key 憑證失敗：" + e.Message, cardModified: true,
                nativeCode: (e as FidoException)?.NativeCode ?? 0, inner: e);
        }
    }

    public void Complete(IReadOnlyList<byte[]> trustedKeys, string rescueCode, CancellationToken ct = default)
    {
        // The code is parsed before the trusted keys are checked or the card is read, so a
        // mistyped code or a request code is reported without touching the device.
        var marker = ParseResponse(rescueCode);
        RequireTrustedKeys(trustedKeys);
        var status = Inspect(trustedKeys, ct);
        // The card is read again here because its state may have changed since Begin.
        if (!status.HasA || status.HasM)
            throw new CydenixRescueException(CydenixRescueError.NotAwaitingCode, "這把金鑰不在等待救援碼的狀態。");
        // A marker that no trusted key verifies over this card's A is rejected before anything is
        // written.
        if (!CydenixMarker.Verify(trustedKeys, status.CredentialIdA!, marker))
            throw new CydenixRescueException(CydenixRescueError.WrongCode, "救援碼與這把金鑰不符，沒有做任何變更。");
        try
        {
            _card.WriteMarker(marker, ct);
        }
        catch (FidoException e)
        {
            throw new CydenixRescueException(CydenixRescueError.WriteFailed, "寫入 CYDENIX key 標記失敗：" + e.Message,
                nativeCode: e.NativeCode, inner: e);
        }
    }

    /// <summary>The marker a rescue code carries; format failures become InvalidCode, a request code CodeIsRequest.</summary>
    public static byte[] ParseResponse(string code) =>
        CydenixRescueCode.TryParse(code, CydenixCodeKind.Rescue, out var marker) switch
        {
            RescueCodeParse.Ok => marker,
            RescueCodeParse.WrongKind => throw new CydenixRescueException(CydenixRescueError.CodeIsRequest,
                "這是請求碼，請輸入收到的救援碼。"),
            var failure => throw new CydenixRescueException(CydenixRescueError.InvalidCode, $"救援碼格式錯誤（{failure}）。"),
        };

    private static void RequireTrustedKeys(IReadOnlyList<byte[]> trustedKeys)
    {
        // With an empty list no marker could ever verify, so both Begin and Complete stop here
        // before reading the card.
        if (trustedKeys.Count == 0)
            throw new CydenixRescueException(CydenixRescueError.NoTrustedKeys, "這個版本沒有設定任何信任的公鑰。");
    }

    private CydenixCardStatus Inspect(IReadOnlyList<byte[]> trustedKeys, CancellationToken ct)
    {
        try
        {
            // Only CydenixResetException is translated. Cancellation keeps its kind, and any other
            // reset error becomes ReadFailed.
            return _card.Inspect(trustedKeys, verifyIdentity: true, ct);
        }
        catch (CydenixResetException e)
        {
            throw new CydenixRescueException(
                e.Error == CydenixResetError.Cancelled ? CydenixRescueError.Cancelled : CydenixRescueError.ReadFailed,
                e.Message, nativeCode: e.NativeCode, inner: e);
        }
    }
}
