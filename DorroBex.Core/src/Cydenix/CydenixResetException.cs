/*
 * Exception for a failed reset that carries a CydenixResetError kind, whether the card was already
 * changed and a native error code, with the message and inner exception passed to Exception.
 */
namespace DorroBex.Core.Cydenix;

/// <summary>清除流程的可預期失敗。訊息會直接拿來顯示給使用者。</summary>
public sealed class CydenixResetException : Exception
{
    /// <param name="cardModified">這之前的步驟有沒有改過卡片</param>
    public CydenixResetException(
        CydenixResetError error,
        string message,
        bool cardModified = false,
        int nativeCode = 0,
        Exception? inner = null
    )
        : base(message, inner)
    {
        Error = error;
        CardModified = cardModified;
        NativeCode = nativeCode;
    }

    public CydenixResetError Error { get; }
    public bool CardModified { get; }
    public int NativeCode { get; }
}
