/*
 * Two immutable result types, one plain and one carrying a value, that let native FIDO operations
 * report failure as a value. Their constructors are private, so results come only from the Ok and
 * Fail factories. A native error code is turned by FidoErrorMapper.Map into an error value and a
 * user-facing message. An exception becomes FidoNativeError.Unknown, with its message prefixed and
 * its full ToString kept as detail.
 */
using DorroBex.Native;
using DorroBex.Native.Interop;

namespace DorroBex.Core.Results
{
    /// <summary>
    /// 無回傳值的操作結果。
    /// 封裝 FidoNative 可能拋出的例外或 C 錯誤碼。
    /// </summary>
    public sealed class FidoResult
    {
        public bool IsSuccess { get; }
        public FidoNativeError Error { get; }
        public string UserMessage { get; }
        public string? TechnicalDetail { get; }

        /// <summary>
        /// Ok results carry FidoNativeError.Ok, an empty UserMessage and a null TechnicalDetail, so
        /// IsSuccess, not the message, tells outcomes apart.
        /// </summary>
        private FidoResult(bool ok, FidoNativeError err, string msg, string? detail)
        {
            IsSuccess = ok;
            Error = err;
            UserMessage = msg;
            TechnicalDetail = detail;
        }

        /// <summary>成功的快捷方式。</summary>
        public static FidoResult Ok() =>
            new FidoResult(true, FidoNativeError.Ok, string.Empty, null);

        /// <summary>
        /// 從 C 庫錯誤碼建立失敗結果。
        /// 建議呼叫時傳入 C 庫的具體錯誤敘述（如果有的話）。
        /// </summary>
        /// <param name="nativeCode">C 語言庫回傳的錯誤代碼（int）。</param>
        /// <param name="libMessage">可選，由 C 庫 fido_strerr 取得的具體文字。</param>
        public static FidoResult Fail(int nativeCode, string? libMessage = null)
        {
            // Error and UserMessage both come from the mapper. TechnicalDetail prefers the
            // caller's libMessage and falls back to FidoErrorText.GetErrorString only when that is
            // null, so an empty string passed in is kept as is.
            var (err, msg) = FidoErrorMapper.Map(nativeCode);
            return new FidoResult(
                ok: false,
                err: err,
                msg: msg,
                detail: libMessage ?? FidoErrorText.GetErrorString(nativeCode)
            );
        }

        /// <summary>C# 層級的例外（如 P/Invoke 失敗）。</summary>
        public static FidoResult Fail(Exception ex) =>
            new FidoResult(
                ok: false,
                err: FidoNativeError.Unknown,
                msg: "操作發生例外：" + ex.Message,
                detail: ex.ToString()
            );
    }

    /// <summary>
    /// 帶回傳值的操作結果。
    /// </summary>
    public sealed class FidoResult<T>
    {
        public bool IsSuccess { get; }
        /// <summary>
        /// On any failure Value is default(T), meaning null for reference types and zero for value
        /// types, so it only has meaning when IsSuccess is true.
        /// </summary>
        public T? Value { get; }
        public FidoNativeError Error { get; }
        public string UserMessage { get; }
        public string? TechnicalDetail { get; }

        private FidoResult(
            bool ok,
            T? value,
            FidoNativeError err,
            string msg,
            string? detail
        )
        {
            IsSuccess = ok;
            Value = value;
            Error = err;
            UserMessage = msg;
            TechnicalDetail = detail;
        }

        /// <summary>成功並帶回指定的數據。</summary>
        public static FidoResult<T> Ok(T value) =>
            new FidoResult<T>(true, value, FidoNativeError.Ok, string.Empty, null);

        /// <summary>
        /// 從 C 庫錯誤碼建立失敗結果。
        /// </summary>
        /// <param name="nativeCode">C 語言庫回傳的錯誤代碼。</param>
        /// <param name="libMessage">可選，C 庫回報的具體錯誤文字。</param>
        public static FidoResult<T> Fail(int nativeCode, string? libMessage = null)
        {
            // Same mapping as the non-generic Fail, with Value left at default.
            var (err, msg) = FidoErrorMapper.Map(nativeCode);
            return new FidoResult<T>(
                ok: false,
                value: default,
                err: err,
                msg: msg,
                detail: libMessage ?? FidoErrorText.GetErrorString(nativeCode)
            );
        }

        /// <summary>C# 層級的例外（如 P/Invoke 失敗）。</summary>
        public static FidoResult<T> Fail(Exception ex) =>
            new FidoResult<T>(
                ok: false,
                value: default,
                err: FidoNativeError.Unknown,
                msg: "操作發生例外：" + ex.Message,
                detail: ex.ToString()
            );
    }
}
