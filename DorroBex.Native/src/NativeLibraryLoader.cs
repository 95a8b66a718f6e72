using System;
using System.IO;
using System.Runtime.InteropServices;
using DorroBex.Native.Interop;
using DorroBex.Native.Security;

namespace DorroBex.Native;

/// <summary>
/// 管理 P/Invoke DLL 的載入策略。
///
/// 設計原則：
///   1. DLL 由 <see cref="Initialize"/> 明確載入（不在 static ctor 觸發）。
///   2. 明確指定 DLL 搜尋目錄，避免依賴 PATH 或工作目錄。
///   3. 載入前以 Authenticode 驗證簽署者為 Yubico。
///   4. 任何載入失敗都拋出帶有具體修復提示的例外。
///
/// 載入流程：
///   1. zlib1.dll / crypto-56.dll / cbor.dll（libfido2 相依）
///   2. fido2.dll（libfido2 本體）
///   3. 註冊 DllImportResolver 並初始化 libfido2
/// </summary>
public static class NativeLibraryLoader
{
    /// <summary>
    /// Read and written only under _lock.
    /// </summary>
    private static bool _initialized;
    private static readonly object _lock = new();

    /// <summary>
    /// Loaded in array order. All must be in the process before fido2.dll so its static imports
    /// bind to these verified copies.
    /// </summary>
    private static readonly string[] DependencyDlls =
        ["zlib1.dll", "crypto-56.dll", "cbor.dll"];

    /// <summary>
    /// 簽章憑證 Subject 必須含有的發行者屬性（整個屬性相符，不是子字串）。
    /// </summary>
    private const string ExpectedPublisher = "O=Yubico AB";

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetDllDirectory(string? lpPathName);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr LoadLibraryW(string lpFileName);

    /// <summary>
    /// 驗證檔案 Authenticode 簽章確實來自 Yubico（防竄改、防置換 — CWE-494 等級的防護）。
    /// </summary>
    private static void VerifyOrThrow(string path)
    {
        // Fails closed: any verification failure throws, with the verifier's text in the message.
        if (!AuthenticodeVerifier.VerifySignedByPublisher(path, ExpectedPublisher, out string error))
            throw new FileLoadException($"原生函式庫簽章驗證失敗，拒絕載入（可能遭竄改或置換）：{error}", path);
    }

    /// <summary>
    /// 初始化原生 DLL 搜尋路徑，並套用 WER 排除設定。
    /// 必須在呼叫任何 P/Invoke 之前執行。
    /// </summary>
    public static void Initialize(bool debugMode = false)
    {
        // Concurrent callers run the sequence once; the rest wait and then return at the check
        // below.
        lock (_lock)
        {
            // Later calls are no-ops even with a different debugMode, so fido_init only sees the
            // first value.
            if (_initialized) return;

            // 關閉 Windows 錯誤報告（WER），防止例外資料流向 Microsoft。
            WerExclusion.ApplyToCurrentProcess();

            string appDir = AppContext.BaseDirectory;

            // 設定全域 DLL 搜尋路徑（僅影響此程序）。
            // 失敗不致命，只取得錯誤碼。
            if (!SetDllDirectory(appDir))
            {
                // The error code is read and discarded.
                Marshal.GetLastWin32Error();
                // 不中斷：反正 DllImportResolver 會直接以完整路徑載入 fido2.dll
            }

            // 手動預載相依 DLL（全部必須存在且簽章正確，否則 fido2.dll 的靜態 import 會找不到）
            foreach (string dep in DependencyDlls)
            {
                string depPath = Path.Combine(appDir, dep);
                if (!File.Exists(depPath))
                    throw new DllNotFoundException(
                        $"缺少相依函式庫：{dep}\n" +
                        $"請將此檔案放入程式目錄：{appDir}");

                // Verification comes before LoadLibraryW, so an unverified file is never mapped
                // into the process.
                VerifyOrThrow(depPath);

                // The returned handle is never freed, so the module stays loaded for the life of
                // the process.
                IntPtr depHandle = LoadLibraryW(depPath);
                if (depHandle == IntPtr.Zero)
                {
                    // Read right after the failing call, before another Win32 call can overwrite
                    // the last error.
                    int err = Marshal.GetLastWin32Error();
                    throw new DllNotFoundException(
                        $"無法載入相依函式庫：{dep}（Win32 錯誤 0x{err:X8}）");
                }
            }

            // 以完整路徑載入 fido2.dll，並驗證簽章。
            string fido2Path = Path.Combine(appDir, "fido2.dll");
            if (!File.Exists(fido2Path))
                throw new DllNotFoundException(
                    $"找不到 fido2.dll。請將其放入程式目錄：{appDir}");

            VerifyOrThrow(fido2Path);

            IntPtr fido2Handle = LoadLibraryW(fido2Path);
            if (fido2Handle == IntPtr.Zero)
            {
                int err = Marshal.GetLastWin32Error();
                throw new DllNotFoundException(
                    $"fido2.dll 載入失敗（Win32 錯誤 0x{err:X8}）\n" +
                    $"路徑：{fido2Path}");
            }

            // 把 DllImport("fido2") 對應到上面載入的同一個 DLL（完整路徑）
            RegisterDllImportResolver(appDir);

            // 初始化 libfido2 庫
            FidoNative.fido_init(debugMode ? FidoConstants.FIDO_DEBUG : 0);

            // Set only after every step succeeds. A throw anywhere leaves it false, so the next
            // call retries the whole sequence.
            _initialized = true;
        }
    }

    private static void RegisterDllImportResolver(string appDir)
    {
        try
        {
            NativeLibrary.SetDllImportResolver(
                typeof(FidoNative).Assembly,
                (libraryName, _, _) =>
                {
                    // Only "fido2" is redirected. Any other name returns IntPtr.Zero and falls
                    // back to the runtime's default probing.
                    if (libraryName.Equals("fido2", StringComparison.OrdinalIgnoreCase))
                    {
                        // 使用已通過簽章驗證載入的 fido2.dll（完整路徑）
                        string path = Path.Combine(appDir, "fido2.dll");
                        // Same full path as Initialize, so this resolves to the module already
                        // loaded there.
                        if (NativeLibrary.TryLoad(path, out IntPtr handle))
                            return handle;
                    }

                    return IntPtr.Zero;
                });
        }
        catch (InvalidOperationException)
        {
            // 已被其他程式碼註冊（rare），忽略
        }
    }
}
