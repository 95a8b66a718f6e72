/*
 * Holds the interface texts for two languages in one static table and returns the one for the
 * current language. The language is process-wide static state that starts as en-US; Toggle
 * switches it and raises LanguageChanged so bound views, such as those using Loc, read their texts
 * again. Get falls back to the key itself, and Format fills numbered placeholders after the
 * lookup. NativeError maps each native FIDO error to user text, taking English from its own
 * switch, with Ok giving an empty string and any unlisted code a generic sentence.
 */
using DorroBex.Native.Interop;

namespace DorroBex.App.Services;

/// <summary>
/// The interface texts, en-US and zh-TW side by side per key. A missing key reads as the key
/// itself. The zh-TW native error texts are FidoErrorMapper's.
/// </summary>
public static class LocalizationService
{
    /// <summary>
    /// Keys are dotted names grouped by screen or flow, such as Status, Pin, Reset, Cydenix and
    /// Rescue, and each value is an (En, Zh) tuple read by Get. The initializer uses indexer
    /// assignment, so a key written twice does not throw: the later entry silently replaces the
    /// earlier one. Keys are compared case-sensitively, so a lookup with different casing misses
    /// and returns the key. Some texts carry {0} or {1} placeholders that only Format fills, and
    /// some contain \n line breaks that show as separate lines in a message box.
    /// </summary>
    private static readonly Dictionary<string, (string En, string Zh)> Texts = new()
    {
        ["Status.Ready"] = ("Ready", "就緒"),
        ["Status.Selected"] = ("Selected: {0}", "已選取：{0}"),
        ["Status.NotScanned"] = ("Not scanned yet", "尚未掃描"),
        ["Status.Scanning"] = ("Scanning for keys…", "正在掃描金鑰…"),
        ["Status.NoDevices"] = ("No key connected", "未偵測到金鑰"),
        ["Status.Connected"] = ("{0} key(s) connected", "已連接 {0} 把金鑰"),
        ["Status.ScanCancelled"] = ("Scan cancelled", "掃描已取消"),
        ["Status.ScanFailed"] = ("Scan failed", "掃描失敗"),

        ["Devices.Title"] = ("Keys", "金鑰"),
        ["Devices.Refresh"] = ("Refresh", "重新整理"),
        ["Devices.Empty"] = ("No key found. Plug in a key; the list updates by itself.", "找不到金鑰。請插入金鑰，清單會自動更新。"),
        ["Devices.U2fWarning"] = ("This key supports U2F only, not FIDO2.", "此金鑰僅支援 U2F，不支援 FIDO2。"),
        ["Devices.ScanFailedTitle"] = ("Scan failed", "掃描失敗"),
        ["Devices.ScanFailedMessage"] = ("The keys could not be listed. Replug the key and refresh.", "無法列出金鑰，請重新插拔後重新整理。"),

        ["Operation.Busy.Title"] = ("Key busy", "金鑰使用中"),
        ["Operation.Busy.Message"] = ("Another operation is using the key. Wait for it to finish, then try again.", "另一項操作正在使用金鑰，請等它完成後再試。"),
        ["Operation.QuitBlocked.Title"] = ("Operation in progress", "操作進行中"),
        ["Operation.QuitBlocked.Message"] = ("The key is being written. Do not close the app or unplug the key until it finishes.", "正在寫入金鑰，完成前請勿關閉程式或拔除金鑰。"),
        ["Common.Cancel"] = ("Cancel", "取消"),
        ["Common.Close"] = ("Close", "關閉"),

        ["Main.SelectKey"] = ("Select a key in the list.", "請在清單中選取金鑰。"),
        ["Touch.Prompt"] = ("Touch the key to unlock it.", "請觸碰金鑰以解鎖。"),
        ["Touch.Retry"] = ("Try again", "重試"),
        ["Touch.TimeoutStatus"] = ("No touch detected.", "未偵測到觸碰。"),
        ["Touch.TimeoutTitle"] = ("Touch timed out", "觸碰逾時"),
        ["Touch.TimeoutMessage"] = ("The key was not touched in time. Select Try again, then touch the key.", "未在時間內觸碰金鑰，請按「重試」後觸碰金鑰。"),
        ["Touch.FailedTitle"] = ("Unlock failed", "解鎖失敗"),
        ["Touch.FailedMessage"] = ("The key could not be unlocked.", "無法解鎖金鑰。"),
        ["Touch.RescueHint"] = ("A key that lost its CYDENIX data can be rescued.", "遺失 CYDENIX 資料的金鑰可以透過救援恢復。"),
        ["Cydenix.Blocked.Message"] = ("This key is not a CYDENIX key.", "這把金鑰不是 CYDENIX key。"),

        ["Tab.Details"] = ("Details", "裝置資訊"),
        ["Tab.Pin"] = ("PIN", "PIN"),
        ["Tab.Reset"] = ("Reset", "重置"),
        ["Menu.Language"] = ("Language:", "語言："),
        ["Menu.DarkTheme"] = ("Dark theme", "深色主題"),
        ["Menu.Rescue"] = ("Rescue a key…", "救援金鑰…"),
        ["Menu.About"] = ("About", "關於"),

        ["Update.Check"] = ("Check for updates", "檢查更新"),
        ["Update.Checking"] = ("Checking…", "正在檢查…"),
        ["Update.UpToDate"] = ("You have the latest version.", "已是最新版本。"),
        ["Update.CheckFailed"] = ("The update check failed.", "檢查更新失敗。"),
        ["Update.Available"] = ("New version:", "新版本："),
        ["Update.Download"] = ("Download", "下載"),
        ["Update.Downloading"] = ("Downloading…", "正在下載…"),
        ["Update.DownloadFailed"] = ("The download failed.", "下載失敗。"),
        ["Update.ShowDownloaded"] = ("Show the downloaded installer", "顯示已下載的安裝程式"),

        ["Detail.Manufacturer"] = ("Manufacturer:", "製造商："),
        ["Detail.Path"] = ("Path:", "路徑："),
        ["Detail.PinLength"] = ("PIN length:", "PIN 長度："),
        ["Detail.Fido2"] = ("FIDO2", "FIDO2"),
        ["Detail.PinSupported"] = ("Supports a PIN", "支援 PIN"),
        ["Detail.Biometrics"] = ("Biometrics", "生物辨識"),
        ["Detail.Credman"] = ("Credential management", "憑證管理"),

        ["Pin.Unsupported"] = ("PIN not supported", "不支援 PIN"),
        ["Pin.NotConfigured"] = ("No PIN set", "未設定 PIN"),
        ["Pin.Configured"] = ("PIN set", "已設定 PIN"),
        ["Pin.SetTitle"] = ("Set PIN", "設定 PIN"),
        ["Pin.ChangeTitle"] = ("Change PIN", "變更 PIN"),
        ["Pin.NotAvailable"] = ("This key does not support a PIN.", "此金鑰不支援 PIN。"),
        ["Pin.Current"] = ("Current PIN", "目前的 PIN"),
        ["Pin.New"] = ("New PIN", "新 PIN"),
        ["Pin.Confirm"] = ("Confirm new PIN", "確認新 PIN"),
        ["Pin.LengthHint"] = ("Allowed length in characters:", "允許長度（字元）："),
        ["Pin.RetryCount"] = ("Attempts left: {0}", "剩餘嘗試次數：{0}"),
        ["Pin.RetryQuerying"] = ("Reading attempts left…", "正在讀取剩餘嘗試次數…"),
        ["Pin.Busy.Processing"] = ("Working… touch the key if it asks.", "處理中…如金鑰要求請觸碰。"),
        ["Pin.Status.SetSuccess"] = ("✓ PIN set", "✓ PIN 已設定"),
        ["Pin.Status.ChangeSuccess"] = ("✓ PIN changed", "✓ PIN 已變更"),
        ["Pin.Dialog.SetSuccessTitle"] = ("PIN set", "PIN 已設定"),
        ["Pin.Dialog.SetSuccessMessage"] = ("The PIN has been set. Keep it safe.", "PIN 已設定完成，請妥善保管。"),
        ["Pin.Dialog.ChangeSuccessTitle"] = ("PIN changed", "PIN 已變更"),
        ["Pin.Dialog.ChangeSuccessMessage"] = ("The PIN has been changed.", "PIN 已變更完成。"),
        ["Pin.Dialog.SetFailedTitle"] = ("Setting the PIN failed", "設定 PIN 失敗"),
        ["Pin.Dialog.ChangeFailedTitle"] = ("Changing the PIN failed", "變更 PIN 失敗"),
        ["Pin.Error.Invalid"] = ("The PIN is incorrect.", "PIN 輸入不正確"),
        ["Pin.Error.Blocked"] = ("The PIN is blocked (too many attempts); the key must be reset before it can be used again.", "PIN 已鎖定（嘗試次數過多），裝置需要重置才能繼續使用。"),
        ["Pin.Error.PolicyViolation"] = ("The new PIN does not meet the key's requirements (length or characters).", "新 PIN 不符合裝置的複雜度要求（長度或字元限制）。"),
        ["Pin.Error.Timeout"] = ("The touch confirmation timed out.\nTry again and touch the key within 10 seconds.", "觸碰確認已逾時。\n請於 10 秒內重試並觸碰金鑰。"),
        ["Pin.Error.Generic"] = ("The PIN operation failed.", "PIN 操作失敗。"),
        ["Pin.Error.Exception"] = ("Error: {0}", "發生錯誤：{0}"),
        ["Pin.Validation.TooShort"] = ("The PIN needs at least {0} characters (now {1}).", "PIN 至少需要 {0} 個字元（目前 {1} 個）。"),
        ["Pin.Validation.TooLong"] = ("The PIN may have at most {0} characters (now {1}).", "PIN 最多 {0} 個字元（目前 {1} 個）。"),
        ["Pin.Validation.Mismatch"] = ("The two PINs do not match.", "兩次輸入的 PIN 不一致。"),

        ["Reset.NoDevice"] = ("Select a key first.", "請先選取金鑰。"),
        ["Reset.Checking"] = ("Checking the key…", "正在檢查金鑰…"),
        ["Cydenix.Check.NotCydenixKey"] = ("This key is not a CYDENIX key, so it cannot be reset here.", "這把金鑰不是 CYDENIX key，無法在此重置。"),
        ["Cydenix.Check.ResetUnavailable"] = ("This version has no usable reset key, so it cannot reset CYDENIX keys.", "這個版本沒有可用的重置私鑰，無法重置 CYDENIX key。"),
        ["Reset.Warning.Title"] = ("Factory reset", "還原原廠設定"),
        ["Reset.Warning.Device"] = ("Key:", "金鑰："),
        ["Reset.Warning.Message"] = ("A factory reset erases every credential and the PIN on this key. It cannot be undone.", "還原原廠設定會清除這把金鑰上所有的憑證與 PIN，且無法復原。"),
        ["Reset.Warning.Steps"] = ("You will unplug the key, plug it back in and touch it twice within 10 seconds.", "過程中需要拔除金鑰、重新插入，並在 10 秒內觸碰兩次。"),
        ["Reset.Start"] = ("Start reset", "開始重置"),
        ["Reset.Step.Unplug"] = ("1 / 4  Unplug the key", "1 / 4  拔除金鑰"),
        ["Reset.Step.Replug"] = ("2 / 4  Plug the key back in", "2 / 4  重新插入金鑰"),
        ["Reset.Step.Touch"] = ("3 / 4  Touch the key", "3 / 4  觸碰金鑰"),
        ["Reset.Step.Setup"] = ("4 / 4  Writing CYDENIX data", "4 / 4  寫入 CYDENIX 資料"),
        ["Reset.Status.Unplug"] = ("Unplug the key now.", "請現在拔除金鑰。"),
        ["Reset.Status.Replug"] = ("Plug the key back in.", "請重新插入金鑰。"),
        ["Reset.Status.Touch"] = ("Get ready to touch the key…", "準備觸碰金鑰…"),
        ["Reset.Progress.TouchFirst"] = ("Touch the key (first touch).", "請觸碰金鑰（第一次）。"),
        ["Reset.Progress.TouchSecond"] = ("Touch the key again to confirm the reset.", "請再次觸碰金鑰以確認重置。"),
        ["Cydenix.Progress.Touch"] = ("Touch the key so it can be read.", "請觸碰金鑰以讀取資料。"),
        ["Cydenix.Progress.WriteKey"] = ("Writing the key credential…", "正在寫入金鑰憑證…"),
        ["Cydenix.Progress.WriteMarker"] = ("Writing the CYDENIX marker…", "正在寫入 CYDENIX 標記…"),
        ["Reset.Status.Success"] = ("✓ The key was reset.", "✓ 金鑰已還原原廠設定。"),
        ["Reset.Status.Failed"] = ("✗ Reset failed: {0}", "✗ 重置失敗：{0}"),
        ["Reset.Success.Title"] = ("Reset complete", "重置完成"),
        ["Reset.Success.Message"] = ("The key was reset to factory settings.", "金鑰已還原原廠設定。"),
        ["Cydenix.Success.Status"] = ("✓ The key was reset and is a CYDENIX key again.", "✓ 金鑰已重置，並已重新寫入 CYDENIX key 資料。"),
        ["Cydenix.Success.Message"] = ("The key was reset and its CYDENIX data written again.", "金鑰已還原原廠設定，並已重新寫入 CYDENIX key 資料。"),
        ["Reset.Error.Title"] = ("Reset failed", "重置失敗"),
        ["Reset.Error.UnplugTimeout"] = ("The key was not unplugged within 2 minutes.", "2 分鐘內未偵測到拔除金鑰。"),
        ["Reset.Error.ReplugTimeout"] = ("The key was not plugged back in within 2 minutes.", "2 分鐘內未偵測到重新插入金鑰。"),
        ["Reset.Error.TouchTimeout"] = ("The touch confirmation timed out.\nTry again and touch the key within 10 seconds.", "觸碰確認已逾時。\n請於 10 秒內重試並觸碰金鑰。"),
        ["Reset.Error.FailedOrTimedOut"] = ("The reset failed or timed out.", "重置失敗或逾時。"),
        ["Reset.Error.Exception"] = ("Error: {0}", "發生錯誤：{0}"),
        ["Reset.Done.Title"] = ("Result", "結果"),
        ["Reset.Back"] = ("Back", "返回"),
        ["Cydenix.Retry.Title"] = ("Write the CYDENIX data again?", "重新寫入 CYDENIX 資料？"),
        ["Cydenix.Retry.Message"] = ("The key was reset, but writing its CYDENIX data failed. Keep the key plugged in and select Yes to try again. With No, the key is no longer a CYDENIX key.", "已還原原廠設定，但重新寫入 CYDENIX key 資料失敗。請保持金鑰插入並按「是」重試；按「否」則這把金鑰將不再是 CYDENIX key。"),

        ["Cydenix.Error.NoTrustedKeys"] = ("This version has no trusted public keys configured.", "這個版本沒有設定任何信任的公鑰。"),
        ["Cydenix.Error.ResetKeyUnavailable"] = ("This version has no usable reset key.", "這個版本沒有可用的重置私鑰。"),
        ["Cydenix.Error.ReadFailed"] = ("Reading the CYDENIX key data failed. Nothing was changed.", "讀取 CYDENIX key 資料失敗，沒有做任何變更。"),
        ["Cydenix.Error.NoMarker"] = ("This key carries no CYDENIX marker. Nothing was changed.", "無法確認這把金鑰是 CYDENIX key，沒有做任何變更。"),
        ["Cydenix.Error.NotVerified"] = ("The key's CYDENIX marker could not be verified. Nothing was changed.", "無法確認這把金鑰是 CYDENIX key，沒有做任何變更。"),
        ["Cydenix.Error.ResetWindowExpired"] = ("More than 10 seconds passed since the key was plugged in, so no reset was sent.", "已超過插入後 10 秒，沒有送出還原指令。"),
        ["Cydenix.Error.TouchTimeout"] = ("The touch confirmation timed out. Nothing was changed.", "觸碰確認已逾時，沒有做任何變更。"),
        ["Cydenix.Error.Cancelled"] = ("The operation was cancelled.", "操作已取消。"),
        ["Cydenix.Error.ResetFailed"] = ("The factory reset failed. Nothing was changed.", "還原原廠設定失敗，沒有做任何變更。"),
        ["Cydenix.Error.RewriteFailedRetryable"] = ("The key was reset, but writing its CYDENIX data failed. Keep it plugged in and try again.", "已還原原廠設定，但重新寫入 CYDENIX key 資料失敗，請保持金鑰插入後重試。"),
        ["Cydenix.Error.RewriteFailed"] = ("The key was reset, but its CYDENIX data could not be written. Use Rescue a key to restore it.", "已還原原廠設定，但重新寫入 CYDENIX key 資料失敗。請使用「救援金鑰」恢復。"),

        ["Rescue.Title"] = ("Rescue a CYDENIX key", "救援 CYDENIX key"),
        ["Rescue.Intro"] = ("Rescue restores a key that lost its CYDENIX data. It may factory-reset the key, erasing its credentials, and gives you a request code: send it to the maker's support to get a rescue code.", "救援可恢復遺失 CYDENIX 資料的金鑰。過程可能會還原原廠設定並清除金鑰上的憑證，完成後會產生一組請求碼：請寄給原廠客服以取得救援碼。"),
        ["Rescue.Start"] = ("Start", "開始"),
        ["Rescue.WaitInsert"] = ("Plug in the key now (if it is in, unplug it first). Touch it when it blinks.", "請現在插入金鑰（若已插入請先拔除）。金鑰閃爍時請觸碰。"),
        ["Rescue.Working.Reading"] = ("Reading the key…", "正在讀取金鑰…"),
        ["Rescue.Working.Verifying"] = ("Checking the rescue code…", "正在驗證救援碼…"),
        ["Rescue.Progress.Reset"] = ("Touch the key to factory-reset it.", "請觸碰金鑰以還原原廠設定。"),
        ["Rescue.JustReset"] = ("The key was factory-reset; its earlier credentials are gone.", "金鑰已還原原廠設定，原有憑證已清除。"),
        ["Rescue.RequestLabel"] = ("Request code", "請求碼"),
        ["Rescue.CopyRequest"] = ("Copy code", "複製請求碼"),
        ["Rescue.CopyEmail"] = ("Copy e-mail text", "複製郵件內容"),
        ["Rescue.Copied"] = ("✓ Copied", "✓ 已複製"),
        ["Rescue.Email.Template"] = ("Subject: CYDENIX key rescue request\n\nHello,\n\nPlease send me the rescue code for my CYDENIX key.\n\nRequest code: {0}\n\nThank you.", "主旨：CYDENIX key 救援申請\n\n您好：\n\n請提供我的 CYDENIX key 救援碼。\n\n請求碼：{0}\n\n謝謝。"),
        ["Rescue.CodeLabel"] = ("Rescue code", "救援碼"),
        ["Rescue.Submit"] = ("Submit", "送出"),
        ["Rescue.Done"] = ("✓ The key is a CYDENIX key again.", "✓ 金鑰已恢復為 CYDENIX key。"),
        ["Rescue.AlreadyCydenixKey"] = ("This key is already a CYDENIX key; it needs no rescue.", "這把金鑰已是 CYDENIX key，不需要救援。"),
        ["Rescue.TryAgain"] = ("Start again", "重新開始"),
        ["Rescue.Error.InsertTimeout"] = ("No key was plugged in within 2 minutes.", "2 分鐘內未偵測到插入金鑰。"),
        ["Rescue.Error.Exception"] = ("Error: {0}", "發生錯誤：{0}"),
        ["Rescue.Error.CardNotFound"] = ("The key could not be read. Plug it back in and submit the code again.", "無法讀取金鑰，請重新插入後再送出一次。"),
        ["Rescue.Error.NoTrustedKeys"] = ("This version has no trusted public keys configured.", "這個版本沒有設定任何信任的公鑰。"),
        ["Rescue.Error.ReadFailed"] = ("The key could not be read.", "無法讀取金鑰。"),
        ["Rescue.Error.Tampered"] = ("The key's data has been tampered with; it cannot be rescued.", "金鑰資料遭到竄改，無法救援。"),
        ["Rescue.Error.ResetWindowExpired"] = ("More than 10 seconds passed since the key was plugged in, so no reset was sent. Start again.", "已超過插入後 10 秒，沒有送出還原指令。請重新開始。"),
        ["Rescue.Error.TouchTimeout"] = ("The touch confirmation timed out.", "觸碰確認已逾時。"),
        ["Rescue.Error.Cancelled"] = ("The operation was cancelled.", "操作已取消。"),
        ["Rescue.Error.ResetFailed"] = ("The factory reset failed.", "還原原廠設定失敗。"),
        ["Rescue.Error.CreateKeyFailed"] = ("The key was reset, but creating its CYDENIX credential failed.", "已還原原廠設定，但建立 CYDENIX key 憑證失敗。"),
        ["Rescue.Error.InvalidCode"] = ("The rescue code is not valid. Check it and try again.", "救援碼格式錯誤，請檢查後再試。"),
        ["Rescue.Error.CodeIsRequest"] = ("This is the request code; enter the rescue code you received.", "這是請求碼，請輸入收到的救援碼。"),
        ["Rescue.Error.WrongCode"] = ("The rescue code does not match this key. Nothing was changed.", "救援碼與這把金鑰不符，沒有做任何變更。"),
        ["Rescue.Error.NotAwaitingCode"] = ("This key is not waiting for a rescue code.", "這把金鑰不在等待救援碼的狀態。"),
        ["Rescue.Error.WriteFailed"] = ("Writing the CYDENIX marker failed.", "寫入 CYDENIX key 標記失敗。"),
    };

