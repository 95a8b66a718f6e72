/*
 * Failure reasons a reset can report, with rewrite failures split into a retryable and a final
 * case.
 */
using DorroBex.Core.Models;
using DorroBex.Core.Services;

namespace DorroBex.Core.Cydenix;

public enum CydenixResetError
{
    NoTrustedKeys,
    ResetKeyUnavailable,
    ReadFailed,
    NoMarker,
    NotVerified,
    ResetWindowExpired,
    TouchTimeout,
    Cancelled,
    ResetFailed,
    RewriteFailedRetryable,
    RewriteFailed,
}
