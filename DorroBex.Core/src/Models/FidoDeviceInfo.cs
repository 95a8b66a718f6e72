namespace DorroBex.Core.Models;

/// <summary>Identity of one physical HID device.</summary>
public readonly record struct FidoDeviceIdentity(
    string Path,
    short VendorId,
    short ProductId);

/// <summary>
/// CydenixPending is optional, so it can be omitted at construction and defaults to false.
/// </summary>
public sealed record FidoDeviceInfo(
    string Path,
    string? ProductName,
    string? Manufacturer,
    short VendorId,
    short ProductId,
    bool IsFido2,
    DeviceCapabilities Capabilities,

    bool CydenixPending = false)
{
    /// <summary>Human-facing name; falls back to the device path when no product string is present.</summary>
    public string DisplayName =>
        !string.IsNullOrWhiteSpace(ProductName) ? ProductName! : Path;
}

/// <summary>
/// Credential counts are nullable, and null is kept distinct from zero.
/// </summary>
public sealed record DeviceCapabilities(
    bool SupportsCredman,
    bool SupportsPin,
    bool HasPin,
    int MaxPinLength,
    int MinPinLength,
    long? ExistingCredentials,
    long? RemainingCredentials,
    string CtapVersion = "CTAP2",
    bool SupportsBiometrics = false);