    /// <summary>"en-US" or "zh-TW".</summary>
    public static string Current { get; private set; } = "en-US";

    /// <summary>
    /// Raised only by Toggle, after Current already holds the new language, so handlers can read
    /// texts straight away. Because it is static, it keeps each subscriber reachable until that
    /// subscriber removes its handler; InitializeEnglishInterface does not raise it.
    /// </summary>
    public static event Action? LanguageChanged;

    /// <summary>
    /// Sets the language to English without raising LanguageChanged, so bindings that have already
    /// read a text are not refreshed by this call.
    /// </summary>
    public static void InitializeEnglishInterface() => Current = "en-US";

    /// <summary>
    /// With two languages a toggle simply alternates: en-US becomes zh-TW, and zh-TW becomes en-US.
    /// </summary>
    public static void Toggle()
    {
        Current = Current == "en-US" ? "zh-TW" : "en-US";
        // Invoked after the assignment so handlers see the new language; the null-conditional call
        // makes a toggle with no subscribers a plain state change.
        LanguageChanged?.Invoke();
    }

    /// <summary>
    /// The lookup has two outcomes. A missing key returns the key string itself, so a wrong key
    /// shows up on screen as its own name rather than throwing. A present key gives Zh only when
    /// Current is exactly zh-TW, and En otherwise. Example: Get("Tab.Reset") gives "Reset" while
    /// Current is en-US, and Get("Tab.Missing") gives "Tab.Missing" in either language.
    /// Placeholders come back untouched, so Get("Status.Connected") still contains {0}.
    /// </summary>
    public static string Get(string key) =>
        Texts.TryGetValue(key, out var text) ? (Current == "zh-TW" ? text.Zh : text.En) : key;

