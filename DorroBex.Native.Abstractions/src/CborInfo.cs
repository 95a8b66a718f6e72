using DorroBex.Native.Interop;

namespace DorroBex.Native;

/// <summary>Authenticator metadata parsed from CTAP2 getInfo response.</summary>
public sealed record CborInfo(
    int MaxPinLength,
    int MinPinLength,
    long RkRemaining,
    string CtapVersion = "CTAP2",
    ulong UvModality = 0,
    bool OptionBioEnroll = false,
    bool OptionUv = false)
{
    /// <summary>
    /// Biometric flags stay off here, so IndicatesBiometrics is false.
    /// </summary>
    public static readonly CborInfo Default = new(63, 4, -1, "CTAP2");

    /// <summary>
    /// Any masked bit set counts; modality 0 gives false.
    /// </summary>
    public bool HasBiometricModality => (UvModality & FidoConstants.FIDO_UV_MODE_BIOMETRIC) != 0;

    /// <summary>True if the authenticator reported any FIDO-side biometric capability.</summary>
    public bool IndicatesBiometrics => OptionBioEnroll || OptionUv || HasBiometricModality;
}
