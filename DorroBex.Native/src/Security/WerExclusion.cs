using System;
using System.Runtime.InteropServices;

namespace DorroBex.Native.Security;

/// <summary>
/// 把本程式排除在 Windows 錯誤報告（WER）之外。
///
/// 原因：避免程式發生例外時，WER 將可能含有敏感記憶體內容的 crash dump 送往 Microsoft。
/// 這是防禦性安全強化，且不改變任何功能行為。
/// </summary>
public static class WerExclusion
{
    private static bool _applied;

    [DllImport("wer.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int WerAddExcludedApplication(string pwzExeName,
        [MarshalAs(UnmanagedType.Bool)] bool bAllUsers);

    /// <summary>於程式啟動時呼叫一次（於任何原生 DLL 初始化 / P/Invoke 之前）。</summary>
    public static void ApplyToCurrentProcess()
    {
        if (_applied) return;
        // Set before the call, so a throwing call is not retried on later invocations.
        _applied = true;
        try
        {
            string? path = Environment.ProcessPath;
            // A null ProcessPath falls back to a fixed name. Only the file name is registered, for
            // the current user (bAllUsers false).
            string exe = System.IO.Path.GetFileName(path ?? "DorroBex.exe");
            _ = WerAddExcludedApplication(exe, false); // 失敗（例如 WER 未啟用）亦無害
        }
        catch (Exception)
        {
            // 不影響主流程
        }
    }
}
