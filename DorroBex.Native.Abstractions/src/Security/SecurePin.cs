/*
 * Holds a PIN in a private char array that Dispose clears and releases, so the characters can be
 * wiped on demand. Instances are built from a string or from UTF-8 bytes. ToUtf8NullTerminated
 * produces a zero-terminated byte buffer, and ZeroUtf8 wipes such buffers. Once disposed, a pin
 * reports length zero and behaves as empty everywhere.
 */
using System.Security.Cryptography;
using System.Text;

namespace DorroBex.Native.Security;

public sealed class SecurePin : IDisposable
{
    private char[]? _chars;

    private SecurePin(char[] chars)
    {
        _chars = chars;
    }

    /// <summary>
    /// Each access returns a new instance, so disposing one Empty pin never affects another.
    /// </summary>
    public static SecurePin Empty => new(Array.Empty<char>());

    public int Length => _chars?.Length ?? 0;

    public bool IsEmpty => Length == 0;

    public SecurePin Clone()
    {
        // Cloning a disposed pin yields a new empty pin rather than throwing.
        var copy = new char[_chars?.Length ?? 0];
        _chars?.CopyTo(copy, 0);
        return new SecurePin(copy);
    }

    public static SecurePin FromWpfPassword(string source)
    {
        var chars = source.ToCharArray();
        ZeroString(source);
        return new SecurePin(chars);
    }

    public static SecurePin FromUtf8Bytes(ReadOnlySpan<byte> utf8)
    {
        var str = Encoding.UTF8.GetString(utf8);
        var chars = str.ToCharArray();
        ZeroString(str);
        return new SecurePin(chars);
    }

    public ReadOnlySpan<char> AsSpan() => _chars;

    /// <summary>
    /// A null array becomes an empty span on either side, so a disposed pin, an empty pin and a
    /// null argument all compare equal.
    /// </summary>
    public bool SequenceEqual(SecurePin? other) =>
        AsSpan().SequenceEqual(other?._chars);

    public byte[]? ToUtf8NullTerminated()
    {
        // Returns null for both empty and disposed pins, never a buffer holding only the
        // terminator.
        if (_chars == null || _chars.Length == 0)
            return null;
        // The extra byte stays zero and acts as the terminator; "1234" gives 5 bytes, the last
        // being 0, while multi-byte characters are counted by GetByteCount.
        var bytes = new byte[Encoding.UTF8.GetByteCount(_chars) + 1];
        Encoding.UTF8.GetBytes(_chars, 0, _chars.Length, bytes, 0);
        return bytes;
    }

    public static void ZeroUtf8(byte[]? bytes)
    {
        if (bytes != null)
            CryptographicOperations.ZeroMemory(bytes);
    }

    public static unsafe void ZeroString(string? s)
    {
        if (string.IsNullOrEmpty(s))
            return;
        fixed (char* p = s)
        {
            for (var i = 0; i < s.Length; i++)
                p[i] = '\0';
        }
    }

    public void Dispose()
    {
        // Safe to call repeatedly; after the first call _chars is null and later calls do nothing.
        if (_chars != null)
        {
            Array.Clear(_chars);
            _chars = null;
        }
    }
}
