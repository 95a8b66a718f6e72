/*
 * Binds the libfido2 C API for device discovery, device control, authenticatorGetInfo,
 * credentials, assertions and credential management. Most calls return an int status that
 * fido_strerr_safe turns into text. Each object comes from an *_new call, is filled or queried
 * through the calls that take its handle, and must go back through the matching *_free. Pointers
 * handed out by accessors belong to the object that returned them and are only valid while it
 * lives. A few managed wrappers index the C arrays that the library returns as a single base
 * pointer.
 */
using System.Runtime.InteropServices;

namespace DorroBex.Native;

/// <summary>
/// libfido2 的 P/Invoke 宣告（簽章依 fido.h）。"fido2" 在 Windows 由 NativeLibraryLoader 對應到
/// fido2.dll，其他平台解析為 libfido2.so。名稱以 _ptr 結尾者回傳原生指標；free 類函式以 ref 傳入
/// 指標的指標。
/// </summary>
internal static class FidoNative
{
    /// <summary>
    /// This is the one library name used by every declaration, so switching the native library
    /// means changing this constant alone.
    /// </summary>
    private const string Lib = "fido2";

    // ---- library / errors ----
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void fido_init(int flags);

    /// <summary>
    /// Kept private because it returns a raw pointer to library text. The public wrapper copies
    /// that text and, if the pointer is null, falls back to hex; for example, code 49 gives "error
    /// 0x31".
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    private static extern nint fido_strerr(int code);

    /// <summary>fido_strerr 的文字複製成 managed 字串。</summary>
    public static string fido_strerr_safe(int code) =>
        Marshal.PtrToStringUTF8(fido_strerr(code)) ?? $"error 0x{code:X2}";

    // ---- device info (manifest) ----
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint fido_dev_info_new(nuint n);

    /// <summary>
    /// n must be the same count that was passed to fido_dev_info_new for this list.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void fido_dev_info_free(ref nint devlist, nuint n);

    /// <summary>
    /// ilen is the capacity of the list; olen receives how many entries were actually filled, and
    /// only indexes below it are valid.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int fido_dev_info_manifest(nint devlist, nuint ilen, out nuint olen);

    /// <summary>
    /// The returned entry lives inside the list and becomes invalid once the list is freed.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint fido_dev_info_ptr(nint devlist, nuint i);

