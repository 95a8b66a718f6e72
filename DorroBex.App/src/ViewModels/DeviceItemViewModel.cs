/*
 * Wraps one FidoDeviceInfo for display in a device list, passing its identity and capability
 * fields through as read-only properties and deriving a PIN status label, a color string and an
 * optional warning from them. The constructor subscribes to the static
 * LocalizationService.LanguageChanged event, so each instance stays reachable from that event
 * until Detach is called. On a language switch only the two localized properties raise
 * PropertyChanged. IsSelected is the only mutable state, and the owning list sets it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using DorroBex.App.Services;
using DorroBex.Core.Models;

namespace DorroBex.App.ViewModels;

public sealed partial class DeviceItemViewModel : ObservableObject
{
    private const int YubiKeyVendorId = 0x1050;

    /// <summary>
    /// The generated IsSelected property raises change notification; DeviceListViewModel's
    /// selection methods set it, so the item never changes it itself.
    /// </summary>
    [ObservableProperty]
    private bool _isSelected;

    public FidoDeviceInfo Device { get; }

    public DeviceItemViewModel(FidoDeviceInfo device)
    {
        Device = device;
        LocalizationService.LanguageChanged += OnLanguageChanged;
    }

    public string DisplayName => Device.DisplayName;

    public string Manufacturer => Device.Manufacturer;

    public string Path => Device.Path;

    public bool IsFido2 => Device.IsFido2;

    public bool SupportsCredman => Device.Capabilities.SupportsCredman;

    public bool HasPin => Device.Capabilities.HasPin;

    public bool SupportsPin => Device.Capabilities.SupportsPin;

    public bool SupportsBiometrics => Device.Capabilities.SupportsBiometrics;

    public int MinPinLength => Device.Capabilities.MinPinLength;

    public int MaxPinLength => Device.Capabilities.MaxPinLength;

    /// <summary>
    /// True when any of the three names contains either mark, ignoring case and skipping null or
    /// empty names; e.g. a DisplayName without the mark and a Manufacturer of "galmetro labs" still
    /// gives true.
    /// </summary>
    public bool IsEvnoVikProduct => HasEvnoVikMark(DisplayName)
        || HasEvnoVikMark(Manufacturer)
        || HasEvnoVikMark(Device.ProductName);

    public bool SupportsU2f => true;

    public bool IsYubiKey => Device.VendorId == YubiKeyVendorId
        || Device.DisplayName.Contains("YubiKey", StringComparison.OrdinalIgnoreCase);

    public string DeviceIcon => "🔑";

    public string PinStatusLabel
    {
        get
        {
            // Order matters: an unsupported PIN wins over a missing one, so SupportsPin false
            // yields "Pin.Unsupported" whatever HasPin says.
            if (!SupportsPin)
                return LocalizationService.Get("Pin.Unsupported");
            if (!HasPin)
                return LocalizationService.Get("Pin.NotConfigured");
            return LocalizationService.Get("Pin.Configured");
        }
    }

    public string PinStatusColor
    {
        // Uses the same check order as PinStatusLabel so the label and its color always describe
        // the same state.
        get
        {
            if (!SupportsPin)
                return "#9E9E9E";
            if (!HasPin)
                return "#E65100";
            return "#1F8A65";
        }
    }

    public string? WarningText
    {
        get
        {
            if (!IsFido2)
                return LocalizationService.Get("Devices.U2fWarning");
            return null;
        }
    }

    /// <summary>
    /// Whether this is null depends only on IsFido2, so a language change does not need to raise
    /// HasWarning.
    /// </summary>
    public bool HasWarning => WarningText != null;

    public void NotifyLanguageChanged() => OnLanguageChanged();

    /// <summary>Ends the language subscription once the list drops this item, so it can be collected.</summary>
    public void Detach() => LocalizationService.LanguageChanged -= OnLanguageChanged;

    private void OnLanguageChanged()
    {
        // Only these two properties read localized text, so they are the only ones refreshed.
        OnPropertyChanged(nameof(PinStatusLabel));
        OnPropertyChanged(nameof(WarningText));
    }

    internal static bool HasEvnoVikMark(string? s)
        => !string.IsNullOrEmpty(s)
            && (s.Contains("EvnoVik", StringComparison.OrdinalIgnoreCase)
            || s.Contains("Galmetro", StringComparison.OrdinalIgnoreCase));
}
