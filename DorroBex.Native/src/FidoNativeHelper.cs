using DorroBex.Native.Handles;

namespace DorroBex.Native;

/// <summary>
/// <see cref="FidoNative"/> 的輔助方法（不屬於 P/Invoke 宣告本身）。
/// </summary>
public static class FidoNativeHelper
{
    /// <summary>以 libfido2 的錯誤碼換同語言字串描述；無法解析時退回十六進位表示。</summary>
    public static string GetErrorString(int code)
    {
        // Any exception from the native lookup, such as when fido2.dll is not loaded, falls back
        // to hex text: 5 gives "error 0x05", 300 gives "error 0x12C", and -1 gives "error
        // 0xFFFFFFFF".
        try
        {
            return FidoNative.fido_strerr_safe(code);
        }
        catch
        {
            return $"error 0x{code:X2}";
        }
    }
}
