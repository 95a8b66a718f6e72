namespace DorroBex.Core.Cydenix;

/// <summary>A provisioning rewrite that failed after a successful reset and may be retried.</summary>
public interface IPendingCydenixRewrite : IDisposable
{
    /// <summary>
    /// Each attempt yields a new ResetOutcome. Dispose once no further retry is wanted.
    /// </summary>
    Task<ResetOutcome> RetryAsync(IProgress<string>? progress = null, CancellationToken ct = default);
}
