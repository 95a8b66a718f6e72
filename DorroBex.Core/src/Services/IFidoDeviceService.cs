/*
 * Asynchronous, cancellable queries that list FIDO devices as info records, paths or identities.
 */
using DorroBex.Core.Models;

namespace DorroBex.Core.Services;

public interface IFidoDeviceService
{
    Task<IReadOnlyList<FidoDeviceInfo>> EnumerateDevicesAsync(CancellationToken ct = default);
    Task<IReadOnlyList<string>> GetDevicePathsAsync(CancellationToken ct = default);
    Task<IReadOnlyList<FidoDeviceIdentity>> GetDeviceIdentitiesAsync(CancellationToken ct = default);
    /// <summary>
    /// The token comes before includeUnchecked, so name includeUnchecked explicitly when relying on
    /// the default token.
    /// </summary>
    Task<IReadOnlyList<FidoDeviceInfo>> GetManifestDevicesAsync(
        CancellationToken ct = default, bool includeUnchecked = false);
}
