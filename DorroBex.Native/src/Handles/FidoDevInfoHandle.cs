/*
 * Allocates a libfido2 device-info array with room for maxDevices entries, and frees it with that
 * same count when the SafeHandle is released.
 */
using System;
using DorroBex.Native.Interop;
using Microsoft.Win32.SafeHandles;

namespace DorroBex.Native.Handles;

/// <summary>
/// 管理 fido_dev_info_t 陣列生命週期的 SafeHandle。
/// </summary>
public sealed class FidoDevInfoHandle : SafeHandleZeroOrMinusOneIsInvalid
{
    /// <summary>
    /// Kept because fido_dev_info_free needs the entry count that fido_dev_info_new was given.
    /// </summary>
    private readonly int _maxDevices;

    public FidoDevInfoHandle(int maxDevices = FidoConstants.FIDO_MAX_DEVICES) : base(ownsHandle: true)
    {
        IntPtr ptr = FidoNative.fido_dev_info_new((UIntPtr)maxDevices);
        if (ptr == IntPtr.Zero)
            throw new InvalidOperationException("fido_dev_info_new() 回傳 NULL。");
        _maxDevices = maxDevices;
        SetHandle(ptr);
    }

    protected override bool ReleaseHandle()
    {
        if (!IsInvalid)
        {
            FidoNative.fido_dev_info_free(ref handle, (UIntPtr)_maxDevices);
        }
        return true;
    }
}
