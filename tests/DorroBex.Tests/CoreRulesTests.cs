/*
 * Unit tests of the pieces the CYDENIX jobs use: authenticator data parsing on hand-built bytes,
 * CydenixCard.Inspect on a stub key, and the rescue code format. The card tests open a session on
 * the stub directly and write credentials with MakeCredential, so no Core service takes part.
 */
using System.Security.Cryptography;
using DorroBex.Core.Cydenix;
using DorroBex.Stubs;

namespace DorroBex.Tests;

/// <summary>The parsing, reading and code rules the CYDENIX jobs rest on.</summary>
public class CoreRulesTests
{
    /// <summary>
    /// The header is 32 zero bytes for the RP ID hash, then flags 0xC1 (user present 0x01, attested
    /// data 0x40, extensions 0x80). Last comes the sign counter 0, 0, 1, 2, which reads as 258
    /// big-endian.
    /// </summary>
    private static readonly byte[] Header = [.. new byte[32], 0xC1, 0, 0, 1, 2];

    [Fact]
    public void AuthenticatorData_reads_attested_data_and_extensions_and_refuses_bad_lengths()
    {
        // After the header come 16 AAGUID bytes, an ID length of 0x0003, the ID 7, 8, 9 and a
        // one-entry CBOR map {1: 2}.
        byte[] attested = [.. Header, .. new byte[16], 0, 3, 7, 8, 9, 0xA1, 0x01, 0x02];
        // A two-entry map: credProtect 2 and hmac-secret true (0xF5). Each 0x6B starts an 11-byte
        // text string.
        byte[] extensions = [0xA2, 0x6B, .. "credProtect"u8, 0x02, 0x6B, .. "hmac-secret"u8, 0xF5];

        var parsed = AuthenticatorData.Parse([.. attested, .. extensions]);

        Assert.Equal((258u, (long?)2, (bool?)true), (parsed.SignCount, parsed.CredProtect, parsed.HmacSecret));
        Assert.Equal([7, 8, 9], parsed.CredentialId);
        // The parser must refuse a trailing byte and data cut to 36 bytes, one short of the
        // 37-byte header. It must also refuse attested data with its last byte missing.
        Assert.Throws<FormatException>(() => AuthenticatorData.Parse([.. attested, .. extensions, 0x00]));
        Assert.Throws<FormatException>(() => AuthenticatorData.Parse(Header.AsSpan(0, 36)));
        Assert.Throws<FormatException>(() => AuthenticatorData.Parse(attested[..^1]));
    }

    [Fact]
    public void Card_on_a_key_that_refuses_silent_reads_needs_a_touch()
    {
        var (devices, key) = Keys.One();
        key.AllowsSilentRead = false;
        using var session = devices.Open(key.Path);
        var card = new CydenixCard(session);

        // With silent reads refused, an inspection without identity checking must demand a touch.
        // With identity checking, the key is touched and found blank, with no marker verdict.
        Assert.Throws<CydenixTouchRequiredException>(() => card.Inspect([], verifyIdentity: false, default));
        var status = card.Inspect([], verifyIdentity: true, default);
        Assert.Equal((true, true, (bool?)null), (status.NeededTouch, status.IsBlank, status.MarkerValid));

        // With touches off and a 200 ms cancel, the wait ends as a Cancelled reset error.
        key.UserTouches = false;
        using var cts = new CancellationTokenSource(200);
        Assert.Equal(CydenixResetError.Cancelled,
            Assert.Throws<CydenixResetException>(() => card.Inspect([], verifyIdentity: true, cts.Token)).Error);
    }

    [Fact]
    public void Card_reads_a_foreign_marker_as_not_valid_and_nothing_without_trusted_keys()
    {
        var (devices, key) = Keys.One();
        using var session = devices.Open(key.Path);
        // Writes one resident credential for each RP, one with a one-byte user ID and one with a
        // 64-byte user ID. A return of 0 means FIDO_OK.
        foreach (var (rp, userId) in new[] { ("cydenix-a", new byte[] { 1 }), ("cydenix-m", new byte[64]) })
            Assert.Equal(0, session.MakeCredential(new(rp, "x", userId, "x", new byte[32], true, false, 1, 1000), out _));
        using var stranger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var card = new CydenixCard(session);

        // With only a stranger's public key trusted, the key holds one A and one M credential, and
        // the marker is not valid. With no trusted keys there is no verdict.
        var status = card.Inspect([CydenixCard.PublicKeyUncompressed(stranger)], verifyIdentity: false, default);
        Assert.Equal((1, 1, (bool?)false), (status.CountA, status.CountM, status.MarkerValid));
        Assert.Null(card.Inspect([], verifyIdentity: false, default).MarkerValid);
    }

    [Fact]
    public void Codes_carry_kind_and_checksum_and_forgive_case_dashes_and_lookalikes()
    {
        // Codes are groups of five characters from 0-9 and A-Z joined by dashes, and the last
        // group has one to five characters.
        var request = CydenixRescueCode.Request(0x16, [1, 2, 3]);
        Assert.Matches("^([0-9A-Z]{5}-)+[0-9A-Z]{1,5}$", request);

        // Spaces instead of dashes, the letter O instead of zero, and lower case must still parse
        // to the same payload.
        var typed = request.Replace("-", " ").Replace('0', 'O').ToLowerInvariant();
        Assert.Equal(RescueCodeParse.Ok, CydenixRescueCode.TryParse(typed, CydenixCodeKind.Request, out var payload));
        Assert.Equal(0x16, payload[0]);
        Assert.Equal(RescueCodeParse.WrongKind, CydenixRescueCode.TryParse(request, CydenixCodeKind.Rescue, out _));

        // Swapping the fourth character for a different letter must fail the checksum. One extra
        // character makes the code malformed.
        var flipped = (request[3] == 'A' ? 'B' : 'A');
        var mistyped = request[..3] + flipped + request[4..];
        Assert.Equal(RescueCodeParse.ChecksumMismatch, CydenixRescueCode.TryParse(mistyped, CydenixCodeKind.Request, out _));
        Assert.Equal(RescueCodeParse.Malformed, CydenixRescueCode.TryParse(request + "U", CydenixCodeKind.Request, out _));
        // ParseResponse turns the same checksum failure into an InvalidCode exception.
        Assert.Equal(CydenixRescueError.InvalidCode,
            Assert.Throws<CydenixRescueException>(() => CydenixRescuer.ParseResponse(mistyped)).Error);
    }
}
