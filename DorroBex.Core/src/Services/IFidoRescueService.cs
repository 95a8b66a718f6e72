/*
 * Rescue takes two calls: BeginAsync starts from a candidate returned by GetCandidatesAsync, and
 * CompleteAsync takes the device path and a rescue code.
 */
namespace DorroBex.Core.Services;

public interface IFidoRescueService
{
    Task<IReadOnlyList<RescueCandidate>> GetCandidatesAsync(CancellationToken ct = default);
    Task<CydenixRescueOutcome> BeginAsync(
        RescueCandidate card, IProgress<string>? progress = null, CancellationToken ct = default);
    Task<CydenixRescueOutcome> CompleteAsync(
        string path, string rescueCode, IProgress<string>? progress = null, CancellationToken ct = default);
}
