/*
 * Decides whether a detected device is permitted by checking its product name, trimmed, against a
 * fixed set of exact names.
 */
using System;
using System.Collections.Generic;

namespace DorroBex.Native;

public static class EvnoVikDevicePolicy
{
    public const string DisplayName = "CYDENIX Key";

    /// <summary>
    /// Ordinal comparison makes matching case-sensitive, so a differently cased name is rejected.
    /// </summary>
    private static readonly HashSet<string> AllowedProductNames = new(StringComparer.Ordinal)
    {
        "Galmetro.com EvnoVik v1.5",
        "Galmetro.com EvnoVik v1.2",
        "Galmetro.com EvnoVik v1.6"
    };

    public static bool IsAllowed(DeviceEntry entry) =>
        AllowedProductNames.Contains(entry.ProductName.Trim());
}
