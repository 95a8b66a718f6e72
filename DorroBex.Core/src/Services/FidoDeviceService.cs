/*
 * Lists attached FIDO devices and reports what each can do, at two depths. The manifest paths
 * (GetDeviceIdentitiesAsync, GetDevicePathsAsync, GetManifestDevicesAsync) use only the
 * enumerator's entries through AllowedEntries and never open a device, so their capabilities are
 * fixed placeholders. EnumerateDevicesAsync opens each allowed device, skips Windows Hello, runs
 * the CYDENIX check and reads real capabilities from the session. Under enforcement, verdicts live
 * in the static CydenixKeyRegistry: PassesCydenixCheck writes them and AllowedEntries prunes and
 * reads them, so an earlier full enumeration changes what later manifest calls list. All blocking
 * device work runs inside Task.Run.
 */
using System.Linq;
using Microsoft.Extensions.Logging;
using DorroBex.Core.Models;
using DorroBex.Core.Cydenix;
using DorroBex.Native;

namespace DorroBex.Core.Services;

/// <summary>
/// IFidoDeviceService 的實作。
/// 使用 fido_dev_info_manifest() 與 fido_dev_open_with_info() 列舉並查詢裝置能力。
/// </summary>
public sealed class FidoDeviceService : IFidoDeviceService
{
    private readonly ILogger<FidoDeviceService> _logger;
    private readonly IFidoDeviceSessionFactory _sessionFactory;
    private readonly IFidoDeviceEnumerator _enumerator;
    /// <summary>
    /// Decides whether CYDENIX checks and registry filtering happen at all, and supplies the
    /// trusted keys handed to Inspect.
    /// </summary>
    private readonly CydenixResetPolicy _policy;

    /// <summary>
    /// Uses CydenixResetPolicy.Default when no policy is given.
    /// </summary>
    public FidoDeviceService(
        ILogger<FidoDeviceService> logger,
        IFidoDeviceSessionFactory sessionFactory,
        IFidoDeviceEnumerator enumerator)
        : this(logger, sessionFactory, enumerator, CydenixResetPolicy.Default)
    {
    }

    public FidoDeviceService(
        ILogger<FidoDeviceService> logger,
        IFidoDeviceSessionFactory sessionFactory,
        IFidoDeviceEnumerator enumerator,
        CydenixResetPolicy policy)
    {
        _logger = logger;
        _sessionFactory = sessionFactory;
        _enumerator = enumerator;
        _policy = policy;
    }

