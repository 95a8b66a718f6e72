/*
 * Wraps one libfido2 device handle behind a process-wide one-at-a-time gate and a shared cooldown
 * deadline, so that only one session can be open at once and a new one waits after some failures.
 * The constructor sleeps out any pending cooldown, takes the static semaphore, then allocates and
 * opens the device; Dispose closes and frees the handle and releases the semaphore. Each operation
 * allocates a libfido2 object, sets an IO timeout, passes PINs through pinned, zeroed-on-dispose
 * buffers, copies results into managed arrays and frees the native object in finally. Return codes
 * pass through NoteOp or NotePinAuthOp, which can push the shared cooldown deadline forward.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using DorroBex.Native.Interop;
using DorroBex.Native.Security;

namespace DorroBex.Native;

/// <summary>
/// 管理一個開啟的 FIDO HID device。實作 IDisposable 釋放原生 handle。
/// </summary>
public sealed class FidoDeviceSession : IFidoDeviceSession
{
    public string Path { get; }
    /// <summary>
    /// Native device handle owned by this session; it is freed in Dispose or set to zero when the
    /// handle is abandoned on the skip-close path.
    /// </summary>
    private nint _dev;
    private bool _disposed;
    /// <summary>
    /// True while this instance holds a slot of Gate, so the slot is released at most once, either
    /// by ReleaseGate or by the delayed release in Dispose.
    /// </summary>
    private bool _gateHeld;
    /// <summary>
    /// When set, Dispose abandons the handle instead of closing and freeing it; only MarkSkipClose
    /// sets it.
    /// </summary>
    private bool _skipClose;

    /// <summary>
    /// Static semaphore with one slot, so at most one session exists per process at a time,
    /// whatever the device path.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>
    /// Static deadline shared by every session; the constructor sleeps until it passes, and
    /// failures, skip-close and a confirmed touch move it forward.
    /// </summary>
    private static DateTime _cooldownUntilUtc = DateTime.MinValue;
    /// <summary>
    /// Length of the cooldown after a flagged failure or skip-close, and the delay before an
    /// abandoned session frees its gate slot.
    /// </summary>
    private const int PinFailCooldownMs = 2500;
    /// <summary>
    /// IO timeout applied before PIN and credential-management calls; 30 seconds leaves room for
    /// devices that are slow to answer.
    /// </summary>
    private const int PinAuthIoTimeoutMs = 30_000;
    /// <summary>
    /// Default IO timeout for Reset, and public so callers can pass the same value.
    /// </summary>
    public const int ResetIoTimeoutMs = 10_000;
    /// <summary>
    /// gateTimeoutMs of -1 waits on the gate without limit; a positive value makes a busy gate
    /// throw after that many milliseconds.
    /// </summary>
    public FidoDeviceSession(string path, int gateTimeoutMs = -1)
    {
        Path = path;

        // Example: if a failure 1 second ago set the deadline 2.5 seconds out, remaining is 1.5
        // seconds and the thread sleeps that long before competing for the gate.
        var remaining = _cooldownUntilUtc - DateTime.UtcNow;
        if (remaining > TimeSpan.Zero)
            Thread.Sleep(remaining);

        // The cooldown sleep happens before the gate wait, so a sleeping thread does not hold the
        // only slot.
        if (!Gate.Wait(gateTimeoutMs))
            throw new FidoException(FidoConstants.FIDO_ERR_INTERNAL, $"裝置忙碌中，無法開啟 {path}");
        _gateHeld = true;

        try
        {
            _dev = FidoNative.fido_dev_new();
            if (_dev == nint.Zero)
                throw new InvalidOperationException("fido_dev_new() 回傳 NULL");
            // A non-zero code here means the HID open or CTAP init failed, and the handle from
            // fido_dev_new is freed at once because Dispose is never reached when the constructor
            // throws.
            var rc = CallNative(nameof(FidoNative.fido_dev_open), "HID open / CTAP init",
                () => FidoNative.fido_dev_open(_dev, path),
                detail: "path=" + path);
            if (rc != 0)
            {
                CallNativeVoid(nameof(FidoNative.fido_dev_free), "N/A (free)",
                    () => FidoNative.fido_dev_free(ref _dev));
                throw new FidoException(rc, $"無法開啟裝置 {path}");
            }
        }
        catch
        {
            // Any exception in the open sequence gives the gate slot back; without this, one
            // failed open would block every later session.
            ReleaseGate();
            throw;
        }
    }

    /// <summary>
    /// These flags return false after Dispose instead of throwing, so they are safe to query on a
    /// closed session.
    /// </summary>
    public bool IsFido2 => !_disposed && FidoNative.fido_dev_is_fido2(_dev);
    public bool IsWinHello => !_disposed && FidoNative.fido_dev_is_winhello(_dev);
    public bool SupportsCredman => !_disposed && FidoNative.fido_dev_supports_credman(_dev);
    public bool SupportsPin => !_disposed && FidoNative.fido_dev_supports_pin(_dev);
    public bool HasPin => !_disposed && FidoNative.fido_dev_has_pin(_dev);
    public bool SupportsUv => !_disposed && FidoNative.fido_dev_supports_uv(_dev);
    public bool HasUv => !_disposed && FidoNative.fido_dev_has_uv(_dev);

    /// <summary>
    /// 取得裝置的 CBOR info（CTAP2）。取得失敗時回傳 CborInfo.Default。
    /// </summary>
    public CborInfo GetCborInfo()
    {
        // Allocation failure and a failed authenticatorGetInfo both return CborInfo.Default rather
        // than an error code.
        ThrowIfDisposed();
        var ci = FidoNative.fido_cbor_info_new();
        if (ci == nint.Zero) return CborInfo.Default;
        try
        {
            var rc = CallNative(nameof(FidoNative.fido_dev_get_cbor_info), "authenticatorGetInfo",
                () => FidoNative.fido_dev_get_cbor_info(_dev, ci));
            if (rc != 0) return CborInfo.Default;

            // Starts as "CTAP2" and becomes "CTAP2.1" only when the versions list has an exact
            // "FIDO_2_1" entry; other version strings leave it unchanged.
            var minor = "CTAP2";
            {
                var vlen = FidoNative.fido_cbor_info_versions_len(ci);
                for (nuint i = 0; i < vlen; i++)
                {
                    if (Marshal.PtrToStringUTF8(FidoNative.fido_cbor_info_versions_ptr(ci, i)) == "FIDO_2_1")
                    {
                        minor = "CTAP2.1";
                        break;
                    }
                }
            }

            // Each flag becomes true when an option with that exact name appears in the options
            // list; names that are empty or null are skipped.
            bool bioEnroll = false, uv = false;
            {
                var olen = FidoNative.fido_cbor_info_options_len(ci);
                for (nuint i = 0; i < olen; i++)
                {
                    var name = Marshal.PtrToStringUTF8(FidoNative.fido_cbor_info_options_name_ptr(ci, i));
                    if (string.IsNullOrEmpty(name)) continue;
                    _ = FidoNative.fido_cbor_info_options_value_ptr(ci, i);
                    if (name.Equals("bioEnroll", StringComparison.Ordinal)) bioEnroll = true;
                    else if (name.Equals("uv", StringComparison.Ordinal)) uv = true;
                }
            }

            // The maximum and minimum PIN lengths are narrowed to int before being stored in
            // CborInfo.
            var maxPinLen = (int)FidoNative.fido_cbor_info_maxpinlen(ci);
            var minPinLen = (int)FidoNative.fido_cbor_info_minpinlen(ci);
            var rkRemaining = FidoNative.fido_cbor_info_rk_remaining(ci);
            var uvModality = FidoNative.fido_cbor_info_uv_modality(ci);

            return new CborInfo(maxPinLen, minPinLen, rkRemaining, minor, uvModality,
                 bioEnroll, uv);
        }
        finally
        {
            // The info object is freed on every path, including the early return after a failed
            // GetInfo, because the return sits inside the try.
            FidoNative.fido_cbor_info_free(ref ci);
        }
    }

    // ------------------------------------------------------------------
    // 裝置狀態 / clientPIN（FIDO2.0）
    // ------------------------------------------------------------------

    /// <summary>跑 clientPIN 類操作（getRetries / getKeyAgreement / setPIN / changePIN）時套用的 IO timeout。</summary>
    private void ApplyPinAuthIoTimeout() => ApplyIoTimeout(PinAuthIoTimeoutMs);

    /// <summary>
    /// 把 clientPIN / credentialManagement 呼叫的收發逾時正規化成逾時錯誤碼。
    /// </summary>
    private static int NormalizePinAuthTimeout(int rc) => FidoTimeoutNormalizer.NormalizePinAuthTimeout(rc);

    /// <summary>
    /// 設定或更改 PIN。oldPin 為 null 表示首次設定。新 PIN 與（若提供）舊 PIN 都用
    /// SecurePin 攜帶 —— PIN bytes 只在 pinned heap 上停留到原始呼叫返回再立刻清零，
    /// 不經 managed string。
    /// </summary>
    public int SetPin(SecurePin newPin, SecurePin? oldPin)
    {
        ThrowIfDisposed();
        ApplyPinAuthIoTimeout();
        // A non-null oldPin selects the changePIN path; with null, oldPinBuf.Ptr is zero and the
        // call sets a first PIN.
        var isChange = oldPin is not null;
        // Both buffers stay pinned until the method returns, then their Dispose zeroes the bytes
        // in reverse declaration order.
        using var newPinBuf = PinnedPinBuffer.Pin(newPin);
        using var oldPinBuf = PinnedPinBuffer.Pin(oldPin);
        var rc = CallNative(nameof(FidoNative.fido_dev_set_pin),
            isChange ? "clientPIN.changePin" : "clientPIN.setPin",
            () => FidoNative.fido_dev_set_pin(_dev, newPinBuf.Ptr, oldPinBuf.Ptr),
            detail: "PIN bytes not logged");
        // The timeout is normalized before NotePinAuthOp, so any non-zero result, including a
        // timeout, arms the cooldown.
        rc = NormalizePinAuthTimeout(rc);
        return NotePinAuthOp(rc);
    }

    /// <summary>取得 PIN 剩餘嘗試次數。rc == 0 時 retries 為剩餘次數。</summary>
    public int GetRetryCount(out int retries)
    {
        ThrowIfDisposed();
        retries = 0;
        // A lambda cannot capture an out parameter, so the native call writes into the local r,
        // which is copied to retries afterwards.
        int r = 0;
        var rc = CallNative(nameof(FidoNative.fido_dev_get_retry_count), "clientPIN.getRetries",
            () => FidoNative.fido_dev_get_retry_count(_dev, out r));
        retries = r;
        return NoteOp(rc);
    }

    // ------------------------------------------------------------------
    // Credential Management（CTAP 2.1 getCredsMetadata / enumerateRPs / enumerateCredentials / deleteCredential / updateUserInformation）
    // ------------------------------------------------------------------

    /// <summary>
    /// 取得 CredMan metadata（existing = 已用格數，remaining = 剩餘格數）。rc == 0 表示成功。
    /// </summary>
    public int GetCredmanMetadata(SecurePin pin, out long existing, out long remaining)
    {
        ThrowIfDisposed();
        // remaining starts at -1 so callers can tell a failed query from a device that reports
        // zero free slots.
        existing = 0; remaining = -1;
        var meta = FidoNative.fido_credman_metadata_new();
        // An allocation failure returns -1, FIDO_ERR_TX's value, so NoteOp arms the cooldown.
        if (meta == nint.Zero) return NoteOp(FidoConstants.FIDO_ERR_ERR);
        try
        {
            ApplyPinAuthIoTimeout();
            using var pinBuf = PinnedPinBuffer.Pin(pin);
            var rc = CallNative(nameof(FidoNative.fido_credman_get_dev_metadata), "credentialManagement.getCredsMetadata (via clientPIN)",
                () => FidoNative.fido_credman_get_dev_metadata(_dev, meta, pinBuf.Ptr),
                detail: "PIN bytes not logged");
            rc = NormalizePinAuthTimeout(rc);
            // On failure the counts keep their defaults and NotePinAuthOp arms the cooldown for
            // the non-zero code.
            if (rc != 0) return NotePinAuthOp(rc);
            existing = FidoNative.fido_credman_rk_existing(meta);
            remaining = FidoNative.fido_credman_rk_remaining(meta);
            return NotePinAuthOp(0);
        }
        finally
        {
            FidoNative.fido_credman_metadata_free(ref meta);
        }
    }

    /// <summary>
    /// 列舉 passkey RP server，回傳 (rp_id, rp_name) tuple 清單。
    /// </summary>
    public (int Rc, List<(string RpId, string? RpName)> Rows) EnumerateRps(SecurePin pin)
    {
        ThrowIfDisposed();
        var rp = FidoNative.fido_credman_rp_new();
        // An allocation failure returns an empty list together with the error code; no device call
        // is made.
        if (rp == nint.Zero) return (NoteOp(FidoConstants.FIDO_ERR_ERR), new());
        try
        {
            ApplyPinAuthIoTimeout();
            using var pinBuf = PinnedPinBuffer.Pin(pin);
            var rc = CallNative(nameof(FidoNative.fido_credman_get_dev_rp), "credentialManagement.enumerateRPs (via clientPIN)",
                () => FidoNative.fido_credman_get_dev_rp(_dev, rp, pinBuf.Ptr),
                detail: "PIN bytes not logged");
            rc = NormalizePinAuthTimeout(rc);
            if (rc != 0) return (NotePinAuthOp(rc), new());

            // The count comes from the native rp object and fixes the list capacity; skipped
            // entries leave the list shorter than count.
            var count = FidoNative.fido_credman_rp_count(rp);
            var rps = new List<(string, string?)>((int)count);
            for (nuint i = 0; i < count; i++)
            {
                var idPtr = FidoNative.fido_credman_rp_id_ptr(rp, i);
                var namePtr = FidoNative.fido_credman_rp_name_ptr(rp, i);
                var id = PtrToUtf8(idPtr);
                // An entry with no RP id is dropped, while an entry with no name is kept with a
                // null name.
                if (id is null) continue;       // impossible under FIDO2.1, but stay safe
                var name = PtrToUtf8(namePtr);  // may be null — RP name is optional
                rps.Add((id, name));
            }
            return (NotePinAuthOp(0), rps);
        }
        finally
        {
            FidoNative.fido_credman_rp_free(ref rp);
        }
    }

    /// <summary>
    /// 列舉指定 RP server 下的 passkey 列表（可顯示於 UI）。
    /// </summary>
    public (int Rc, List<RkData> Rows) EnumerateRks(string rpId, SecurePin pin)
    {
        ThrowIfDisposed();
        var rk = FidoNative.fido_credman_rk_new();
        if (rk == nint.Zero) return (NotePinAuthOp(FidoConstants.FIDO_ERR_ERR), new());
        try
        {
            ApplyPinAuthIoTimeout();
            using var pinBuf = PinnedPinBuffer.Pin(pin);
            var rc = CallNative(nameof(FidoNative.fido_credman_get_dev_rk), "credentialManagement.enumerateCredentials (via clientPIN)",
                () => FidoNative.fido_credman_get_dev_rk(_dev, rpId, rk, pinBuf.Ptr),
                detail: $"rpId={rpId}; PIN bytes not logged");
            rc = NormalizePinAuthTimeout(rc);
            if (rc != 0) return (NotePinAuthOp(rc), new());

            // Each credential pointer belongs to the rk object, so its id, user id and names are
            // copied into managed values before the finally frees rk.
            var count = FidoNative.fido_credman_rk_count(rk);
            var list = new List<RkData>((int)count);
            for (nuint i = 0; i < count; i++)
            {
                var cred = FidoNative.fido_credman_rk(rk, i);
                // Null credential slots are skipped, so the returned list can hold fewer rows than
                // count.
                if (cred == nint.Zero) continue;
                var credId = ReadBytes(FidoNative.fido_cred_id_ptr(cred), FidoNative.fido_cred_id_len(cred));
                var userId = ReadBytes(FidoNative.fido_cred_user_id_ptr(cred), FidoNative.fido_cred_user_id_len(cred));
                var userName = PtrToUtf8(FidoNative.fido_cred_user_name_ptr(cred));
                var displayName = PtrToUtf8(FidoNative.fido_cred_display_name_ptr(cred));
                list.Add(new RkData(credId, userId, userName, displayName));
            }
            return (NotePinAuthOp(0), list);
        }
        finally
        {
            FidoNative.fido_credman_rk_free(ref rk);
        }
    }

    /// <summary>
    /// 刪除指定 credential ID 的 passkey。
    /// </summary>
    public int DeleteCredential(byte[] credentialId, SecurePin pin)
    {
        ThrowIfDisposed();
        // An empty id returns an error without touching the device and without arming the
        // cooldown.
        if (credentialId.Length == 0) return FidoConstants.FIDO_ERR_ERR;

        // The array is pinned so its address stays valid for the native call; the handle is freed
        // in finally even if the call throws.
        var handle = GCHandle.Alloc(credentialId, GCHandleType.Pinned);
        try
        {
            ApplyPinAuthIoTimeout();
            using var pinBuf = PinnedPinBuffer.Pin(pin);
            var rc = CallNative(nameof(FidoNative.fido_credman_del_dev_rk), "credentialManagement.deleteCredential (via clientPIN)",
                () => FidoNative.fido_credman_del_dev_rk(_dev, handle.AddrOfPinnedObject(), (nuint)credentialId.Length, pinBuf.Ptr),
                detail: "PIN bytes not logged");
            return NotePinAuthOp(NormalizePinAuthTimeout(rc));
        }
        finally
        {
            handle.Free();
        }
    }

    /// <summary>
    /// Builds a local credential with the given id and user data, using newDisplayName as the
    /// display name, then sends it as updateUserInformation with the PIN; the local struct is freed
    /// on every path.
    /// </summary>
    public int RenameCredential(byte[] credentialId, byte[] userId, string userName, string newDisplayName, SecurePin pin)
    {
        ThrowIfDisposed();
        var cred = FidoNative.fido_cred_new();
        if (cred == nint.Zero) return FidoConstants.FIDO_ERR_ERR;
        try
        {
            // Each managed array is pinned only for the setter that reads it and unpinned right
            // after, before the next step runs.
            var credIdHandle = GCHandle.Alloc(credentialId, GCHandleType.Pinned);
            int rc;
            try
            {
                rc = CallNative(nameof(FidoNative.fido_cred_set_id), "N/A (local struct)",
                    () => FidoNative.fido_cred_set_id(cred, credIdHandle.AddrOfPinnedObject(), (nuint)credentialId.Length));
            }
            finally { credIdHandle.Free(); }
            // A failed set_id returns the code directly, so no cooldown is armed for it.
            if (rc != 0) return rc;

            var userIdHandle = GCHandle.Alloc(userId, GCHandleType.Pinned);
            try
            {
                rc = CallNative(nameof(FidoNative.fido_cred_set_user), "N/A (local struct)",
                    () => FidoNative.fido_cred_set_user(cred, userIdHandle.AddrOfPinnedObject(), (nuint)userId.Length, userName, newDisplayName, null));
            }
            finally { userIdHandle.Free(); }
            if (rc != 0) return NoteOp(rc);

            // The PIN timeout and PIN buffer are set up only after both local setters succeed, so
            // a bad id or user skips the device round trip.
            ApplyPinAuthIoTimeout();
            using var pinBuf = PinnedPinBuffer.Pin(pin);
            rc = CallNative(nameof(FidoNative.fido_credman_set_dev_rk), "credentialManagement.updateUserInformation (via clientPIN)",
                () => FidoNative.fido_credman_set_dev_rk(_dev, cred, pinBuf.Ptr),
                detail: "PIN bytes not logged");
            return NotePinAuthOp(NormalizePinAuthTimeout(rc));
        }
        finally
        {
            FidoNative.fido_cred_free(ref cred);
        }
    }

    /// <summary>
    /// Returns null for a null pointer so optional strings such as RP names and display names come
    /// back as null instead of failing.
    /// </summary>
    private static string? PtrToUtf8(nint ptr) => ptr == nint.Zero ? null : Marshal.PtrToStringUTF8(ptr);
    /// <summary>
    /// Copies native bytes into a new managed array so the data outlives the native object; a null
    /// pointer or zero length yields an empty array, and 32 bytes at ptr yield a 32-byte array.
    /// </summary>
    private static byte[] ReadBytes(nint ptr, nuint len)
    {
        if (ptr == nint.Zero || len == 0) return [];
        var arr = new byte[(int)len];
        Marshal.Copy(ptr, arr, 0, (int)len);
        return arr;
    }

    /// <summary>
    /// Runs the delegate and returns its result code unchanged; callers pass the API name, CTAP
    /// command and detail alongside.
    /// </summary>
    private static int CallNative(string api, string ctap, Func<int> call, string? detail = null)
    {
        return call();
    }

    /// <summary>
    /// Void counterpart of CallNative for calls that return no code, such as close, free, cancel
    /// and set_timeout.
    /// </summary>
    private static void CallNativeVoid(string api, string ctap, Action call, string? detail = null)
    {
        call();
    }

    /// <summary>
    /// Sends authenticatorReset under the given IO timeout; cancelling ct calls fido_dev_cancel
    /// from the token's callback so the blocking reset can return early.
    /// </summary>
    public int Reset(int timeoutMs = ResetIoTimeoutMs,
                     CancellationToken ct = default)
    {
        ThrowIfDisposed();
        try
        {
            ApplyIoTimeout(timeoutMs);

            // When ct cannot be cancelled, a default registration is used, and disposing it does
            // nothing.
            using var ctReg = ct.CanBeCanceled
                ? ct.Register(() => CancelPendingSafe())
                : default;

            var rc = CallNative(nameof(FidoNative.fido_dev_reset), "authenticatorReset",
                () => FidoNative.fido_dev_reset(_dev));

            // A cancellation seen after the call wins over the device's own code, so the caller
            // gets KEEPALIVE_CANCEL even if the reset returned something else.
            if (ct.IsCancellationRequested)
            {
                CancelPendingSafe();
                return NoteOp(FidoConstants.FIDO_ERR_KEEPALIVE_CANCEL);
            }
            // The presence-wait timeout is normalized first, so NoteOp judges the normalized code
            // when deciding on the cooldown.
            return NoteOp(NormalizeResetPresenceTimeout(rc));
        }
        catch
        {
            CancelPendingSafe();
            throw;
        }
    }

    /// <summary>
    /// 把 authenticatorReset 期間的 presence-wait 逾時展回正確錯誤。
    /// </summary>
    public static int NormalizeResetPresenceTimeout(int rc) => FidoTimeoutNormalizer.NormalizeResetPresenceTimeout(rc);

    /// <summary>
    /// 取消目前裝置上進行中的 CTAP transaction（讓
    /// fido_dev_reset / make_cred / get_assert 立刻回傳，而非等 user presence 超時）。
    /// </summary>
    public void CancelPending()
    {
        // Public entry point that does nothing after Dispose; CancelPendingSafe itself only checks
        // the handle.
        if (_disposed || _dev == nint.Zero) return;
        CancelPendingSafe();
    }

    /// <summary>
    /// Swallows every exception so it can run from catch blocks, cancellation callbacks and Dispose
    /// without masking the first error.
    /// </summary>
    private void CancelPendingSafe()
    {
        // The handle is zero after it was abandoned in Dispose, so no cancel reaches a handle the
        // session has given up.
        if (_dev == nint.Zero) return;
        try { CallNativeVoid(nameof(FidoNative.fido_dev_cancel), "N/A (cancel)", () => FidoNative.fido_dev_cancel(_dev)); }
        catch { }
    }

    /// <summary>
    /// Sets the timeout on the handle itself, so it stays in force for every later call until
    /// another Apply call changes it.
    /// </summary>
    private void ApplyIoTimeout(int timeoutMs) =>
        CallNativeVoid(nameof(FidoNative.fido_dev_set_timeout), "N/A (io timeout)",
            () => FidoNative.fido_dev_set_timeout(_dev, timeoutMs), detail: $"ms={timeoutMs}");

    /// <summary>
    /// 等待裝置上的實體使用者接觸（user presence / touch）。
    /// 在 timeoutMs 內確認接觸回傳 0；逾時或取消時回傳錯誤碼。
    /// </summary>
    public int WaitForTouch(int timeoutMs, CancellationToken ct = default)
    {
        // Starts a touch request, then polls its status in slices, checking ct between slices;
        // every exit path except an early begin failure cancels the pending request.
        ThrowIfDisposed();
        try
        {
            // If the touch request cannot be started, the code is returned through NoteOp with no
            // cancel, since nothing is pending yet.
            var rc = CallNative(nameof(FidoNative.fido_dev_get_touch_begin), "N/A (touch begin)", () => FidoNative.fido_dev_get_touch_begin(_dev));
            if (rc != 0) return NoteOp(rc);
            var sw = Stopwatch.StartNew();
            // Example: with timeoutMs 500 the polls last about 200, 200 and 100 ms, so the loop
            // ends close to the requested time rather than a full slice later.
            while (sw.ElapsedMilliseconds < timeoutMs)
            {
                if (ct.IsCancellationRequested)
                {
                    CancelPendingSafe();
                    return NoteOp(FidoConstants.FIDO_ERR_KEEPALIVE_CANCEL);
                }
                // The slice is capped at 200 ms so a cancellation is noticed within about that
                // long; a non-positive remainder ends the loop.
                int slice = (int)Math.Min(200, timeoutMs - sw.ElapsedMilliseconds);
                if (slice <= 0) break;
                var ev = 0;
                // A non-zero status goes through the reset presence-timeout normalizer before
                // NoteOp decides on the cooldown.
                int trc = FidoNative.fido_dev_get_touch_status(_dev, out ev, slice);
                if (trc != 0)
                {
                    CancelPendingSafe();
                    return NoteOp(NormalizeResetPresenceTimeout(trc));
                }
                // An ev of 1 is treated as a confirmed touch; any other value keeps polling.
                if (ev == 1)
                {
                    CancelPendingSafe();
                    // 短暫冷卻，讓下一個 session 不會緊接著搶在裝置清掉殘留回應前開啟。
                    _cooldownUntilUtc = DateTime.UtcNow.AddMilliseconds(500);
                    return NoteOp(0);
                }
            }
            // Reached when the time runs out without a touch, reported as FIDO_ERR_ACTION_TIMEOUT.
            CancelPendingSafe();
            return NoteOp(FidoConstants.FIDO_ERR_ACTION_TIMEOUT);
        }
        catch
        {
            CancelPendingSafe();
            throw;
        }
    }

    /// <summary>
    /// 建立新 credential（passkey / WebAuthn registration）。
    /// </summary>
    public int MakeCredential(MakeCredentialRequest request, out MakeCredentialResult? result,
                              CancellationToken ct = default)
    {
        // Fills a libfido2 credential from request, runs authenticatorMakeCredential under
        // request.TimeoutMs with ct wired to cancel, and on success copies id, public key and raw
        // authData into result.
        ThrowIfDisposed();
        result = null;

        var cred = FidoNative.fido_cred_new();
        if (cred == nint.Zero) return FidoConstants.FIDO_ERR_INTERNAL;

        try
        {
            int rc;
            // Each setter failure returns its code at once without NoteOp, so a bad request never
            // arms the cooldown; the finally still frees cred.
            if ((rc = FidoNative.fido_cred_set_type(cred, FidoConstants.COSE_ES256)) != 0) return rc;
            if ((rc = FidoNative.fido_cred_set_clientdata_hash(cred,
                    request.ClientDataHash, (nuint)request.ClientDataHash.Length)) != 0) return rc;
            if ((rc = FidoNative.fido_cred_set_rp(cred, request.RpId, request.RpName)) != 0) return rc;
            // UserName is passed for both the user name and the display name.
            if ((rc = FidoNative.fido_cred_set_user_bytes(cred,
                    request.UserId, (nuint)request.UserId.Length,
                    request.UserName, request.UserName,  /* display_name = userName 以簡化 */
                    null)) != 0) return rc;
            // A false ResidentKey omits the rk option rather than sending false.
            if ((rc = FidoNative.fido_cred_set_rk(cred, request.ResidentKey ? FidoConstants.FIDO_OPT_TRUE : FidoConstants.FIDO_OPT_OMIT)) != 0) return rc;
            if ((rc = FidoNative.fido_cred_set_extensions(cred,
                    request.HmacSecret ? FidoConstants.FIDO_EXT_HMAC_SECRET : 0)) != 0) return rc;
            // A CredProtect of zero leaves the option unset, so the authenticator's default
            // applies.
            if (request.CredProtect != 0)
                if ((rc = FidoNative.fido_cred_set_prot(cred, request.CredProtect)) != 0) return rc;

            // The timeout is applied only after every setter succeeds, so a rejected request never
            // changes the handle's timeout.
            ApplyIoTimeout(request.TimeoutMs);

            using var ctReg = ct.CanBeCanceled
                ? ct.Register(() => CancelPendingSafe())
                : default;

            rc = CallNative(nameof(FidoNative.fido_dev_make_cred), "authenticatorMakeCredential",
                () => FidoNative.fido_dev_make_cred(_dev, cred, nint.Zero),
                detail: $"rp={request.RpId}");
            // A cancellation is checked before rc, so the result reports a cancel even if the
            // device returned another code.
            if (ct.IsCancellationRequested) return NoteOp(FidoConstants.FIDO_ERR_KEEPALIVE_CANCEL);
            if (rc != 0) return NoteOp(rc);

            // 讀取結果（指標屬於 cred 物件內部，cred 釋放前要先複製）
            var credId = ReadBytes(FidoNative.fido_cred_id_ptr(cred), FidoNative.fido_cred_id_len(cred));
            // These copies must finish before the finally frees cred, because the pointers live
            // inside the credential object.
            var pubkey = ReadBytes(FidoNative.fido_cred_pubkey_ptr(cred), FidoNative.fido_cred_pubkey_len(cred));
            var authData = ReadBytes(FidoNative.fido_cred_authdata_raw_ptr(cred), FidoNative.fido_cred_authdata_raw_len(cred));

            result = new MakeCredentialResult(credId, pubkey, authData);
            return 0;
        }
        catch
        {
            // An exception cancels any transaction still pending on the device before rethrowing,
            // so the next call does not meet a stale request.
            CancelPendingSafe();
            throw;
        }
        finally
        {
            // cred is freed on every path, including the early setter returns and the rethrow.
            FidoNative.fido_cred_free(ref cred);
        }
    }

    /// <summary>
    /// 使用既有 credential 進行登入簽章（WebAuthn assertion）。
    /// </summary>
    public int GetAssertion(AssertionRequest request,
                            out IReadOnlyList<AssertionResult> results,
                            CancellationToken ct = default)
    {
        // Sets client data hash, RP id and user presence, runs authenticatorGetAssertion under
        // request.TimeoutMs with ct wired to cancel, then copies every assertion the device
        // returned.
        ThrowIfDisposed();
        results = Array.Empty<AssertionResult>();

        var assert = FidoNative.fido_assert_new();
        if (assert == nint.Zero) return FidoConstants.FIDO_ERR_INTERNAL;

        try
        {
            int rc;
            if ((rc = FidoNative.fido_assert_set_clientdata_hash(assert,
                    request.ClientDataHash, (nuint)request.ClientDataHash.Length)) != 0) return rc;
            if ((rc = FidoNative.fido_assert_set_rp(assert, request.RpId)) != 0) return rc;
            // UserPresence false sends up as false explicitly instead of omitting it.
            if ((rc = FidoNative.fido_assert_set_up(assert,
                    request.UserPresence ? FidoConstants.FIDO_OPT_TRUE : FidoConstants.FIDO_OPT_FALSE)) != 0) return rc;

            ApplyIoTimeout(request.TimeoutMs);

            using var ctReg = ct.CanBeCanceled
                ? ct.Register(() => CancelPendingSafe())
                : default;

            rc = CallNative(nameof(FidoNative.fido_dev_get_assert), "authenticatorGetAssertion",
                () => FidoNative.fido_dev_get_assert(_dev, assert, nint.Zero),
                detail: $"rp={request.RpId} up={request.UserPresence}");
            // As in MakeCredential, a cancellation outranks the returned code.
            if (ct.IsCancellationRequested) return NoteOp(FidoConstants.FIDO_ERR_KEEPALIVE_CANCEL);
            if (rc != 0) return NoteOp(rc);

            // One AssertionResult is made per assertion, with credential id, user id, signature
            // and raw authData each copied into managed arrays.
            var count = FidoNative.fido_assert_count(assert);
            var list = new List<AssertionResult>((int)count);
            for (nuint i = 0; i < count; i++)
            {
                list.Add(new AssertionResult(
                    ReadBytes(
                        FidoNative.fido_assert_id_ptr(assert, i),
                        FidoNative.fido_assert_id_len(assert, i)),
                    ReadBytes(
                        FidoNative.fido_assert_user_id_ptr(assert, i),
                        FidoNative.fido_assert_user_id_len(assert, i)),
                    ReadBytes(
                        FidoNative.fido_assert_sig_ptr(assert, i),
                        FidoNative.fido_assert_sig_len(assert, i)),
                    ReadBytes(
                        FidoNative.fido_assert_authdata_raw_ptr(assert, i),
                        FidoNative.fido_assert_authdata_raw_len(assert, i))));
            }
            results = list;
            return 0;
        }
        catch
        {
            // Any exception cancels the pending transaction before rethrowing; the assert object
            // is still freed in finally.
            CancelPendingSafe();
            throw;
        }
        finally
        {
            FidoNative.fido_assert_free(ref assert);
        }
    }

    /// <summary>
    /// Gives the native handle to callers while the session lives; the session keeps ownership, and
    /// Dispose closes and frees it.
    /// </summary>
    public nint RawHandle
    {
        get
        {
            ThrowIfDisposed();
            return _dev;
        }
    }
    public void Dispose()
    {
        // A second Dispose returns at once, so the handle is closed and the gate released at most
        // once.
        if (_disposed) return;
        _disposed = true;

        try
        {
            if (_skipClose)
            {
                // fido_dev_close can block on a stuck HID worker, so the handle
                // is abandoned instead of closed.  Keep the same-device cooldown
                // and release the global serial gate only after the cooldown.
                _cooldownUntilUtc = DateTime.UtcNow.AddMilliseconds(PinFailCooldownMs);
                // Clearing _dev makes any later cancel do nothing, while the local copy keeps the
                // pointer for the delayed work item.
                var abandoned = _dev;
                _dev = nint.Zero;
                bool wasHeld = _gateHeld;
                _gateHeld = false;
                // The slot is released on a pool thread after PinFailCooldownMs, so Dispose
                // returns without waiting; if the gate was not held, nothing is queued.
                if (wasHeld)
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        try { Thread.Sleep(PinFailCooldownMs); _ = abandoned; }
                        catch { }
                        finally
                        {
                            try { Gate.Release(); }
                            catch { }
                        }
                    });
                return;
            }
            // Any pending transaction is cancelled before close so a blocked request does not hold
            // up the close.
            CancelPendingSafe();
            try
            {
                CallNativeVoid(nameof(FidoNative.fido_dev_close), "HID close",
                    () => FidoNative.fido_dev_close(_dev), detail: $"dev=0x{_dev.ToInt64():X}");
            }
            catch { }
            // Close and free sit in separate try blocks so a failed close still lets the handle be
            // freed and the gate be released.
            try
            {
                CallNativeVoid(nameof(FidoNative.fido_dev_free), "N/A (free)",
                    () => FidoNative.fido_dev_free(ref _dev));
            }
            catch { }
            // Releases the slot last, after the handle is closed and freed, so the next session
            // opens only once this one has let go.
            ReleaseGate();
        }
        catch { }
    }

    private int NoteOp(int rc)
    {
        // Only libfido2's transport and receive errors (-1 to -4), FIDO_ERR_INTERNAL and 49–56 arm
        // the cooldown here. Every other code, including 0, passes through untouched.
        if (IsUnsafeTeardownCode(rc))
        {
            ArmPinFailCooldown(rc, nameof(NoteOp));
        }
        return rc;
    }

    /// <summary>
    /// Any non-zero code arms the cooldown, unlike NoteOp, which reacts only to the listed codes; 0
    /// passes through untouched.
    /// </summary>
    private int NotePinAuthOp(int rc)
    {
        if (rc != 0)
        {
            ArmPinFailCooldown(rc, nameof(NotePinAuthOp));
        }
        return rc;
    }

    /// <summary>
    /// Pushes the shared deadline PinFailCooldownMs ahead; a session opened 1 second later sleeps
    /// about 1.5 seconds in its constructor.
    /// </summary>
    private void ArmPinFailCooldown(int rc, string source)
    {
        _cooldownUntilUtc = DateTime.UtcNow.AddMilliseconds(PinFailCooldownMs);
    }

    /// <summary>
    /// Sets the skip-close flag and the cooldown together, so Dispose abandons the handle and the
    /// next session still waits the full cooldown.
    /// </summary>
    private void MarkSkipClose()
    {
        _skipClose = true;
        _cooldownUntilUtc = DateTime.UtcNow.AddMilliseconds(PinFailCooldownMs);
    }

    /// <summary>
    /// Matches the receive and transmit error range from FIDO_ERR_RX_INVALID_CBOR to FIDO_ERR_TX,
    /// FIDO_ERR_INTERNAL, and the range from FIDO_ERR_PIN_INVALID to FIDO_ERR_PIN_TOKEN_EXPIRED.
    /// </summary>
    private static bool IsUnsafeTeardownCode(int rc) =>
        rc is (>= FidoConstants.FIDO_ERR_RX_INVALID_CBOR and <= FidoConstants.FIDO_ERR_TX)
            or FidoConstants.FIDO_ERR_INTERNAL or (>= FidoConstants.FIDO_ERR_PIN_INVALID and <= FidoConstants.FIDO_ERR_PIN_TOKEN_EXPIRED);

    private void ReleaseGate()
    {
        // The flag makes release happen at most once per session; a second call returns without
        // touching the semaphore.
        if (!_gateHeld) return;
        _gateHeld = false;
        try { Gate.Release(); }
        catch { }
    }

    /// <summary>
    /// Every public operation calls this first, so use after Dispose throws ObjectDisposedException
    /// instead of reaching a freed handle.
    /// </summary>
    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);

    /// <summary>
    /// Calls fido_dev_reset directly, with none of the timeout, cancellation or cooldown handling
    /// that Reset adds.
    /// </summary>
    private int ResetRaw() => FidoNative.fido_dev_reset(_dev);

    /// <summary>
    /// Holds a PIN as pinned, null-terminated UTF-8 bytes for one native call; the Ptr it exposes
    /// is valid only until Dispose.
    /// </summary>
    private readonly struct PinnedPinBuffer : IDisposable
    {
        public nint Ptr { get; }
        private readonly byte[]? _bytes;
        private readonly GCHandle _handle;

        private PinnedPinBuffer(byte[]? bytes, GCHandle handle, nint ptr)
        {
            _bytes = bytes;
            _handle = handle;
            Ptr = ptr;
        }

        /// <summary>
        /// A null pin, or a pin whose UTF-8 conversion yields null, gives a buffer with a zero Ptr,
        /// which the native calls receive as no PIN.
        /// </summary>
        public static PinnedPinBuffer Pin(SecurePin? pin)
        {
            var bytes = pin?.ToUtf8NullTerminated();
            if (bytes is null)
                return new(null, default, nint.Zero);

            // Pinning keeps the array from moving during the native call, so the bytes the native
            // side reads are the ones zeroed in Dispose.
            var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            return new(bytes, handle, handle.AddrOfPinnedObject());
        }

        /// <summary>
        /// Does nothing for an empty buffer, since that buffer holds no bytes and no handle.
        /// </summary>
        public void Dispose()
        {
            if (_bytes is null)
                return;

            // Bytes are zeroed before the handle is freed, while the array is still pinned, so no
            // unzeroed copy is left where the native call read it.
            SecurePin.ZeroUtf8(_bytes);
            _handle.Free();
        }
    }
}
