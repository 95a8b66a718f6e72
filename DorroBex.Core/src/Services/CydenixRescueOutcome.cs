/*
 * Rescue result record whose success depends only on Error being null.
 */
using DorroBex.Core.Cydenix;

namespace DorroBex.Core.Services
{
    /// <summary>救援流程的結果，給 UI 用來顯示文案。</summary>
    public sealed record CydenixRescueOutcome(
        CydenixRescueState? State,
        string? RequestCode = null,
        CydenixRescueError? Error = null,
        bool CardModified = false,
        string? Detail = null
    )
    {
        /// <summary>
        /// State and RequestCode are not consulted here.
        /// </summary>
        public bool IsSuccess => Error == null;
    }
}