    /// <summary>
    /// The text is looked up first and then passed to string.Format, which formats numbers with the
    /// current culture. Example: in en-US, Format("Status.Connected", 2) yields "2 key(s)
    /// connected", and Format("Pin.Validation.TooShort", 4, 2) yields "The PIN needs at least 4
    /// characters (now 2)." Passing fewer arguments than the highest placeholder needs, such as
    /// Format("Pin.Validation.TooShort", 4), throws FormatException. A missing key is formatted as
    /// the key itself, and since that key has no placeholders, the arguments are ignored.
    /// </summary>
    public static string Format(string key, params object[] args) => string.Format(Get(key), args);

    /// <summary>The user text for a native error; empty for Ok.</summary>
    public static string NativeError(FidoNativeError error) => Current == "zh-TW"
        ? FidoErrorMapper.ToUserMessage(error)
        : error switch
        {
            FidoNativeError.Ok => string.Empty,
            FidoNativeError.DeviceDisconnected => "The key could not be reached. Make sure it is plugged in, then try again.",
            FidoNativeError.PinInvalid => "The PIN is incorrect.",
            FidoNativeError.PinBlocked => "The PIN is blocked (too many attempts); the key must be reset before it can be used again.",
            FidoNativeError.PinNotSet => "This key has no PIN yet; set one on the PIN tab first.",
            FidoNativeError.PinRequired => "This operation needs the PIN; enter it first.",
            FidoNativeError.PinAuthBlocked => "PIN checks are blocked for now; replug the key and try again.",
            FidoNativeError.PinAuthInvalid => "The PIN check was not accepted; enter the PIN again and retry.",
            FidoNativeError.PinPolicyViolation => "The new PIN does not meet the key's requirements (length or characters).",
            FidoNativeError.PinTokenExpired => "The PIN session expired; enter the PIN again.",
            FidoNativeError.NotAllowed => "The key refused the operation. A reset must be done within 5 seconds of plugging in, with a touch.",
            FidoNativeError.ActionTimeout => "The touch confirmation timed out.\nTry again and touch the key within 10 seconds.",
            FidoNativeError.Cancelled => "The operation was cancelled.",
            FidoNativeError.Unsupported => "This key does not support this function.",
            FidoNativeError.NoCredentials => "There are no credentials for this relying party.",
            FidoNativeError.NotFound => "The item was not found; it may have been deleted.",
            FidoNativeError.InvalidCredential => "The credential is invalid or damaged.",
            FidoNativeError.KeyStoreFull => "The key's storage is full; delete some credentials first.",
            FidoNativeError.CredentialExcluded => "This credential already exists on the key.",
            FidoNativeError.UvBlocked => "User verification (biometrics) is blocked; contact the key's maker.",
            FidoNativeError.UvInvalid => "User verification (biometrics) failed.",
            FidoNativeError.InternalError => "The key reported an internal error; replug it and try again.",
            _ => "An unknown error occurred; see the technical detail below.",
        };
}
