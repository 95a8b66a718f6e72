// A stand-in for a FIDO2 security key, used by the tests.
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using DorroBex.Native;
using DorroBex.Native.Security;
using static DorroBex.Native.Interop.FidoConstants;

namespace DorroBex.Stubs;

public sealed class StubFidoSession : IFidoDeviceSession
{
    private static readonly byte[] Aaguid = new byte[16];
    private readonly StubFidoKey _key;
    private readonly ManualResetEventSlim _cancel = new(false);
    private volatile bool _disposed;

    public StubFidoSession(StubFidoKey key) => _key = key;

    public bool IsFido2 => true;
    public bool IsWinHello => false;
    public bool SupportsCredman => true;
    public bool SupportsPin => true;
    public bool HasPin => _key.Pin != null;
    public bool SupportsUv => false;

    public CborInfo GetCborInfo()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!_key.PluggedIn) return CborInfo.Default; // as the real session does on a failed GetInfo
        lock (_key.Sync)
            return new CborInfo(63, _key.MinPinLength, _key.MaxResidentCredentials - _key.Store.Count, "CTAP2.1");
    }

    public int SetPin(SecurePin newPin, SecurePin? oldPin)
    {
        if (Gone() is var rc && rc != 0) return rc;
        if (newPin.Length < _key.MinPinLength || Encoding.UTF8.GetByteCount(newPin.AsSpan()) > 63)
            return FIDO_ERR_PIN_POLICY_VIOLATION;
        lock (_key.Sync)
        {
            if (oldPin is null)
            {
                if (_key.PinValue != null) return FIDO_ERR_NOT_ALLOWED;
            }
            else
            {
                if (_key.PinValue == null) return FIDO_ERR_PIN_NOT_SET;
                if (_key.Retries == 0) return FIDO_ERR_PIN_BLOCKED;
                // A wrong PIN here only counts the retries down. CTAP2 keys also stop taking PIN
                // attempts after three wrong ones in a row until the key is powered again, which
                // this stub never does.
                if (!oldPin.AsSpan().SequenceEqual(_key.PinValue))
                    return --_key.Retries == 0 ? FIDO_ERR_PIN_BLOCKED : FIDO_ERR_PIN_INVALID;
            }
            _key.PinValue = new string(newPin.AsSpan());
            _key.Retries = 8;
            return FIDO_OK;
        }
    }

    public int GetRetryCount(out int retries)
    {
        retries = 0;
        if (Gone() is var rc && rc != 0) return rc;
        retries = _key.PinRetries;
        return FIDO_OK;
    }

    /// <summary>
    /// These credential management calls throw in this stub even though SupportsCredman reports
    /// true. A CTAP 2.1 key that supports credential management answers them.
    /// </summary>
    public int GetCredmanMetadata(SecurePin pin, out long existing, out long remaining) => throw new NotSupportedException();
    public (int Rc, List<(string RpId, string? RpName)> Rows) EnumerateRps(SecurePin pin) => throw new NotSupportedException();
    public (int Rc, List<RkData> Rows) EnumerateRks(string rpId, SecurePin pin) => throw new NotSupportedException();
    public int DeleteCredential(byte[] credentialId, SecurePin pin) => throw new NotSupportedException();
    public int RenameCredential(byte[] credentialId, byte[] userId, string userName, string newDisplayName, SecurePin pin) =>
        throw new NotSupportedException();

    public int Reset(int timeoutMs, CancellationToken ct = default)
    {
        if (Gone() is var rc && rc != 0) return rc;
        if (DateTime.UtcNow - _key.PluggedAtUtc > TimeSpan.FromMilliseconds(10_000)) return FIDO_ERR_NOT_ALLOWED;
        if ((rc = Touch(timeoutMs, ct)) != 0) return rc;
        lock (_key.Sync)
        {
            _key.PinValue = null;
            _key.Retries = 8;
            foreach (var e in _key.Store) e.Key.Dispose();
            _key.Store.Clear();
        }
        return FIDO_OK;
    }

    public void CancelPending() => _cancel.Set();

    public int WaitForTouch(int timeoutMs, CancellationToken ct = default) =>
        Gone() is var rc && rc != 0 ? rc : Touch(timeoutMs, ct);

    public int MakeCredential(MakeCredentialRequest request, out MakeCredentialResult result, CancellationToken ct = default)
    {
        result = null!;
        if (Gone() is var rc && rc != 0) return rc;
        if ((rc = Touch(request.TimeoutMs, ct)) != 0) return rc;
        lock (_key.Sync)
        {
            var same = _key.Store.FindIndex(e => e.Cred.RpId == request.RpId && e.Cred.UserId.AsSpan().SequenceEqual(request.UserId));
            if (request.ResidentKey && same < 0 && _key.Store.Count >= _key.MaxResidentCredentials)
                return FIDO_ERR_KEY_STORE_FULL;

            var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var q = ec.ExportParameters(false).Q;
            var credId = RandomNumberGenerator.GetBytes(32);
            var hasExt = request.CredProtect > 0 || request.HmacSecret;

            var a = Header(request.RpId, (byte)(0x41 | (hasExt ? 0x80 : 0)));
            a.AddRange(Aaguid);
            a.Add((byte)(credId.Length >> 8));
            a.Add((byte)credId.Length);
            a.AddRange(credId);
            Head(a, 5, 5);                         // COSE_Key
            Head(a, 0, 1); Head(a, 0, 2);          // kty: EC2
            Head(a, 0, 3); Head(a, 1, 6);          // alg: -7 (ES256)
            Head(a, 1, 0); Head(a, 0, 1);          // crv: P-256
            Head(a, 1, 1); Str(a, 2, q.X!);        // x
            Head(a, 1, 2); Str(a, 2, q.Y!);        // y
            if (hasExt)
            {
                Head(a, 5, (ulong)((request.CredProtect > 0 ? 1 : 0) + (request.HmacSecret ? 1 : 0)));
                if (request.CredProtect > 0) { Text(a, "credProtect"); Head(a, 0, (ulong)request.CredProtect); }
                if (request.HmacSecret) { Text(a, "hmac-secret"); a.Add(0xF5); }
            }

            if (request.ResidentKey)
            {
                var entry = (new StubCredential(request.RpId, credId, (byte[])request.UserId.Clone(), request.UserName), ec);
                if (same >= 0)
                {
                    _key.Store[same].Key.Dispose();
                    _key.Store[same] = entry;
                }
                else _key.Store.Add(entry);
            }
            else ec.Dispose();

            result = new MakeCredentialResult(credId, [.. q.X!, .. q.Y!], a.ToArray());
            return FIDO_OK;
        }
    }

    public int GetAssertion(AssertionRequest request, out IReadOnlyList<AssertionResult> results, CancellationToken ct = default)
    {
        results = Array.Empty<AssertionResult>();
        if (Gone() is var rc && rc != 0) return rc;
        if (!request.UserPresence && !_key.AllowsSilentRead) return FIDO_ERR_INVALID_OPTION;
        if (request.UserPresence && (rc = Touch(request.TimeoutMs, ct)) != 0) return rc;
        lock (_key.Sync)
        {
            var creds = _key.Store.Where(e => e.Cred.RpId == request.RpId).ToList();
            if (creds.Count == 0) return FIDO_ERR_NO_CREDENTIALS;
            var authData = Header(request.RpId, (byte)(request.UserPresence ? 0x01 : 0x00)).ToArray();
            byte[] signed = [.. authData, .. request.ClientDataHash];
            results = creds.Select(e => new AssertionResult(e.Cred.CredentialId, e.Cred.UserId,
                e.Key.SignData(signed, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence), authData)).ToList();
            return FIDO_OK;
        }
    }

    public void Dispose() => _disposed = true;

    // 0 while usable; FIDO_ERR_TX once the key has been unplugged.
    private int Gone()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return _key.PluggedIn ? FIDO_OK : FIDO_ERR_TX;
    }

    // The user's touch: at once when the key is set to be touched, else it waits for a cancel or the timeout.
    private int Touch(int timeoutMs, CancellationToken ct)
    {
        if (_key.UserTouches) return FIDO_OK;
        _cancel.Reset();
        try
        {
            return _cancel.Wait(Math.Max(timeoutMs, 0), ct) ? FIDO_ERR_KEEPALIVE_CANCEL : FIDO_ERR_ACTION_TIMEOUT;
        }
        catch (OperationCanceledException)
        {
            return FIDO_ERR_KEEPALIVE_CANCEL;
        }
    }

    // rpIdHash | flags | sign counter (big-endian); the caller holds the key's lock.
    private List<byte> Header(string rpId, byte flags)
    {
        var a = new List<byte>(SHA256.HashData(Encoding.UTF8.GetBytes(rpId))) { flags };
        var counter = new byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(counter, ++_key.Counter);
        a.AddRange(counter);
        return a;
    }

    private static void Head(List<byte> a, int major, ulong v)
    {
        var m = (byte)(major << 5);
        if (v < 24) a.Add((byte)(m | v));
        else if (v <= byte.MaxValue) { a.Add((byte)(m | 24)); a.Add((byte)v); }
        else if (v <= ushort.MaxValue) { a.Add((byte)(m | 25)); a.Add((byte)(v >> 8)); a.Add((byte)v); }
        else { a.Add((byte)(m | 26)); for (var s = 24; s >= 0; s -= 8) a.Add((byte)(v >> s)); }
    }

    // A byte string (major 2) or a UTF-8 text string (major 3).
    private static void Str(List<byte> a, int major, byte[] b) { Head(a, major, (ulong)b.Length); a.AddRange(b); }

    private static void Text(List<byte> a, string s) => Str(a, 3, Encoding.UTF8.GetBytes(s));
}
