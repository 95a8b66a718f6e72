/*
 * Defines a set of named error categories as an enum whose members take implicit values counting
 * up from zero.
 */
namespace DorroBex.Native.Interop
{
    public enum FidoNativeError
    {
        /// <summary>
        /// Ok is 0, so an uninitialized or default FidoNativeError reads as Ok, and inserting
        /// members anywhere shifts the integer values of every later one.
        /// </summary>
        Ok,
        DeviceDisconnected,
        InternalError,
        PinInvalid,
        PinBlocked,
        PinNotSet,
        PinRequired,
        PinAuthBlocked,
        PinAuthInvalid,
        PinPolicyViolation,
        PinTokenExpired,
        NotAllowed,
        ActionTimeout,
        Cancelled,
        Unsupported,
        NoCredentials,
        NotFound,
        InvalidCredential,
        KeyStoreFull,
        CredentialExcluded,
        UvBlocked,
        UvInvalid,
        Unknown
    }
}
