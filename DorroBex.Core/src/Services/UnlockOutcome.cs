/*
 * Unlock result that also fails when the key is flagged NotCydenixKey.
 */
using DorroBex.Core.Results;

namespace DorroBex.Core.Services;

public sealed record UnlockOutcome(FidoResult Result, bool NotCydenixKey = false)
{
    public bool IsSuccess => Result.IsSuccess && !NotCydenixKey;
}
