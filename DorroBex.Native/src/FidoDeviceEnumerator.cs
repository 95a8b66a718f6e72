/*
 * Lists attached FIDO2 devices through libfido2 by allocating a fixed-capacity device-info array,
 * filling it with a manifest call, copying each entry's path, product, manufacturer and IDs into
 * DeviceEntry records, and freeing the array on every exit. Native strings go through one helper
 * that substitutes a fallback for null. A separate helper reports whether the current Windows
 * identity holds the Administrator role.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Principal;
using DorroBex.Native.Interop;

namespace DorroBex.Native;

/// <summary>
/// Enumerates USB HID FIDO2 (CTAP) devices via libfido2 meta-lifecycle API.
/// </summary>
public static class FidoDeviceEnumerator
{
    /// <summary>
    /// Enumerate all FIDO2 (CTAP) devices attached via USB HID, using libfido2
    /// meta-lifecycle API. Returns an empty list if none found or on error.
    /// </summary>
    public static IReadOnlyList<DeviceEntry> EnumerateDevicePaths()
    {
        const nuint MaxAllocated = FidoConstants.FIDO_MAX_DEVICES;
        // A zero pointer from allocation means nothing was allocated, so it returns an empty list
        // before the try, and no free is attempted.
        nint devInfoList = FidoNative.fido_dev_info_new(MaxAllocated);
        if (devInfoList == IntPtr.Zero)
            return Array.Empty<DeviceEntry>();

        try
        {
            // Any nonzero result is treated as failure, and so is a count of zero.
            int result = FidoNative.fido_dev_info_manifest(devInfoList, MaxAllocated, out nuint devCount);
            if (result != 0 || devCount == 0)
                return Array.Empty<DeviceEntry>();

            var entries = new List<DeviceEntry>((int)devCount);
            for (nuint i = 0; i < devCount; ++i)
            {
                nint info = FidoNative.fido_dev_info_ptr(devInfoList, i);
                // A missing slot is skipped, so one bad entry does not empty the whole result.
                if (info == IntPtr.Zero) continue;

                nint pathPtr = FidoNative.fido_dev_info_path_ptr(info);
                string path = PtrToUtf8(pathPtr);

                nint productPtr = FidoNative.fido_dev_info_product_string_ptr(info);
                // Only the product gets a readable default; path and manufacturer fall back to an
                // empty string.
                string product = PtrToUtf8(productPtr, "Unknown Device");

                nint mfgPtr = FidoNative.fido_dev_info_manufacturer_string_ptr(info);
                string manufacturer = PtrToUtf8(mfgPtr);

                short vendorId = FidoNative.fido_dev_info_vendor(info);
                short productId = FidoNative.fido_dev_info_product(info);

                entries.Add(new DeviceEntry(path, product, manufacturer, vendorId, productId));
            }

            return entries;
        }
        catch (Exception)
        {
            return Array.Empty<DeviceEntry>();
        }
        finally
        {
            // The array is released with the same capacity it was allocated with, including after
            // the early returns above.
            FidoNative.fido_dev_info_free(ref devInfoList, MaxAllocated);
        }
    }

    static string PtrToUtf8(IntPtr ptr, string fallback = "")
    {
        if (ptr == IntPtr.Zero)
            return fallback;

        string? managed = Marshal.PtrToStringUTF8(ptr);
        return managed ?? fallback;
    }

    static bool IsRunningElevated()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            // A failure to read the identity is reported as not elevated.
            return false;
        }
    }
}
