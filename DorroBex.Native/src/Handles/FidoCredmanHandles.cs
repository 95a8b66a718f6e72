/*
 * Two SafeHandle wrappers each create a libfido2 credential-management result list in their
 * constructor and free it on release, so callers never hold a bare native pointer. A NULL from
 * either allocator throws before any handle is stored.
 */
using System;
using Microsoft.Win32.SafeHandles;

namespace DorroBex.Native.Handles;

/// <summary>管理 fido_credman_rk_t（可駐留金鑰列舉結果清單）原生生命週期的 SafeHandle。</summary>
public sealed class FidoCredmanRkHandle : SafeHandleZeroOrMinusOneIsInvalid
{
    public FidoCredmanRkHandle() : base(ownsHandle: true)
    {
        IntPtr ptr = FidoNative.fido_credman_rk_new();
        if (ptr == IntPtr.Zero)
            throw new InvalidOperationException("fido_credman_rk_new() 回傳 NULL。");
        SetHandle(ptr);
    }

    protected override bool ReleaseHandle()
    {
        if (!IsInvalid)
        {
            // The field is passed by reference because libfido2 free functions take the pointer's
            // address. IsInvalid skips zero and -1, and true is always reported to the runtime.
            FidoNative.fido_credman_rk_free(ref handle);
        }
        return true;
    }
}

/// <summary>管理 fido_credman_rp_t（RP 統計結果清單）原生生命週期的 SafeHandle。</summary>
public sealed class FidoCredmanRpHandle : SafeHandleZeroOrMinusOneIsInvalid
{
    public FidoCredmanRpHandle() : base(ownsHandle: true)
    {
        IntPtr ptr = FidoNative.fido_credman_rp_new();
        if (ptr == IntPtr.Zero)
            throw new InvalidOperationException("fido_credman_rp_new() 回傳 NULL。");
        SetHandle(ptr);
    }

    protected override bool ReleaseHandle()
    {
        if (!IsInvalid)
        {
            FidoNative.fido_credman_rp_free(ref handle);
        }
        return true;
    }
}
