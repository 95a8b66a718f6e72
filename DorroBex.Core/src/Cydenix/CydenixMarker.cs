using System.Security.Cryptography;

namespace DorroBex.Core.Cydenix;

/// <summary>
/// CYDENIX key 標記。卡上有兩種駐留憑證：A（rp <see cref="RpIdA"/>）與 M（rp <see cref="RpIdM"/>）。
/// M 的 user id 就是標記：重置私鑰對 A credential id 的 P-256 ECDSA 簽章（SHA-256，IEEE P1363 64 bytes）。
/// 信任公鑰採 <see cref="CydenixCard.PublicKeyUncompressed"/> 的 65-byte 形式（0x04‖X‖Y）。
/// </summary>
public static class CydenixMarker
{
    /// <summary>產品強制 CYDENIX key 標記。</summary>
    public static bool IsEnforced => true;

    /// <summary>
    /// The product's trusted public keys are its hidden data; this build holds none, so every
    /// marker check refuses.
    /// </summary>
    public static IReadOnlyList<byte[]> TrustedKeys { get; } = Array.Empty<byte[]>();

    internal const string RpIdA = "cydenix-a";
    internal const string RpIdM = "cydenix-m";
    internal const int MarkerLength = 64;

    /// <summary>被簽的內容：A credential id 的 SHA-256（請求碼帶的也是它）。</summary>
    public static byte[] SignedDigest(byte[] credentialIdA) => SHA256.HashData(credentialIdA);

    internal static byte[] Sign(ECDsa key, byte[] credentialIdA) =>
        key.SignHash(SignedDigest(credentialIdA), DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

    /// <summary>True when one of the trusted keys verifies the marker over this A.</summary>
    internal static bool Verify(IReadOnlyList<byte[]> trustedKeys, byte[] credentialIdA, byte[] marker)
    {
        if (marker.Length != MarkerLength)
            return false;
        var digest = SignedDigest(credentialIdA);
        foreach (var key in trustedKeys)
        {
            // A malformed trusted key is skipped, never treated as a match.
            if (key.Length != 65 || key[0] != 0x04)
                continue;
            try
            {
                using var ec = ECDsa.Create(new ECParameters
                {
                    Curve = ECCurve.NamedCurves.nistP256,
                    Q = new ECPoint { X = key[1..33], Y = key[33..] },
                });
                if (ec.VerifyHash(digest, marker, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                    return true;
            }
            catch (CryptographicException) { }
        }
        return false;
    }
}
