/*
 * Wraps a libfido2 device object in a SafeHandle that either allocates a new one or adopts an
 * existing pointer, and on release closes and then frees it.
 */
using System;
using Microsoft.Win32.SafeHandles;

namespace DorroBex.Native.Handles;

/// <summary>
/// 管理 fido_dev_t 原生物件生命週期的 SafeHandle。
/// 釋放時自動呼叫 fido_dev_close + fido_dev_free。
/// </summary>
public sealed class FidoDeviceHandle : SafeHandleZeroOrMinusOneIsInvalid
{
    public FidoDeviceHandle() : base(ownsHandle: true)
    {
        IntPtr ptr = FidoNative.fido_dev_new();
        if (ptr == IntPtr.Zero)
            throw new InvalidOperationException("fido_dev_new() 回傳 NULL，無法建立裝置物件。");
        SetHandle(ptr);
    }

    /// <summary>從已存在的原生指標包裝。</summary>
    internal FidoDeviceHandle(IntPtr ptr, bool ownsHandle) : base(ownsHandle)
    {
        // A zero pointer leaves the handle invalid. With ownsHandle false, the runtime never runs
        // ReleaseHandle, so ownership stays with the caller.
        SetHandle(ptr);
    }

    protected override bool ReleaseHandle()
    {
        if (!IsInvalid)
        {
            // Close comes first because free destroys the object that close still operates on.
            FidoNative.fido_dev_close(handle);
            FidoNative.fido_dev_free(ref handle);
        }
        return true;
    }
}
