/*
 * Checks the rules that turn native status codes into error categories, messages and display
 * strings. It also checks how transport failures are folded into one status code, how error text
 * falls back when no text provider can be used, and how SecurePin compares, encodes and wipes its
 * content. The tests feed fixed codes and strings through static helpers and assert on the exact
 * outputs.
 */
using DorroBex.Native;
using DorroBex.Native.Diagnostics;
using DorroBex.Native.Interop;
using DorroBex.Native.Security;

namespace DorroBex.Tests;

/// <summary>The error, timeout and PIN rules in 003 that every job's result rests on.</summary>
public class NativeRulesTests
{
    [Theory]
    [InlineData(0, FidoNativeError.Ok)]
    [InlineData(-3, FidoNativeError.DeviceDisconnected)]
    [InlineData(0x31, FidoNativeError.PinInvalid)]
    [InlineData(0x33, FidoNativeError.PinAuthInvalid)]
    [InlineData(0x37, FidoNativeError.PinPolicyViolation)]
    [InlineData(0x27, FidoNativeError.NotAllowed)]
    [InlineData(0x2F, FidoNativeError.ActionTimeout)]
    [InlineData(-10, FidoNativeError.NotFound)]
    [InlineData(-9, FidoNativeError.InternalError)]
    [InlineData(0x7F, FidoNativeError.Unknown)]
    public void Mapper_turns_a_code_into_its_category_and_message(int code, FidoNativeError expected)
    {
        var (error, message) = FidoErrorMapper.Map(code);
        Assert.Equal(expected, error);
        Assert.Equal(FidoErrorMapper.ToUserMessage(expected), message);
        // Only code 0 maps to an empty message, so every failure carries text for the user.
        Assert.Equal(code == 0, message.Length == 0);
    }

    [Fact]
    public void Timeout_normalizer_maps_transport_errors_and_only_reset_maps_not_found()
    {
        // PIN auth folds transport error -2 into 58 (0x3A), while -10 and CTAP statuses such as
        // 0x31 pass through unchanged.
        Assert.Equal(58, FidoTimeoutNormalizer.NormalizePinAuthTimeout(-2));
        Assert.Equal(-10, FidoTimeoutNormalizer.NormalizePinAuthTimeout(-10));
        Assert.Equal(0x31, FidoTimeoutNormalizer.NormalizePinAuthTimeout(0x31));
        // Reset folds -10 and -4 into 58 as well, which PIN auth does not do for -10.
        Assert.Equal(58, FidoTimeoutNormalizer.NormalizeResetPresenceTimeout(-10));
        Assert.Equal(58, FidoTimeoutNormalizer.NormalizeResetPresenceTimeout(-4));
        Assert.Equal(0x30, FidoTimeoutNormalizer.NormalizeResetPresenceTimeout(0x30));
    }

    [Fact]
    public void Status_names_format_negative_codes_in_decimal_and_others_in_hex()
    {
        // Non-negative codes print as hex, then decimal in parentheses, then a name; unnamed codes
        // get UNKNOWN_STATUS with their hex.
        Assert.Equal("0x31 (49) CTAP2_ERR_PIN_INVALID", CtapStatusNames.Format(0x31));
        Assert.Equal("-10 (FIDO_ERR_NOTFOUND)", CtapStatusNames.Format(-10));
        Assert.Equal("0x7E (126) UNKNOWN_STATUS(0x7E)", CtapStatusNames.Format(0x7E));
    }

    [Fact]
    public void Error_text_falls_back_to_hex_when_the_provider_is_missing_or_throws()
    {
        // Provider is static, so it is restored in finally to keep later tests from seeing the
        // swapped value.
        var saved = FidoErrorText.Provider;
        try
        {
            FidoErrorText.Provider = null;
            Assert.Equal("error 0x3A", FidoErrorText.GetErrorString(58));
            FidoErrorText.Provider = new ThrowingProvider();
            Assert.Equal("error 0x31", FidoErrorText.GetErrorString(0x31));
            // The fallback text also ends up in the exception message after the code.
            Assert.EndsWith("(code=0x31: error 0x31)", new FidoException(0x31, "x").Message);
        }
        finally { FidoErrorText.Provider = saved; }
    }

    private sealed class ThrowingProvider : IFidoErrorTextProvider
    {
        public string GetErrorString(int code) => throw new InvalidOperationException();
    }

    [Fact]
    public void SecurePin_compares_by_content_encodes_with_terminator_and_clears_on_dispose()
    {
        // The copy matters because the source gets zeroed; zeroing a literal would change that
        // interned string everywhere it is used.
        var source = new string("1234é".AsSpan());
        var pin = SecurePin.FromWpfPassword(source);
        Assert.Equal(new string('\0', 5), source);

        Assert.True(pin.SequenceEqual(SecurePin.FromUtf8Bytes("1234é"u8)));
        Assert.False(pin.SequenceEqual(SecurePin.FromWpfPassword(new string("1235é".AsSpan()))));
        // "é" takes two UTF-8 bytes, so this is 6 bytes plus the 0 terminator, 7 in all.
        Assert.Equal([.. "1234é"u8, 0], pin.ToUtf8NullTerminated());
        // An empty pin gives null, not a lone terminator.
        Assert.Null(SecurePin.Empty.ToUtf8NullTerminated());

        var clone = pin.Clone();
        pin.Dispose();
        Assert.True(pin.IsEmpty);
        Assert.True(pin.SequenceEqual(null));
        // The clone keeps its content after the original is disposed; 5 is the count of
        // characters, not the 6 UTF-8 bytes.
        Assert.Equal(5, clone.Length);
    }
}
