/*
 * Reset contract by device path: a double-touch reset that reports progress text, and a Cydenix
 * key check.
 */
using DorroBex.Core.Cydenix;

namespace DorroBex.Core.Services;

public interface IFidoResetService
{
    Task<ResetOutcome> ResetDeviceDoubleTouchAsync(
        string devicePath, IProgress<string>? progress = null, CancellationToken ct = default);
    Task<CydenixKeyCheck> CheckCydenixKeyAsync(string devicePath, CancellationToken ct = default);
}
