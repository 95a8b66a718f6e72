namespace DorroBex.Core.Cydenix;

/// <summary>
/// 卡上 CYDENIX 狀態的快照。
/// CountA 跟 CountM 是卡上讀到的 A 與 M 憑證數；
/// MarkerValid 是硬體驗 hmac-secret 得出來的結果，沒能驗證時是 null。
/// </summary>
public sealed record CydenixCardStatus(
    byte[]? CredentialIdA,
    byte[]? Marker,
    int CountA,
    int CountM,
    bool? MarkerValid,
    bool NeededTouch
)
{
    /// <summary>
    /// Presence is judged by null only, so an empty array still counts as present. The counters are
    /// not consulted.
    /// </summary>
    public bool HasA => CredentialIdA != null;
    public bool HasM => Marker != null;
    /// <summary>
    /// A card is blank only when neither the A credential nor the marker is present.
    /// </summary>
    public bool IsBlank => !HasA && !HasM;
}

public sealed class CydenixTouchRequiredException : Exception
{
    public CydenixTouchRequiredException()
        : base("這張卡不支援免觸碰讀取。") { }
}
