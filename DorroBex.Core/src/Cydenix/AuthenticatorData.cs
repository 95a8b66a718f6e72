/*
 * Parses a WebAuthn authenticatorData blob into its relying-party hash, flags, signature counter,
 * optional credential ID and the credProtect and hmac-secret extension outputs. Parse reads the
 * fixed 37-byte header directly. It then hands the rest to the nested CborReader, which walks the
 * attested-credential block and then the extensions map by advancing one shared position. Bytes
 * left over after these optional parts make Parse throw FormatException.
 */
using System.Buffers.Binary;
using System.Text;

namespace DorroBex.Core.Cydenix;

/// <summary>
/// WebAuthn authenticatorData（同時也是硬體金鑰回傳公開金鑰的那一塊）。
/// 32 bytes rpIdHash + 1 byte flags + 4 bytes signCount
///   [+ 16 bytes aaguid + 2 bytes credIdLen + credId + CBOR 公開金鑰]（flags=0x40）
///   [+ CBOR 擴充輸出]（flags=0x80）
/// </summary>
public sealed class AuthenticatorData
{
    public const byte FlagUserPresent = 0x01;
    public const byte FlagAttested = 0x40;
    public const byte FlagExtensions = 0x80;

    public byte[] RpIdHash { get; }
    public byte Flags { get; }
    public uint SignCount { get; }

    /// <summary>只有 attestation（建立）回應帶這些欄位。</summary>
    public byte[]? CredentialId { get; }

    /// <summary>credProtect 擴充回傳的等級（1..3），沒回傳就是 null。</summary>
    public long? CredProtect { get; }

    /// <summary>
    /// hmac-secret 擴充回傳：
    ///   true  = 已啟用
    ///   false = 擴充存在但不支援
    ///   null  = 完全不知道（沒有回傳）
    /// </summary>
    public bool? HmacSecret { get; }

    /// <summary>
    /// Private, so instances come only from Parse.
    /// </summary>
    AuthenticatorData(
        byte[] rpIdHash,
        byte flags,
        uint signCount,
        byte[]? credId,
        long? credProtect,
        bool? hmac
    )
    {
        RpIdHash = rpIdHash;
        Flags = flags;
        SignCount = signCount;
        CredentialId = credId;
        CredProtect = credProtect;
        HmacSecret = hmac;
    }

    public static AuthenticatorData Parse(ReadOnlySpan<byte> raw)
    {
        // 37 bytes is the fixed header: a 32-byte hash, 1 flags byte and a 4-byte counter.
        // Anything shorter cannot hold them.
        if (raw.Length < 32 + 1 + 4)
            throw new FormatException("authenticatorData 太短");

        var rpIdHash = raw[..32].ToArray();
        var flags = raw[32];
        // The counter is big-endian, so bytes 00 00 01 02 at offsets 33..36 give 258.
        var signCount = BinaryPrimitives.ReadUInt32BigEndian(raw.Slice(33, 4));

        var cbor = new CborReader(raw[37..].ToArray());
        byte[]? credId = null;
        if ((flags & FlagAttested) != 0)
        {
            // aaguid(16) + credIdLen(2) + credId + credentialPublicKey(COSE map)
            var header = cbor.ReadRaw(18);
            // Bytes 16..17 of the 18-byte header hold the credential ID length. The 16 leading
            // bytes are read only to move past them.
            var credIdLen = BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(16, 2));
            credId = cbor.ReadRaw(credIdLen);
            cbor.Skip(); // 公開金鑰，這裡不需要
        }

        long? credProtect = null;
        bool? hmac = null;
        if ((flags & FlagExtensions) != 0)
        {
            var count = cbor.ReadMapHeader();
            for (var i = 0; i < count; i++)
            {
                // Every extension key must be CBOR text. A non-text key makes ReadText throw
                // rather than being skipped.
                var key = cbor.ReadText();
                switch (key)
                {
                    case "credProtect":
                        credProtect = (long)cbor.ReadUInt();
                        break;
                    case "hmac-secret":
                        // Only a simple value (major 7) is read as a boolean, and ReadBool still
                        // throws if it is not true or false. Any other type is skipped and leaves
                        // HmacSecret null.
                        if (cbor.PeekMajor() == 7)
                            hmac = cbor.ReadBool();
                        else
                            cbor.Skip();
                        break;
                    default:
                        cbor.Skip();
                        break;
                }
            }
        }

        // Rejecting trailing bytes also catches a blob whose flags leave out a section that is
        // actually present.
        if (!cbor.AtEnd)
            throw new FormatException("authenticatorData 後面有多餘資料");

