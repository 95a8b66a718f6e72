using System.Collections.Concurrent;

namespace DorroBex.Core.Cydenix;

/// <summary>
/// Process-wide record of device path → CYDENIX key status that the services consult. Paths compare
/// case-insensitively; safe from the pool threads the services run on.
/// </summary>
public static class CydenixKeyRegistry
{
    private static readonly ConcurrentDictionary<string, CydenixKeyStatus> Statuses =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Null when the path has no recorded status.</summary>
    public static CydenixKeyStatus? Get(string path) =>
        Statuses.TryGetValue(path, out var status) ? status : null;

    public static void Set(string path, CydenixKeyStatus status) => Statuses[path] = status;

    /// <summary>Forgets every path that is not attached any more.</summary>
    public static void Prune(IEnumerable<string> attachedPaths)
    {
        var attached = new HashSet<string>(attachedPaths, StringComparer.OrdinalIgnoreCase);
        foreach (var path in Statuses.Keys)
            if (!attached.Contains(path))
                Statuses.TryRemove(path, out _);
    }
}
