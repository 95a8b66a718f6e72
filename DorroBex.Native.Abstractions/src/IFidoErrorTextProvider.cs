using DorroBex.Native.Interop;

namespace DorroBex.Native
{
    /// <summary>
    /// Provides human-readable status and error strings for libfido2.
    /// </summary>
    public interface IFidoErrorTextProvider
    {
        /// <summary>
        /// Code is a raw status from FidoConstants, negative values included.
        /// </summary>
        string GetErrorString(int code);
    }
}
