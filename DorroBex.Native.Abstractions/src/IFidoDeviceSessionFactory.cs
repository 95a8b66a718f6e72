/*
 * Opens a device session for a path returned by the enumerator.
 */
namespace DorroBex.Native;

public interface IFidoDeviceSessionFactory
{
    IFidoDeviceSession Open(string path, int gateTimeoutMs = -1);
}
