using DorroBex.Native.Diagnostics;

namespace DorroBex.Core.Cydenix;

public static class CydenixErrorDetail
{
    /// <summary>
    /// The technical detail under a failure: the name alone when the code is 0, else the name,
    /// " — " and the formatted status, e.g. "ReadFailed — 0x31 (49) CTAP2_ERR_PIN_INVALID".
    /// </summary>
    public static string Format(string errorName, int nativeCode) =>
        nativeCode == 0 ? errorName : $"{errorName} — {CtapStatusNames.Format(nativeCode)}";
}
