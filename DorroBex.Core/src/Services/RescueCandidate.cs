/*
 * Immutable record pairing a device path with its product name and IDs.
 */
namespace DorroBex.Core.Services;

public sealed record RescueCandidate(string Path, string ProductName, short VendorId, short ProductId);
