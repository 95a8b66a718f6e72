namespace DorroBex.Native;

/// <summary>
/// Simple FIDO2 device descriptor produced by native enumerators.
/// </summary>
/// <param name="Path">Native device path used by libfido2/WebAuthn.</param>
/// <param name="ProductName">Friendly product string reported by the device.</param>
/// <param name="Manufacturer">Friendly manufacturer string reported by the device.</param>
/// <param name="VendorId">USB vendor id.</param>
/// <param name="ProductId">USB product id.</param>
public sealed record DeviceEntry(
    string Path,
    string ProductName,
    string Manufacturer,
    short VendorId,
    short ProductId);
