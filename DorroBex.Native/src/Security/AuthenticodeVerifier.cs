/*
 * Checks that a file has a valid Authenticode signature and that its signer certificate carries a
 * given subject attribute. VerifyTrustWithRevocationFallback first runs VerifyTrust with
 * whole-chain revocation checks on a background task capped at three seconds. It rejects outright
 * only a result reporting a revoked certificate; any other failure, exception or timeout leads to
 * a second VerifyTrust without revocation. Only after trust passes does VerifySignedByPublisher
 * read the signer certificate and compare its subject.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;

namespace DorroBex.Native.Security;

/// <summary>
/// 以 Windows WinVerifyTrust API（WINTRUST_ACTION_GENERIC_VERIFY_V2）驗證檔案的
/// Authenticode 數位簽章，並要求簽署者含有指定 publisher 字串（例如「Yubico AB」）。
///
/// 防竄改 / 防置換（CWE-494 下載程式碼未驗證完整性之後的「執行階段」防護）：
/// 即使攻擊者覆寫 fido2.dll 內容，簽章驗證仍會失敗，程式拒載。
/// </summary>
internal static class AuthenticodeVerifier
{
    private static readonly Guid ActionGenericVerifyV2 =
        new("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");

    /// <summary>
    /// The field order matches the native struct. Unicode marshaling sends pszFilePath as a
    /// wide-string pointer when the struct is copied to native memory.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        public string pszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    /// <summary>
    /// Laid out like the native WINTRUST_DATA. Only the file union member is used, held in pFile as
    /// a pointer to a marshaled WINTRUST_FILE_INFO.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;            // pointer to WINTRUST_FILE_INFO
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    private const uint WTD_UI_NONE = 2;
    private const uint WTD_REVOKE_NONE = 0;
    private const uint WTD_REVOKE_WHOLECHAIN = 1;
    private const uint WTD_CHOICE_FILE = 1;
    private const uint WTD_STATEACTION_VERIFY = 1;
    private const uint WTD_STATEACTION_CLOSE = 2;

    [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = true)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WINTRUST_DATA pWVTData);

    /// <summary>CRYPT_E_REVOKED</summary>
    private const int CRYPT_E_REVOKED = unchecked((int)0x80092010);

    /// <summary>撤銷檢查逾時（無網路/防火牆阻擋 CRL/OCSP 下載時 WinVerifyTrust 可能長時間掛住）。</summary>
    private const int RevocationCheckTimeoutMs = 3000;

    /// <summary>
    /// 驗證檔案簽章，且簽署者 Subject 含有與指定片段完全相同的屬性（例如 O=Yubico AB）。
    ///
    /// 撤銷檢查採用「寬鬆模式」（soft-fail）：
    /// 先做完整撤銷檢查；只有在明確確認憑證已被撤銷時才拒絕，
    /// 其他失敗（含逾時、無法連線撤銷來源）則改做「只檢查簽章完整性、略過撤銷」的二次驗證
    /// （見 <see cref="NativeLibraryLoader.VerifyOrThrow"/>）。
    /// </summary>
    public static bool VerifySignedByPublisher(string filePath, string expectedSubjectFragment, out string error)
    {
        error = "";
        string name = Path.GetFileName(filePath);

        if (!VerifyTrustWithRevocationFallback(filePath, out string trustError))
        {
            error = $"簽章驗證失敗（{name}）：{trustError}";
            return false;
        }

        // 提取並檢查簽章憑證的 Subject（Yubico 的公開名稱）。
        try
        {
            // Reads the certificate from the file's embedded signature. An unsigned file throws
            // here and ends in the catch below.
            using var cert = X509Certificate.CreateFromSignedFile(filePath);
            using var cert2 = new X509Certificate2(cert);
            // The fragment is one attribute such as "O=Yubico AB". A subject attribute of the same
            // type must equal its value (case-insensitive); text that merely contains it, as in a
            // longer organisation name or another field, does not count.
            var expected = new X500DistinguishedName(expectedSubjectFragment).EnumerateRelativeDistinguishedNames().Single();
            // Example: with the expected value O=Yubico AB, a subject of CN=Yubico AB, O=Yubico
            // AB, C=SE matches on its O attribute. O=Yubico AB Ltd does not match, and neither
            // does a CN holding the same text. Multi-valued RDNs are skipped. A fragment with zero
            // or several RDNs makes Single throw, and the catch reports it.
            if (!cert2.SubjectName.EnumerateRelativeDistinguishedNames().Any(rdn =>
                    !rdn.HasMultipleElements
                    && rdn.GetSingleElementType().Value == expected.GetSingleElementType().Value
                    && string.Equals(rdn.GetSingleElementValue(), expected.GetSingleElementValue(), StringComparison.OrdinalIgnoreCase)))
            {
                error = $"簽署者不符（{name}）：預期包含「{expectedSubjectFragment}」，" +
                        $"實際為「{cert2.Subject}」";
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            error = $"讀取簽章憑證失敗（{name}）：{ex.Message}";
            return false;
        }
    }

    private static bool VerifyTrustWithRevocationFallback(string filePath, out string error)
    {
        error = "";

        // 第一次：完整撤銷檢查。背景執行並加上逾時上限：
        // 某些網路/防火牆設定下，撤銷檢查會等到 TCP 逾時才失敗，
        // 直接阻塞整條啟動路徑對使用者明顯不友善。
        bool revocationDefinitelyFailed = false;
        string revocationError = "";
        bool firstOk = false;
        try
        {
            Task<(bool ok, string err)> verifyTask = Task.Run(() =>
            {
                bool ok = VerifyTrust(filePath, out string e, checkRevocation: true);
                return (ok, e);
            });

            // Wait returns false after 3000 ms without stopping the task, whose later result is
            // ignored. A revocation is recognised only through VerifyTrust's message:
            // CRYPT_E_REVOKED formatted with X8 gives 0x80092010, the same form VerifyTrust writes
            // for the result.
            if (verifyTask.Wait(RevocationCheckTimeoutMs))
            {
                (firstOk, revocationError) = verifyTask.Result;
                // 只判定「被撤銷」時拒絕：這是明確結論，不屬於「無法確認」。
                revocationDefinitelyFailed =
                    !firstOk &&
                    revocationError.Contains($"0x{CRYPT_E_REVOKED:X8}", StringComparison.OrdinalIgnoreCase);
            }
            else
            {
                // 逾時：視同無法確認，往下改做不含撤銷檢查的驗證。
                revocationError = "撤銷檢查逾時（可能離線），改用僅驗證簽章完整性";
            }
        }
        catch (Exception ex)
        {
            // Reached when the task faults, because Wait rethrows. This is treated like a timeout,
            // not as a rejection.
            revocationError = $"撤銷檢查發生例外（略過，改用僅驗證簽章完整性）：{ex.Message}";
        }

        if (revocationDefinitelyFailed)
        {
            error = $"憑證已被撤銷：{revocationError}";
            return false;
        }

        // This is true only when the full check finished in time and passed. For an untrusted,
        // unreachable or timed-out check, the second pass decides, and its error is the one
        // returned.
        if (firstOk)
            return true;

        // 第二次：略過撤銷檢查，只驗證簽章完整性與憑證鏈（仍要求有效簽章）。
        return VerifyTrust(filePath, out error, checkRevocation: false);
    }

    private static bool VerifyTrust(string filePath, out string error, bool checkRevocation)
    {
        error = "";

        var fileInfo = new WINTRUST_FILE_INFO
        {
            cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
            pszFilePath = filePath,
            hFile = IntPtr.Zero,
            pgKnownSubject = IntPtr.Zero,
        };

        // WINTRUST_DATA holds the file info as a raw pointer, so the struct is marshaled by hand
        // into unmanaged memory that lives until the finally block.
        IntPtr fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        try
        {
            Marshal.StructureToPtr(fileInfo, fileInfoPtr, fDeleteOld: false);

            var trustData = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                pPolicyCallbackData = IntPtr.Zero,
                pSIPClientData = IntPtr.Zero,
                dwUIChoice = WTD_UI_NONE,
                fdwRevocationChecks = checkRevocation ? WTD_REVOKE_WHOLECHAIN : WTD_REVOKE_NONE,
                dwUnionChoice = WTD_CHOICE_FILE,
                pFile = fileInfoPtr,
                dwStateAction = WTD_STATEACTION_VERIFY,
                hWVTStateData = IntPtr.Zero,
                pwszURLReference = IntPtr.Zero,
                dwProvFlags = 0,
                dwUIContext = 0,
                pSignatureSettings = IntPtr.Zero,
            };

            // A local copy is needed because a static readonly Guid cannot be passed by ref.
            var action = ActionGenericVerifyV2;
            // Zero means the signature and chain are trusted. Any other code is reported in hex.
            int result = WinVerifyTrust(IntPtr.Zero, ref action, ref trustData);

            // 清理狀態（必須呼叫，否則會洩漏資源）
            trustData.dwStateAction = WTD_STATEACTION_CLOSE;
            // Runs whether or not verification passed. It reuses trustData so that hWVTStateData
            // from the verify call is released, and its return value is not used.
            WinVerifyTrust(IntPtr.Zero, ref action, ref trustData);

            if (result != 0)
            {
                error = $"WinVerifyTrust 回傳 0x{result:X8}";
                return false;
            }

            return true;
        }
        finally
        {
            // StructureToPtr made a native copy of the path string; it is freed here with the buffer.
            Marshal.DestroyStructure<WINTRUST_FILE_INFO>(fileInfoPtr);
            Marshal.FreeHGlobal(fileInfoPtr);
        }
    }
}
