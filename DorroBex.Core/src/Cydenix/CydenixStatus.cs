using DorroBex.Native;

namespace DorroBex.Core.Cydenix;

/// <summary>
/// Unlike CydenixKeyCheck, this has no Unknown or NotRequired case.
/// </summary>
public enum CydenixKeyStatus
{
    Verified,
    NotCydenixKey,
    NeedsTouch,
}

/// <summary>Marker decision made before any destructive step.</summary>
public enum CydenixKeyCheck { NotRequired, Verified, NotCydenixKey, Unknown, ResetUnavailable }
