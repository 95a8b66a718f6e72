using System.Collections.Generic;
using DorroBex.Native.Handles;

namespace DorroBex.Native;

/// <summary>
/// <see cref="IFidoDeviceEnumerator"/> 的 Windows 實作：
/// 委派給 <see cref="FidoDeviceEnumerator"/>（P/Invoke libfido2）。
/// </summary>
public sealed class WindowsFidoDeviceEnumerator : IFidoDeviceEnumerator
{
    /// <summary>
    /// A thin pass-through so callers depend on the interface, not the static enumerator.
    /// </summary>
    public IReadOnlyList<DeviceEntry> EnumerateDevicePaths()
        => FidoDeviceEnumerator.EnumerateDevicePaths();
}

/// <summary>
/// <see cref="IFidoDeviceSessionFactory"/> 的 Windows 實作：
/// 委派給 <see cref="FidoDeviceSession"/>。
/// </summary>
public sealed class WindowsFidoDeviceSessionFactory : IFidoDeviceSessionFactory
{
    /// <summary>
    /// gateTimeoutMs is passed through unchanged, including the default -1.
    /// </summary>
    public IFidoDeviceSession Open(string path, int gateTimeoutMs = -1)
        => new FidoDeviceSession(path, gateTimeoutMs);
}

/// <summary>
/// <see cref="IFidoErrorTextProvider"/> 的 Windows 實作：
/// 委派給 <see cref="FidoNativeHelper.GetErrorString"/>。
/// </summary>
public sealed class WindowsFidoErrorTextProvider : IFidoErrorTextProvider
{
    /// <summary>
    /// Inherits the hex fallback from FidoNativeHelper.
    /// </summary>
    public string GetErrorString(int code) => FidoNativeHelper.GetErrorString(code);
}
