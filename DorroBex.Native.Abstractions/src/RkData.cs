namespace DorroBex.Native;

/// <summary>Raw resident key data.</summary>
public sealed record RkData(
    byte[] CredId,
    byte[] UserId,
    string UserName,
    string DisplayName);
