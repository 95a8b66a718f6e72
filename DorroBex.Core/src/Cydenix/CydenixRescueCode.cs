using System.Security.Cryptography;
using System.Text;

namespace DorroBex.Core.Cydenix;

public enum CydenixCodeKind
{
    Request = 1,
    Rescue = 2,
}

/// <summary>
/// Request and rescue codes: text a person copies and types. Bytes are version and kind (one byte),
/// the payload, and a two-byte checksum (the head of SHA-256 over what precedes it), written in
/// Crockford base32 in groups of five. A request carries the product code and the digest of the
/// key's A; a rescue code carries the marker for that A.
/// </summary>
public static class CydenixRescueCode
{
    public const int Version = 1;
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
    private const int GroupLength = 5;
    private const int ChecksumLength = 2;

    /// <summary>The product code a request carries, for the product names EvnoVikDevicePolicy allows.</summary>
    public static byte ProductCode(string productName) => productName.Trim() switch
    {
        "Galmetro.com EvnoVik v1.2" => 0x12,
        "Galmetro.com EvnoVik v1.5" => 0x15,
        "Galmetro.com EvnoVik v1.6" => 0x16,
        _ => throw new ArgumentException("不是允許的產品：" + productName, nameof(productName)),
    };

    public static string Request(byte productCode, byte[] credentialIdA) =>
        Format(CydenixCodeKind.Request, [productCode, .. CydenixMarker.SignedDigest(credentialIdA)]);

    public static string Format(CydenixCodeKind kind, ReadOnlySpan<byte> payload)
    {
        byte[] body = [(byte)(Version << 4 | (int)kind), .. payload];
        byte[] bytes = [.. body, .. Checksum(body)];
        var text = new StringBuilder();
        int buffer = 0, bits = 0;
        foreach (var b in bytes)
        {
            buffer = (buffer << 8) | b;
            for (bits += 8; bits >= 5; bits -= 5)
                text.Append(Alphabet[(buffer >> (bits - 5)) & 31]);
        }
        if (bits > 0)
            text.Append(Alphabet[(buffer << (5 - bits)) & 31]);
        return string.Join('-', text.ToString().Chunk(GroupLength).Select(g => new string(g)));
    }

    /// <summary>Dashes, spaces and case are ignored; O reads as 0, I and L as 1.</summary>
    public static RescueCodeParse TryParse(string text, CydenixCodeKind expected, out byte[] payload)
    {
        payload = [];
        var bytes = new List<byte>();
        int buffer = 0, bits = 0;
        foreach (var c in text.ToUpperInvariant())
        {
            if (c == '-' || char.IsWhiteSpace(c))
                continue;
            var value = Alphabet.IndexOf(c switch { 'O' => '0', 'I' or 'L' => '1', _ => c });
            if (value < 0)
                return RescueCodeParse.Malformed;
            buffer = ((buffer << 5) | value) & 0xFFF;
            if ((bits += 5) >= 8)
                bytes.Add((byte)(buffer >> (bits -= 8)));
        }
        if (bytes.Count <= ChecksumLength)
            return RescueCodeParse.Malformed;
        var body = bytes.ToArray()[..^ChecksumLength];
        if (!Checksum(body).AsSpan().SequenceEqual(bytes.ToArray().AsSpan()[^ChecksumLength..]))
            return RescueCodeParse.ChecksumMismatch;
        if (body[0] >> 4 != Version)
            return RescueCodeParse.UnsupportedVersion;
        if ((body[0] & 0x0F) != (int)expected)
            return RescueCodeParse.WrongKind;
        if (body.Length - 1 != (expected == CydenixCodeKind.Request ? 33 : CydenixMarker.MarkerLength))
            return RescueCodeParse.Malformed;
        payload = body[1..];
        return RescueCodeParse.Ok;
    }

    private static byte[] Checksum(byte[] body) => SHA256.HashData(body)[..ChecksumLength];
}
