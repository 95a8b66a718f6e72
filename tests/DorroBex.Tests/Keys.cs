/*
 * Builds shared test fixtures for the stub FIDO devices and the shared PIN type. Each stub key
 * gets a fresh path, so keys from separate tests never share an entry. Test parallelization is
 * turned off for the whole assembly.
 */
using DorroBex.Native.Security;
using DorroBex.Stubs;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorroBex.Tests;

/// <summary>Test helpers: stand-in keys with their own paths (CydenixKeyRegistry is process-wide).</summary>
internal static class Keys
{
    /// <summary>
    /// The "N" format gives 32 hex digits with no hyphens, so every call yields a new path.
    /// </summary>
    public static string NewPath() => "/dev/stub-" + Guid.NewGuid().ToString("N");

    public static (StubFidoDevices Devices, StubFidoKey Key) One()
    {
        var devices = new StubFidoDevices();
        return (devices, devices.Add(new StubFidoKey(NewPath())));
    }

    /// <summary>
    /// The pin is copied first because FromWpfPassword zeroes the string it is given.
    /// </summary>
    public static SecurePin Pin(string pin) => SecurePin.FromWpfPassword(new string(pin.AsSpan()));

    public static void SetPin(StubFidoDevices devices, StubFidoKey key, string pin)
    {
        using var session = devices.Open(key.Path);
        // A nonzero status fails the calling test here, before it goes on with a key that has no
        // PIN.
        Assert.Equal(0, session.SetPin(Pin(pin), null));
    }
}

/// <summary>Records progress keys synchronously, in order.</summary>
internal sealed class Recorder : IProgress<string>
{
    public List<string> Keys { get; } = [];

    public void Report(string value)
    {
        // The lock keeps reports arriving from other threads from racing on the list.
        lock (Keys) Keys.Add(value);
    }
}
