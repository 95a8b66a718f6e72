using DorroBex.Core.Results;
using DorroBex.Native;
using DorroBex.Native.Interop;

namespace DorroBex.Tests;

/// <summary>The libfido2 interop (004) against the real library on this machine, no key attached.</summary>
public class NativeTests
{
    [Fact]
    public void Enumerator_with_no_key_attached_returns_an_empty_list()
    {
        Assert.Empty(new WindowsFidoDeviceEnumerator().EnumerateDevicePaths());
    }

    [Fact]
    public void Opening_a_path_with_no_key_throws_libfido2s_code_and_releases_the_gate()
    {
        var factory = new WindowsFidoDeviceSessionFactory();
        var first = Assert.Throws<FidoException>(() => factory.Open("/dev/hidraw-none", 0));
        Assert.Equal(FidoConstants.FIDO_ERR_INTERNAL, first.NativeCode);
        Assert.Equal(FidoNativeError.InternalError, FidoResult.Fail(first.NativeCode).Error);
        // gateTimeoutMs 0 refuses at once with a "busy" message if the first open kept the gate.
        var second = Assert.Throws<FidoException>(() => factory.Open("/dev/hidraw-none", 0));
        Assert.StartsWith("無法開啟裝置", second.Message);
    }
}
