/*
 * Exception that carries a native status code and appends that code's text to the message.
 */
namespace DorroBex.Native;

public sealed class FidoException : Exception
{
    public int NativeCode { get; }

    public FidoException(int code, string message)
        : base($"{message} (code=0x{code:X2}: {FidoErrorText.GetErrorString(code)})")
    {
        NativeCode = code;
    }
}
