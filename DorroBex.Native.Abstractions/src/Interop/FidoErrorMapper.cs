/*
 * Turns a native status code into a category and a user message in two steps. ToNativeError folds
 * the raw code into a FidoNativeError category, and ToUserMessage picks the fixed Traditional
 * Chinese text for that category. Map runs the two in that order and returns both. The message
 * depends only on the category, so codes that share a category get the same text. FIDO_ERR_TX and
 * FIDO_ERR_RX_INVALID_CBOR, for example, both yield the DeviceDisconnected message. Neither switch
 * has a failing case: an unlisted code becomes Unknown, and Unknown gets a generic message, so Map
 * always returns a usable pair.
 */
namespace DorroBex.Native.Interop;

/// <summary>
/// Both methods match named FidoConstants values rather than literals, so the mapping follows
/// whatever values those constants hold. It works together with FidoTimeoutNormalizer, whose
/// outputs are meant to land on the ActionTimeout case here.
/// </summary>
public static class FidoErrorMapper
{
    /// <summary>
    /// Several raw codes share one category; for example libfido2's transport and receive errors
    /// (-1 to -4) all mean the device is disconnected. Codes not listed here map to Unknown.
    /// </summary>
    public static FidoNativeError ToNativeError(int code) => code switch
    {
        FidoConstants.FIDO_OK => FidoNativeError.Ok,
        FidoConstants.FIDO_ERR_TX => FidoNativeError.DeviceDisconnected,
        FidoConstants.FIDO_ERR_RX => FidoNativeError.DeviceDisconnected,
        FidoConstants.FIDO_ERR_RX_NOT_CBOR => FidoNativeError.DeviceDisconnected,
        FidoConstants.FIDO_ERR_RX_INVALID_CBOR => FidoNativeError.DeviceDisconnected,
        FidoConstants.FIDO_ERR_PIN_INVALID => FidoNativeError.PinInvalid,
        FidoConstants.FIDO_ERR_PIN_BLOCKED => FidoNativeError.PinBlocked,
        FidoConstants.FIDO_ERR_PIN_NOT_SET => FidoNativeError.PinNotSet,
        FidoConstants.FIDO_ERR_PIN_REQUIRED => FidoNativeError.PinRequired,
        FidoConstants.FIDO_ERR_PIN_AUTH_BLOCKED => FidoNativeError.PinAuthBlocked,
        FidoConstants.FIDO_ERR_PIN_AUTH_INVALID => FidoNativeError.PinAuthInvalid,
        FidoConstants.FIDO_ERR_PIN_POLICY_VIOLATION => FidoNativeError.PinPolicyViolation,
        FidoConstants.FIDO_ERR_PIN_TOKEN_EXPIRED => FidoNativeError.PinTokenExpired,
        FidoConstants.FIDO_ERR_NOT_ALLOWED => FidoNativeError.NotAllowed,
        FidoConstants.FIDO_ERR_OPERATION_DENIED => FidoNativeError.NotAllowed,
        FidoConstants.FIDO_ERR_ACTION_TIMEOUT => FidoNativeError.ActionTimeout,
        FidoConstants.FIDO_ERR_USER_ACTION_TIMEOUT => FidoNativeError.ActionTimeout,
        FidoConstants.FIDO_ERR_KEEPALIVE_CANCEL => FidoNativeError.Cancelled,
        FidoConstants.FIDO_ERR_UNSUPPORTED_OPTION => FidoNativeError.Unsupported,
        FidoConstants.FIDO_ERR_UNSUPPORTED_ALGORITHM => FidoNativeError.Unsupported,
        FidoConstants.FIDO_ERR_NO_CREDENTIALS => FidoNativeError.NoCredentials,
        FidoConstants.FIDO_ERR_NOTFOUND => FidoNativeError.NotFound,
        FidoConstants.FIDO_ERR_INVALID_CREDENTIAL => FidoNativeError.InvalidCredential,
        FidoConstants.FIDO_ERR_KEY_STORE_FULL => FidoNativeError.KeyStoreFull,
        FidoConstants.FIDO_ERR_CREDENTIAL_EXCLUDED => FidoNativeError.CredentialExcluded,
        FidoConstants.FIDO_ERR_UV_BLOCKED => FidoNativeError.UvBlocked,
        FidoConstants.FIDO_ERR_UV_INVALID => FidoNativeError.UvInvalid,
        FidoConstants.FIDO_ERR_INTERNAL => FidoNativeError.InternalError,
        _ => FidoNativeError.Unknown
    };

