using System.Security.Cryptography;
using System.Text;
using DorroBex.Native;
using DorroBex.Native.Interop;

namespace DorroBex.Core.Cydenix;

/// <summary>
/// 讀寫一張卡上的 CYDENIX key 資料（A 與標記 M，見 <see cref="CydenixMarker"/>）。
/// </summary>
public sealed class CydenixCard
{
    private const int SilentReadTimeoutMs = 5_000;
    private static readonly byte[] UserIdA = Encoding.UTF8.GetBytes("CYDENIX-A");

    private readonly IFidoDeviceSession _session;
    private readonly Action<string>? _onProgress;

    public CydenixCard(IFidoDeviceSession session, Action<string>? onProgress = null)
    {
        _session = session;
        _onProgress = onProgress;
    }

    /// <summary>
    /// Reads A and M without user presence. A key that refuses a silent read throws
    /// CydenixTouchRequiredException unless verifyIdentity is set, in which case it is read with a
    /// touch (NeededTouch). A blank key is not an error.
    /// </summary>
    public CydenixCardStatus Inspect(IReadOnlyList<byte[]> trustedKeys, bool verifyIdentity, CancellationToken ct)
    {
        var touched = false;
        var a = Read(CydenixMarker.RpIdA, verifyIdentity, ref touched, ct);
        var m = Read(CydenixMarker.RpIdM, verifyIdentity, ref touched, ct);

        var credentialIdA = a.FirstOrDefault()?.CredentialId;
        var marker = m.FirstOrDefault()?.UserId;
        bool? valid = null;
        // Nothing can be verified without trusted keys, or without both an A and an M.
        if (trustedKeys.Count > 0 && a.Count > 0 && m.Count > 0)
        {
            valid = false;
            foreach (var ra in a)
            {
                var paired = m.FirstOrDefault(rm => CydenixMarker.Verify(trustedKeys, ra.CredentialId, rm.UserId));
                if (paired is null)
                    continue;
                (credentialIdA, marker, valid) = (ra.CredentialId, paired.UserId, true);
                break;
            }
        }
        return new CydenixCardStatus(credentialIdA, marker, a.Count, m.Count, valid, touched);
    }

    /// <summary>Writes A, then M holding the marker signed with resetKey.</summary>
    public void Provision(ECDsa resetKey, CancellationToken ct)
    {
        var credentialIdA = CreateA(ct);
        WriteMarker(CydenixMarker.Sign(resetKey, credentialIdA), ct);
    }

    /// <summary>0x04‖X‖Y, the form the trusted keys are kept in.</summary>
    public static byte[] PublicKeyUncompressed(ECDsa key)
    {
        var q = key.ExportParameters(false).Q;
        return [0x04, .. q.X!, .. q.Y!];
    }

    /// <summary>Makes the resident A (credProtect and hmac-secret) and returns its credential id.</summary>
    internal byte[] CreateA(CancellationToken ct)
    {
        _onProgress?.Invoke("Cydenix.Progress.WriteKey");
        var rc = _session.MakeCredential(new MakeCredentialRequest(CydenixMarker.RpIdA, "CYDENIX", UserIdA, "CYDENIX",
            RandomNumberGenerator.GetBytes(32), ResidentKey: true, HmacSecret: true,
            CredProtect: FidoConstants.FIDO_CRED_PROT_UV_OPTIONAL, CydenixResetter.ResetTouchTimeoutMs), out var made, ct);
        if (rc != FidoConstants.FIDO_OK)
            throw new FidoException(rc, "建立 CYDENIX key 憑證 A 失敗");
        try
        {
            var authData = AuthenticatorData.Parse(made.AuthDataRaw);
            if (authData.CredentialId is { } id && id.AsSpan().SequenceEqual(made.CredentialId))
                return made.CredentialId;
        }
        catch (FormatException) { }
        throw new CydenixResetException(CydenixResetError.RewriteFailed, "金鑰回傳的憑證 A 資料不一致。", cardModified: true);
    }

    /// <summary>Writes M, whose user id is the marker.</summary>
    internal void WriteMarker(byte[] marker, CancellationToken ct)
    {
        _onProgress?.Invoke("Cydenix.Progress.WriteMarker");
        var rc = _session.MakeCredential(new MakeCredentialRequest(CydenixMarker.RpIdM, "CYDENIX", marker, "CYDENIX",
            RandomNumberGenerator.GetBytes(32), ResidentKey: true, HmacSecret: false,
            CredProtect: FidoConstants.FIDO_CRED_PROT_UV_OPTIONAL, CydenixResetter.ResetTouchTimeoutMs), out _, ct);
        if (rc != FidoConstants.FIDO_OK)
            throw new FidoException(rc, "寫入 CYDENIX key 標記失敗");
    }

    private IReadOnlyList<AssertionResult> Read(string rpId, bool verifyIdentity, ref bool touched, CancellationToken ct)
    {
        var rc = Assert(rpId, touched, ct, out var results);
        // Once a key has refused a silent read, later reads ask for a touch straight away.
        if (!touched && rc is FidoConstants.FIDO_ERR_UNSUPPORTED_OPTION or FidoConstants.FIDO_ERR_INVALID_OPTION
                or FidoConstants.FIDO_ERR_UP_REQUIRED)
        {
            if (!verifyIdentity)
                throw new CydenixTouchRequiredException();
            touched = true;
            _onProgress?.Invoke("Cydenix.Progress.Touch");
            rc = Assert(rpId, true, ct, out results);
        }

        if (ct.IsCancellationRequested || rc == FidoConstants.FIDO_ERR_KEEPALIVE_CANCEL)
            throw new CydenixResetException(CydenixResetError.Cancelled, "已取消讀取 CYDENIX key 資料。",
                nativeCode: FidoConstants.FIDO_ERR_KEEPALIVE_CANCEL);
        if (rc == FidoConstants.FIDO_ERR_NO_CREDENTIALS)
            return Array.Empty<AssertionResult>();
        if (rc != FidoConstants.FIDO_OK)
            throw new CydenixResetException(CydenixResetError.ReadFailed, $"讀取 CYDENIX key 資料失敗（rc=0x{rc:X2}）。", nativeCode: rc);

        var rpIdHash = SHA256.HashData(Encoding.UTF8.GetBytes(rpId));
        foreach (var result in results)
        {
            try
            {
                if (AuthenticatorData.Parse(result.AuthDataRaw).RpIdHash.AsSpan().SequenceEqual(rpIdHash))
                    continue;
            }
            catch (FormatException) { }
            throw new CydenixResetException(CydenixResetError.ReadFailed, "金鑰回傳的 authenticatorData 與 rp 不符。");
        }
        return results;
    }

    private int Assert(string rpId, bool userPresence, CancellationToken ct, out IReadOnlyList<AssertionResult> results)
    {
        if (ct.IsCancellationRequested)
        {
            results = Array.Empty<AssertionResult>();
            return FidoConstants.FIDO_ERR_KEEPALIVE_CANCEL;
        }
        return _session.GetAssertion(new AssertionRequest(rpId, RandomNumberGenerator.GetBytes(32), userPresence,
            userPresence ? CydenixResetter.ResetTouchTimeoutMs : SilentReadTimeoutMs), out results, ct);
    }
}
