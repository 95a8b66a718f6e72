// A stand-in for a FIDO2 security key, used by the tests.
using DorroBex.Native;
using DorroBex.Native.Interop;

namespace DorroBex.Stubs;

public sealed class StubFidoDevices : IFidoDeviceEnumerator, IFidoDeviceSessionFactory
{
    private readonly List<StubFidoKey> _keys = new();

    public StubFidoKey Add(StubFidoKey key)
    {
        key.Plug();
        lock (_keys) _keys.Add(key);
        return key;
    }

    public IReadOnlyList<DeviceEntry> EnumerateDevicePaths()
    {
        lock (_keys)
            return _keys.Where(k => k.PluggedIn)
                .Select(k => new DeviceEntry(k.Path, k.ProductName, k.Manufacturer, k.VendorId, k.ProductId))
                .ToList();
    }

    public IFidoDeviceSession Open(string path, int gateTimeoutMs = -1)
    {
        StubFidoKey? key;
        lock (_keys)
            key = _keys.FirstOrDefault(k => k.PluggedIn && string.Equals(k.Path, path, StringComparison.OrdinalIgnoreCase));
        return key is null
            ? throw new FidoException(FidoConstants.FIDO_ERR_NOTFOUND, $"無法開啟裝置 {path}")
            : new StubFidoSession(key);
    }
}
