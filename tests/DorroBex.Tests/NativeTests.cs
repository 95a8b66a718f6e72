using DorroBex.Native;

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
        Assert.Equal(-9, first.NativeCode); // libfido2 FIDO_ERR_INTERNAL
        // gateTimeoutMs 0 refuses at once with code 9 ("busy") if the first open kept the gate.
        var second = Assert.Throws<FidoException>(() => factory.Open("/dev/hidraw-none", 0));
        Assert.Equal(first.NativeCode, second.NativeCode);
        Assert.Contains("code=", second.Message);
    }
}
