/*
 * Turns a native error code into text through an optional provider, falling back to a hex form.
 */
namespace DorroBex.Native;

public static class FidoErrorText
{
    public static IFidoErrorTextProvider? Provider { get; set; }

    public static string GetErrorString(int code)
    {
        try
        {
            // Used when the provider is unset or returns null; X2 is a minimum width, so -1 prints
            // as error 0xFFFFFFFF.
            return Provider?.GetErrorString(code) ?? $"error 0x{code:X2}";
        }
        catch
        {
            return $"error 0x{code:X2}";
        }
    }
}
