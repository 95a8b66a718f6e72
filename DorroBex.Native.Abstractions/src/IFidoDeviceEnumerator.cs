/*
 * Contract for listing attached FIDO devices as DeviceEntry records.
 */
namespace DorroBex.Native;

public interface IFidoDeviceEnumerator
{
    IReadOnlyList<DeviceEntry> EnumerateDevicePaths();
}
