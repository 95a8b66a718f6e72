/*
 * Requests a touch check on a device path; the timeout defaults to 30000 ms.
 */
namespace DorroBex.Core.Services;

public interface IFidoPresenceService
{
    Task<UnlockOutcome> VerifyTouchAsync(
        string devicePath, int timeoutMs = 30000, CancellationToken ct = default);
}