    /// <summary>
    /// Path, product and manufacturer come back as char pointers owned by the info entry, to be
    /// read with Marshal.PtrToStringUTF8 before the list is freed.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "fido_dev_info_path")]
    public static extern nint fido_dev_info_path_ptr(nint di);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "fido_dev_info_product_string")]
    public static extern nint fido_dev_info_product_string_ptr(nint di);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "fido_dev_info_manufacturer_string")]
    public static extern nint fido_dev_info_manufacturer_string_ptr(nint di);

    /// <summary>
    /// The C type is int16_t, so IDs above 0x7FFF come back negative (0x8000 reads as -32768). Cast
    /// to ushort to get the unsigned ID.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern short fido_dev_info_vendor(nint di);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern short fido_dev_info_product(nint di);

    // ---- device ----
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint fido_dev_new();

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void fido_dev_free(ref nint dev);

    /// <summary>
    /// The path is marshalled as a UTF-8 C string that lasts for the duration of the call.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int fido_dev_open(nint dev, [MarshalAs(UnmanagedType.LPUTF8Str)] string path);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int fido_dev_close(nint dev);

    /// <summary>
    /// Asks the device to stop a pending operation on this handle, such as one waiting for touch.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int fido_dev_cancel(nint dev);

    /// <summary>
    /// The timeout is in milliseconds and applies to later operations on this handle.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int fido_dev_set_timeout(nint dev, int ms);

    /// <summary>
    /// The C functions return a one-byte bool. U1 makes the marshaller read exactly that byte,
    /// instead of the four-byte Win32 BOOL it assumes by default for bool returns.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool fido_dev_is_fido2(nint dev);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool fido_dev_is_winhello(nint dev);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool fido_dev_supports_credman(nint dev);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool fido_dev_supports_pin(nint dev);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool fido_dev_has_pin(nint dev);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool fido_dev_supports_uv(nint dev);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool fido_dev_has_uv(nint dev);

    /// <summary>
    /// pin and oldpin are pointers to NUL-terminated strings that the caller allocates and frees;
    /// passing nint means the marshaller makes no managed string copies of them.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int fido_dev_set_pin(nint dev, nint pin, nint oldpin);

    /// <summary>
    /// retries is written only when the call reports success.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int fido_dev_get_retry_count(nint dev, out int retries);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int fido_dev_reset(nint dev);

    /// <summary>
    /// Starts a touch request; fido_dev_get_touch_status then waits up to ms and sets touched
    /// nonzero once the key has been touched.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int fido_dev_get_touch_begin(nint dev);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int fido_dev_get_touch_status(nint dev, out int touched, int ms);

    /// <summary>
    /// pin is a raw string pointer, or zero when no PIN is sent.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int fido_dev_make_cred(nint dev, nint cred, nint pin);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int fido_dev_get_assert(nint dev, nint assert, nint pin);

    /// <summary>
    /// ci must come from fido_cbor_info_new and is filled in place.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int fido_dev_get_cbor_info(nint dev, nint ci);

    // ---- authenticatorGetInfo ----
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint fido_cbor_info_new();

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void fido_cbor_info_free(ref nint ci);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nuint fido_cbor_info_versions_len(nint ci);

    /// <summary>
    /// The C accessor returns the base of a char* array. The public wrapper reads element i at
    /// offset i times the pointer size, so index 2 on a 64-bit process reads at byte 16. The
    /// checked cast throws OverflowException for an index beyond int range, and i must stay below
    /// fido_cbor_info_versions_len.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "fido_cbor_info_versions_ptr")]
    private static extern nint fido_cbor_info_versions_array(nint ci);

    /// <summary>versions 陣列第 i 個字串（char*）。</summary>
    public static nint fido_cbor_info_versions_ptr(nint ci, nuint i) =>
        Marshal.ReadIntPtr(fido_cbor_info_versions_array(ci), checked((int)i) * nint.Size);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nuint fido_cbor_info_options_len(nint ci);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "fido_cbor_info_options_name_ptr")]
    private static extern nint fido_cbor_info_options_name_array(nint ci);

    /// <summary>
    /// The values are a bool array of one byte each, so the wrapper below steps by i bytes, not by
    /// pointer size, and treats any nonzero byte as true. Both option arrays share the length from
    /// fido_cbor_info_options_len.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "fido_cbor_info_options_value_ptr")]
    private static extern nint fido_cbor_info_options_value_array(nint ci);

    /// <summary>options 名稱陣列第 i 個字串（char*）。</summary>
    public static nint fido_cbor_info_options_name_ptr(nint ci, nuint i) =>
        Marshal.ReadIntPtr(fido_cbor_info_options_name_array(ci), checked((int)i) * nint.Size);

    /// <summary>options 值陣列（1-byte bool）第 i 個。</summary>
    public static bool fido_cbor_info_options_value_ptr(nint ci, nuint i) =>
        Marshal.ReadByte(fido_cbor_info_options_value_array(ci), checked((int)i)) != 0;

    /// <summary>
    /// These are uint64_t in C and are received as ulong.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern ulong fido_cbor_info_maxpinlen(nint ci);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern ulong fido_cbor_info_minpinlen(nint ci);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern long fido_cbor_info_rk_remaining(nint ci);

    /// <summary>
    /// The returned value is a bit mask of user-verification methods.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern ulong fido_cbor_info_uv_modality(nint ci);

    // ---- credential ----
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint fido_cred_new();

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void fido_cred_free(ref nint cred);

    /// <summary>
    /// cose_alg is a COSE algorithm identifier, such as -7 for ES256.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int fido_cred_set_type(nint cred, int cose_alg);

    /// <summary>
    /// The byte array is pinned for the call, and len must equal the array length, for example 32
    /// for a SHA-256 hash.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int fido_cred_set_clientdata_hash(nint cred, byte[] hash, nuint len);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int fido_cred_set_rp(nint cred,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string id, [MarshalAs(UnmanagedType.LPUTF8Str)] string? name);

    /// <summary>
    /// This binds the same C export as fido_cred_set_user but takes a managed byte array, so no
    /// unmanaged buffer is needed. The declaration below takes a raw pointer instead.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "fido_cred_set_user")]
    public static extern int fido_cred_set_user_bytes(nint cred, byte[] user_id, nuint user_id_len,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? name,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? display_name,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? icon);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int fido_cred_set_user(nint cred, nint user_id, nuint user_id_len,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? name,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? display_name,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string? icon);

    /// <summary>
    /// The argument is the library's option enumeration, passed as its integer value.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int fido_cred_set_rk(nint cred, int rk);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int fido_cred_set_extensions(nint cred, int flags);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int fido_cred_set_prot(nint cred, int prot);

    /// <summary>
    /// The id bytes are read from the pointer during the call.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int fido_cred_set_id(nint cred, nint id, nuint len);

    /// <summary>
    /// Each _ptr/_len pair describes a buffer owned by the credential. Copy it out, for example
    /// with Marshal.Copy, before fido_cred_free.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint fido_cred_id_ptr(nint cred);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nuint fido_cred_id_len(nint cred);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint fido_cred_pubkey_ptr(nint cred);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nuint fido_cred_pubkey_len(nint cred);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint fido_cred_authdata_raw_ptr(nint cred);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nuint fido_cred_authdata_raw_len(nint cred);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint fido_cred_user_id_ptr(nint cred);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nuint fido_cred_user_id_len(nint cred);

    /// <summary>
    /// The user name and display name are char pointers owned by the credential; either may be null
    /// when the key did not report it.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "fido_cred_user_name")]
    public static extern nint fido_cred_user_name_ptr(nint cred);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "fido_cred_display_name")]
    public static extern nint fido_cred_display_name_ptr(nint cred);

    // ---- assertion ----
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint fido_assert_new();

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void fido_assert_free(ref nint assert);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int fido_assert_set_clientdata_hash(nint assert, byte[] hash, nuint len);

    /// <summary>
    /// The rp id is marshalled as UTF-8 for this call only.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int fido_assert_set_rp(nint assert, [MarshalAs(UnmanagedType.LPUTF8Str)] string id);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int fido_assert_set_up(nint assert, int up);

    /// <summary>
    /// Each per-index accessor below needs idx below this count.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nuint fido_assert_count(nint assert);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint fido_assert_id_ptr(nint assert, nuint idx);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nuint fido_assert_id_len(nint assert, nuint idx);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint fido_assert_user_id_ptr(nint assert, nuint idx);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nuint fido_assert_user_id_len(nint assert, nuint idx);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint fido_assert_sig_ptr(nint assert, nuint idx);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nuint fido_assert_sig_len(nint assert, nuint idx);

    /// <summary>libfido2 1.14 起才有（Windows 的 fido2.dll 帶有）；Debian 1.12 沒有此入口。</summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint fido_assert_authdata_raw_ptr(nint assert, nuint idx);

    /// <summary>
    /// If an export is missing from the loaded library, .NET raises EntryPointNotFoundException on
    /// that method's first call, not when the library loads.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nuint fido_assert_authdata_raw_len(nint assert, nuint idx);

    // ---- credential management ----
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint fido_credman_metadata_new();

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void fido_credman_metadata_free(ref nint metadata);

    /// <summary>
    /// The returned counts are read with the two accessors below, which work only on this filled
    /// metadata object.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int fido_credman_get_dev_metadata(nint dev, nint metadata, nint pin);

    /// <summary>uint64_t 以同寬度的 long 接收（呼叫端存成 long）。</summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern long fido_credman_rk_existing(nint metadata);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern long fido_credman_rk_remaining(nint metadata);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint fido_credman_rp_new();

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void fido_credman_rp_free(ref nint rp);

    /// <summary>
    /// Fills rp with every relying party that has resident keys; its ids and names are char
    /// pointers owned by rp.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int fido_credman_get_dev_rp(nint dev, nint rp, nint pin);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nuint fido_credman_rp_count(nint rp);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "fido_credman_rp_id")]
    public static extern nint fido_credman_rp_id_ptr(nint rp, nuint idx);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl, EntryPoint = "fido_credman_rp_name")]
    public static extern nint fido_credman_rp_name_ptr(nint rp, nuint idx);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint fido_credman_rk_new();

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern void fido_credman_rk_free(ref nint rk);

    /// <summary>
    /// Lists the resident keys for a single rp id into rk.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int fido_credman_get_dev_rk(nint dev,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string rp_id, nint rk, nint pin);

    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nuint fido_credman_rk_count(nint rk);

    /// <summary>
    /// Returns a fido_cred_t pointer owned by the rk list; read it with the fido_cred_* accessors,
    /// never free it with fido_cred_free.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern nint fido_credman_rk(nint rk, nuint idx);

    /// <summary>
    /// The credential id is passed as a raw pointer and a length.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int fido_credman_del_dev_rk(nint dev, nint cred_id, nuint cred_id_len, nint pin);

    /// <summary>
    /// cred names an existing resident key by its id and carries the new user fields to store.
    /// </summary>
    [DllImport(Lib, CallingConvention = CallingConvention.Cdecl)]
    public static extern int fido_credman_set_dev_rk(nint dev, nint cred, nint pin);
}