    /// <summary>
    /// Ok yields an empty string, so callers can show nothing on success. The ActionTimeout text is
    /// also what normalized codes (-1 to -4, and FIDO_ERR_NOTFOUND on reset) reach.
    /// </summary>
    public static string ToUserMessage(FidoNativeError error) => error switch
    {
        FidoNativeError.Ok => string.Empty,
        FidoNativeError.DeviceDisconnected => "無法與裝置通訊，請確認金鑰已確實插入，然後重試。",
        FidoNativeError.PinInvalid => "PIN 輸入不正確",
        FidoNativeError.PinBlocked => "PIN 已鎖定（嘗試次數過多），裝置需要重置才能繼續使用。",
        FidoNativeError.PinNotSet => "此裝置尚未設定 PIN，請先至「PIN 管理」頁設定。",
        FidoNativeError.PinRequired => "此操作需要 PIN，請先輸入 PIN。",
        FidoNativeError.PinAuthBlocked => "PIN 驗證暫時封鎖，請重新插拔裝置後再試。",
        FidoNativeError.PinAuthInvalid => "PIN 驗證無效，請重新輸入 PIN 後再試。",
        FidoNativeError.PinPolicyViolation => "新 PIN 不符合裝置的複雜度要求（長度或字元限制）。",
        FidoNativeError.PinTokenExpired => "PIN 工作階段已過期，請重新輸入 PIN。",
        FidoNativeError.NotAllowed => "操作被裝置拒絕。若要重置，請在插入後 5 秒內立即執行，並按下實體按鈕。",
        FidoNativeError.ActionTimeout => "觸碰確認已逾時。\n請於 10 秒內重試並觸碰金鑰。",
        FidoNativeError.Cancelled => "操作已取消。",
        FidoNativeError.Unsupported => "此裝置不支援此功能。",
        FidoNativeError.NoCredentials => "此 Relying Party 下沒有任何憑證。",
        FidoNativeError.NotFound => "找不到指定項目，可能已被刪除或不存在。",
        FidoNativeError.InvalidCredential => "憑證無效或已損毀。",
        FidoNativeError.KeyStoreFull => "裝置儲存空間已滿，請先刪除部分憑證。",
        FidoNativeError.CredentialExcluded => "此憑證已存在於裝置，無法重複建立。",
        FidoNativeError.UvBlocked => "使用者驗證（生物辨識）已鎖定，請聯絡裝置製造商。",
        FidoNativeError.UvInvalid => "使用者驗證（生物辨識）失敗。",
        FidoNativeError.InternalError => "裝置回傳內部錯誤，請重新插拔後再試。",
        _ => "發生未知錯誤，請查看下方技術詳情。",
    };

    /// <summary>
    /// Single entry point: a raw status code goes in, and the category plus the user message come
    /// out.
    /// </summary>
    public static (FidoNativeError Error, string UserMessage) Map(int code)
    {
        // The category is resolved first because the message lookup takes only the enum. Tracing
        // Map(FidoConstants.FIDO_ERR_OPERATION_DENIED), it yields NotAllowed, the same category as
        // FIDO_ERR_NOT_ALLOWED. A code matched by no constant yields Unknown.
        var error = ToNativeError(code);
        // The raw code is not part of the returned tuple. A caller that wants to show the
        // technical detail the Unknown message points to must keep the code and format it
        // separately. On success the message is string.Empty, which callers can test to decide
        // whether to show anything.
        return (error, ToUserMessage(error));
    }
}