        return new AuthenticatorData(rpIdHash, flags, signCount, credId, credProtect, hmac);
    }

    /// <summary>
    /// Forward-only CBOR decoder over a byte array. Every read advances _pos, so calls must follow
    /// the exact order of items in the data.
    /// </summary>
    sealed class CborReader
    {
        readonly byte[] data;
        int _pos;

        public CborReader(byte[] data) { this.data = data; }
        public bool AtEnd => _pos == data.Length;

        public int PeekMajor()
        {
            if (_pos >= data.Length)
                throw new FormatException("CBOR 資料不完整");
            return data[_pos] >> 5;
        }

        /// <summary>
        /// Copies the next len bytes and advances. It throws FormatException if len is negative or
        /// _pos + len passes the end.
        /// </summary>
        public byte[] ReadRaw(int len)
        {
            if (len < 0 || _pos + len > data.Length)
                throw new FormatException("authenticatorData 太短");
            var result = data.AsSpan(_pos, len).ToArray();
            _pos += len;
            return result;
        }

        (int major, ulong value) ReadHead()
        {
            if (_pos >= data.Length)
                throw new FormatException("CBOR 資料不完整");
            // The initial byte splits into a 3-bit major type and a 5-bit info field; for example,
            // 0xA2 is major 5 with info 2, a map of two pairs.
            var initial = data[_pos++];
            var major = initial >> 5;
            var info = initial & 0x1f;
            // Info 24..27 take the value from the next 1, 2, 4 or 8 big-endian bytes, so 0x19 0x01
            // 0x00 gives major 0, value 256. Info 28..31 throws.
            var value = info switch
            {
                < 24 => (ulong)info,
                24 => ReadRaw(1)[0],
                25 => BinaryPrimitives.ReadUInt16BigEndian(ReadRaw(2)),
                26 => BinaryPrimitives.ReadUInt32BigEndian(ReadRaw(4)),
                27 => BinaryPrimitives.ReadUInt64BigEndian(ReadRaw(8)),
                // 我們的資料全是定長結構，不會有 31（不定長度）
                _ => throw new FormatException("不支援不定長度的 CBOR"),
            };
            return (major, value);
        }

        static int Len(ulong v)
        {
            // Lengths are used as int for ReadRaw and map counts, so values above int.MaxValue are
            // rejected instead of wrapping.
            if (v > int.MaxValue)
                throw new FormatException("CBOR 長度過大");
            return (int)v;
        }

        /// <summary>major 5 是 map。</summary>
        public int ReadMapHeader()
        {
            var (major, value) = ReadHead();
            if (major != 5)
                throw new FormatException("預期 CBOR map");
            return Len(value);
        }

        /// <summary>major 3 是 UTF-8 字串。</summary>
        public string ReadText()
        {
            var (major, value) = ReadHead();
            if (major != 3)
                throw new FormatException("預期 CBOR text");
            return Encoding.UTF8.GetString(ReadRaw(Len(value)));
        }

        /// <summary>major 0 是無號整數。</summary>
        public long ReadUInt()
        {
            var (major, value) = ReadHead();
            // Values above long.MaxValue are rejected so that the cast to long cannot turn
            // negative.
            if (major != 0 || value > (ulong)long.MaxValue)
                throw new FormatException("預期 CBOR 非負整數");
            return (long)value;
        }

        /// <summary>
        /// major 7 布林，value 20 = false、21 = true。
        /// 只接受布林，呼叫端要先用 PeekMajor() 確認，不然會丟例外。
        /// </summary>
        public bool ReadBool()
        {
            var (major, value) = ReadHead();
            if (major != 7 || (value != 20 && value != 21))
                throw new FormatException("預期 CBOR bool");
            return value == 21;
        }

        /// <summary>根據型別跳過一個任意的 CBOR 值。</summary>
        public void Skip()
        {
            // The recursion mirrors the nesting: arrays skip value items, maps skip value
            // key/value pairs (2·value items), and a tag skips the one item it wraps.
            var (major, value) = ReadHead();
            switch (major)
            {
                case 2:
                case 3:
                    ReadRaw(Len(value));
                    break;
                case 4:
                    for (ulong i = 0; i < value; i++)
                        Skip();
                    break;
                case 5:
                    for (ulong i = 0; i < value; i++)
                    {
                        Skip();
                        Skip();
                    }
                    break;
                case 6:
                    Skip();
                    break;
                // 0/1/7 的值已經在 info 欄位裡了
            }
        }
    }
}