    public async Task<IReadOnlyList<FidoDeviceInfo>> EnumerateDevicesAsync(
        CancellationToken ct = default)
    {
        // The token stops the work before it starts and is checked again by DoEnumerate before
        // each device.
        return await Task.Run(() => DoEnumerate(ct), ct);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<string>> GetDevicePathsAsync(CancellationToken ct = default)
    {
        var identities = await GetDeviceIdentitiesAsync(ct);
        // Paths come from the identities, so they get the same filtering, unchecked devices
        // included.
        return identities.Select(i => i.Path).ToList();
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<FidoDeviceIdentity>> GetDeviceIdentitiesAsync(
        CancellationToken ct = default)
    {
        return await Task.Run(() =>
        {
            // Passing true keeps devices the registry has not judged yet; under enforcement only
            // those recorded as NotCydenixKey are dropped.
            var entries = AllowedEntries(true);
            var outList = new List<FidoDeviceIdentity>(entries.Count);
            foreach (var entry in entries)
                outList.Add(new FidoDeviceIdentity(entry.Path, entry.VendorId, entry.ProductId));
            return outList;
        }, ct);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<FidoDeviceInfo>> GetManifestDevicesAsync(
        CancellationToken ct = default, bool includeUnchecked = false)
    {
        return await Task.Run(() =>
        {
            // By default unchecked devices are hidden under enforcement; callers that want them
            // listed pass includeUnchecked true.
            var entries = AllowedEntries(includeUnchecked);
            var outList = new List<FidoDeviceInfo>(entries.Count);
            // IsFido2 is reported as true without opening the device. The last flag is true only
            // when enforcement is on and the registry has no verdict; e.g. a newly attached device
            // listed with includeUnchecked true carries true, and after a Verified or NeedsTouch
            // verdict it carries false.
            foreach (var entry in entries)
                outList.Add(new FidoDeviceInfo(entry.Path, EvnoVikDevicePolicy.DisplayName,
                    entry.Manufacturer, entry.VendorId, entry.ProductId,
                    true, ManifestPlaceholderCapabilities,
                    _policy.Enforced && !CydenixKeyRegistry.Get(entry.Path).HasValue));
            return outList;
        }, ct);
    }

    /// <summary>manifest 路徑（列舉／閃爍）只需要 VID/PID，不需 authenticatorGetInfo。</summary>
    private static readonly DeviceCapabilities ManifestPlaceholderCapabilities =
        new(SupportsCredman: false, SupportsPin: true, HasPin: false,
            MaxPinLength: 63, MinPinLength: 4,
            ExistingCredentials: null, RemainingCredentials: null,
            CtapVersion: "CTAP2", SupportsBiometrics: false);

    /// <summary>
    /// A device that fails to open or throws while being queried is logged and left out, so one bad
    /// device never fails the whole list. The last flag of each result is false, since a device
    /// only gets here after the CYDENIX check passes or is not enforced.
    /// </summary>
    private IReadOnlyList<FidoDeviceInfo> DoEnumerate(CancellationToken ct)
    {
        var entries = AllowedEntries(true);

        _logger.LogDebug("fido_dev_info_manifest 偵測到 {Count} 個裝置", entries.Count);

        var results = new List<FidoDeviceInfo>(entries.Count);

        foreach (var entry in entries)
        {
            ct.ThrowIfCancellationRequested();

            if (!EvnoVikDevicePolicy.IsAllowed(entry))
                continue;

            try
            {
                // The open waits at most 2000 ms; the using disposes the session at the end of
                // each iteration, including on continue and on exceptions.
                using var session = _sessionFactory.Open(entry.Path, 2000);
                if (session.IsWinHello)
                    continue;

                // Under enforcement this may inspect the device and write a registry verdict; a
                // rejected device is skipped, logged only inside the check.
                if (!PassesCydenixCheck(session, entry.Path, ct))
                    continue;

                var caps = BuildCapabilities(session);
                results.Add(new FidoDeviceInfo(
                    entry.Path,
                    EvnoVikDevicePolicy.DisplayName,
                    entry.Manufacturer,
                    entry.VendorId,
                    entry.ProductId,
                    session.IsFido2,
                    caps,
                    false));

                _logger.LogDebug("裝置 {Name} ({Path}): FIDO2={F2}, Credman={CM}",
                    entry.ProductName, entry.Path, session.IsFido2, caps.SupportsCredman);
            }
            catch (FidoException ex)
            {
                _logger.LogWarning("無法開啟裝置 {Path}: {Msg}", entry.Path, ex.Message);
            }
            catch (Exception ex)
            {
                _logger.LogWarning("查詢裝置 {Path} 發生例外: {Msg}", entry.Path, ex.Message);
            }
        }

        return results;
    }

    /// <summary>
    /// 共用的裝置列舉 + EvnoVik 過濾（EnumerateDevicesAsync、GetDeviceIdentitiesAsync、GetManifestDevicesAsync 皆由此取得）。
    /// 強制 CYDENIX key 標記時，另外篩掉已判定不是 CYDENIX key 的裝置；尚未檢查者依 includeUnchecked 決定是否列出。
    /// </summary>
    private List<DeviceEntry> AllowedEntries(bool includeUnchecked)
    {
        // The EvnoVik filter always applies. The registry is only pruned and consulted when
        // enforcement is on.
        var allowed = _enumerator.EnumerateDevicePaths()
                          .Where(EvnoVikDevicePolicy.IsAllowed)
                          .ToList();
        // With enforcement off the registry is neither pruned nor read, so includeUnchecked has no
        // effect.
        if (!_policy.Enforced)
            return allowed;

        // Prune runs before the lookups below and receives only the paths that passed the EvnoVik
        // filter.
        CydenixKeyRegistry.Prune(allowed.Select(e => e.Path));
        return allowed.Where(e =>
        {
            var status = CydenixKeyRegistry.Get(e.Path);
            // Verified and NeedsTouch both pass. Only a recorded NotCydenixKey excludes the path.
            if (!status.HasValue)
                return includeUnchecked;
            return status.Value != CydenixKeyStatus.NotCydenixKey;
        }).ToList();
    }

    /// <summary>
    /// 檢查裝置是否為 CYDENIX key（未強制時一律通過）。結果記錄於 CydenixKeyRegistry。
    /// 需要觸碰或讀取失敗時暫時列出。
    /// </summary>
    private bool PassesCydenixCheck(IFidoDeviceSession session, string path, CancellationToken ct)
    {
        // With enforcement off every device passes and nothing is written to the registry.
        if (!_policy.Enforced)
            return true;

        // A stored verdict avoids inspecting the device again; NeedsTouch counts as a pass here,
        // so such a device keeps being listed without another read until its entry changes.
        var known = CydenixKeyRegistry.Get(path);
        if (known.HasValue)
            return known.Value != CydenixKeyStatus.NotCydenixKey;

        try
        {
            // Passing false here makes a key that needs a touch throw
            // CydenixTouchRequiredException, which is handled below. The presence service passes
            // true instead.
            var st = new CydenixCard(session).Inspect(_policy.TrustedKeys, false, ct);
            // Only MarkerValid exactly true counts; false and null both become NotCydenixKey and
            // are stored, so later AllowedEntries calls exclude the device.
            var status = st.MarkerValid == true ? CydenixKeyStatus.Verified : CydenixKeyStatus.NotCydenixKey;
            CydenixKeyRegistry.Set(path, status);

            if (status == CydenixKeyStatus.NotCydenixKey)
                _logger.LogInformation("不是 CYDENIX key（A={A} M={M}），不列出：{Path}", st.CountA, st.CountM, path);
            else if (st.CountA > 1 || st.CountM > 1)
                _logger.LogInformation("CYDENIX key 上有多餘憑證（A={A} M={M}），已配對出出廠的那組：{Path}", st.CountA, st.CountM, path);

            return status == CydenixKeyStatus.Verified;
        }
        catch (CydenixTouchRequiredException)
        {
            // The device is listed as NeedsTouch; the presence service later inspects it with
            // touch allowed and records the final verdict.
            CydenixKeyRegistry.Set(path, CydenixKeyStatus.NeedsTouch);
            return true;
        }
        catch (CydenixResetException ex)
        {
            // Nothing is written to the registry on a read failure, so the next enumeration
            // inspects the device again.
            _logger.LogWarning(ex, "讀取 CYDENIX key 標記失敗，暫時列出：{Path}", path);
            return true;
        }
    }

    /// <summary>
    /// 從已開啟的裝置 session 取得能力資訊。
    /// 優先使用 CTAP2 authenticatorGetInfo（CBOR）取得精確的 PIN 長度限制與可記錄的 Passkey 容量。
    /// 若裝置不支援 CTAP2（CTAP1），退回預設值。
    /// </summary>
    private static DeviceCapabilities BuildCapabilities(IFidoDeviceSession session)
    {
        // HasPin is reported only when the device also reports PIN support.
        bool supportsPin   = session.SupportsPin;
        bool supportsCredman = session.SupportsCredman;
        bool hasPin        = supportsPin && session.HasPin;
        bool supportsUv    = session.SupportsUv;

        // PIN 長度預設值
        int maxPinLen = 63;
        // The defaults 63 and 4 remain for CTAP1 devices and for getInfo values of zero or less;
        // e.g. a reported MaxPinLength of 0 leaves 63, while 128 is used as is.
        int minPinLen = 4;
        long? existingCredentials = null;
        long? remaining    = null;
        string ctap = "CTAP2";
        bool biometricCapable = false;

        if (session.IsFido2)
        {
            // CTAP2 裝置：讀取 authenticatorGetInfo（CBOR）
            var info = session.GetCborInfo();
            if (info.MaxPinLength > 0) maxPinLen = info.MaxPinLength;   // 直接使用，不截斷
            if (info.MinPinLength > 0) minPinLen = info.MinPinLength;
            // 負值表示無法取得，保留 null
            if (info.RkRemaining >= 0) remaining = info.RkRemaining;
            ctap = info.CtapVersion;
            biometricCapable = info.IndicatesBiometrics;
        }
        // else: U2F/CTAP1 裝置無 getInfo，使用預設值

        bool supportsUvResolved = supportsUv || biometricCapable;

        // SupportsBiometrics is true when the session reports UV support or getInfo indicates
        // biometrics.
        return new DeviceCapabilities(
            SupportsCredman: supportsCredman,
            SupportsPin: supportsPin,
            HasPin: hasPin,
            MaxPinLength: maxPinLen,
            MinPinLength: minPinLen,
            ExistingCredentials: existingCredentials,
            RemainingCredentials: remaining,
            CtapVersion: ctap,
            SupportsBiometrics: supportsUvResolved);
    }
}
