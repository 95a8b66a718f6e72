/*
 * Backs the FIDO PIN page, which either sets a first PIN or changes an existing one on the
 * selected device. LoadDevice copies the device's state into observable properties, and the view
 * pushes each password box's text through the On*PinChanged methods. Those methods re-run
 * validation and the submit command's CanExecute. SubmitPinAsync runs under a DeviceOperationGate
 * lease and calls IFidoPinService. Because the loaded device can change while a call or
 * retry-count query is pending, results are checked against the device path captured when they
 * started.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorroBex.App.Services;
using DorroBex.Core.Results;
using DorroBex.Core.Services;
using DorroBex.Native.Interop;
using DorroBex.Native.Security;

namespace DorroBex.App.ViewModels;

public partial class PinManagementViewModel : ObservableObject
{
    private readonly IFidoPinService _pinService;
    private readonly IDialogService _dialog;
    private readonly DeviceOperationGate _gate;
    /// <summary>
    /// Set when ClearPinInputs is called during a submit; the submit's finally block then performs
    /// the clear once IsBusy is false again.
    /// </summary>
    private bool _clearInputsWhenIdle;
    /// <summary>
    /// Path where a new PIN was just set, so that reloading that same device shows it as having a
    /// PIN even if its item still reports HasPin false.
    /// </summary>
    private string? _pinSetPath;

    /// <summary>
    /// The three PIN buffers are owned here: each is disposed before being replaced, and each
    /// starts as SecurePin.Empty.
    /// </summary>
    private SecurePin _currentPinText = SecurePin.Empty;
    private SecurePin _newPinText = SecurePin.Empty;
    private SecurePin _confirmPinText = SecurePin.Empty;

    /// <summary>当前线程/页面正在操作的设备路径，用于防止异步结果写入错误的设备。</summary>
    private string _devicePath = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSettingNewPin), nameof(IsChangingPin), nameof(IsNotSupportedOrNoDevice))]
    private bool _supportsPin;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsSettingNewPin), nameof(IsChangingPin), nameof(RetryCountDisplayVisible), nameof(SubmitButtonText))]
    private bool _hasPin;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PinLengthHint))]
    private int _minPinLength = 4;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PinLengthHint))]
    private int _maxPinLength = 63;

    /// <summary>
    /// Null means not yet queried, which makes RetryCountText show the querying text instead of a
    /// number.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(RetryCountText), nameof(IsLowRetry), nameof(RetryCountDisplayVisible))]
    private int? _retryCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsNotSupportedOrNoDevice))]
    private bool _hasDevice;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowBusyStatus))]
    private bool _isBusy;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowBusyStatus))]
    private string _busyStatusText = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStatusMessage))]
    private string _statusMessage = "";

    [ObservableProperty]
    private bool _isStatusSuccess;

    [ObservableProperty]
    private string _validationMessage = "";

    [ObservableProperty]
    private bool _hasValidationError;

    public bool HasStatusMessage => !string.IsNullOrEmpty(StatusMessage);
    public bool ShowBusyStatus => IsBusy && !string.IsNullOrEmpty(BusyStatusText);

    public bool IsSettingNewPin => SupportsPin && HasDevice && !HasPin;
    public bool IsChangingPin => SupportsPin && HasDevice && HasPin;
    public bool IsNotSupportedOrNoDevice => !HasDevice || !SupportsPin;
    public bool RetryCountDisplayVisible => HasPin && RetryCount.HasValue;
    /// <summary>
    /// True for 3 or fewer tries left, e.g. 3 → true, 4 → false; false while the count is unknown.
    /// </summary>
    public bool IsLowRetry => RetryCount.HasValue && RetryCount.Value <= 3;

    public string PinLengthHint => LocalizationService.Get("Pin.LengthHint");

    public string SubmitButtonText => IsSettingNewPin ? LocalizationService.Get("Pin.SetTitle") : LocalizationService.Get("Pin.ChangeTitle");

    public string RetryCountText => RetryCount.HasValue
        ? LocalizationService.Format("Pin.RetryCount", RetryCount.Value)
        : LocalizationService.Get("Pin.RetryQuerying");

    public event Action? PasswordClearRequested;
    public event Action? PinOperationCompleted;
    public event Action<bool>? DeviceIoBusyChanged;

    public PinManagementViewModel(IFidoPinService pinService, IDialogService dialog, DeviceOperationGate gate)
    {
        _pinService = pinService;
        _dialog = dialog;
        _gate = gate;
        // The localized computed properties below have no backing field, so they are refreshed by
        // hand when the language changes.
        LocalizationService.LanguageChanged += OnLanguageChanged;
    }

    private void OnLanguageChanged()
    {
        OnPropertyChanged(nameof(PinLengthHint));
        OnPropertyChanged(nameof(SubmitButtonText));
        OnPropertyChanged(nameof(RetryCountText));
    }

    /// <summary>
    /// Called by the view with the raw password text. The current PIN takes no part in Validate, so
    /// only the submit button state is refreshed.
    /// </summary>
    public void OnCurrentPinChanged(string value)
    {
        _currentPinText.Dispose();
        _currentPinText = SecurePin.FromWpfPassword(value);
        SubmitPinCommand.NotifyCanExecuteChanged();
    }

    public void OnNewPinChanged(string value)
    {
        _newPinText.Dispose();
        _newPinText = SecurePin.FromWpfPassword(value);
        Validate();
        SubmitPinCommand.NotifyCanExecuteChanged();
    }

    public void OnConfirmPinChanged(string value)
    {
        _confirmPinText.Dispose();
        _confirmPinText = SecurePin.FromWpfPassword(value);
        Validate();
        SubmitPinCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Clearing while a PIN call runs is deferred rather than disposing the buffers that call was
    /// handed.
    /// </summary>
    public void ClearPinInputs()
    {
        if (IsBusy)
        {
            _clearInputsWhenIdle = true;
            return;
        }
        _clearInputsWhenIdle = false;
        ValidationMessage = "";
        HasValidationError = false;
        _currentPinText.Dispose();
        _currentPinText = SecurePin.Empty;
        _newPinText.Dispose();
        _newPinText = SecurePin.Empty;
        _confirmPinText.Dispose();
        _confirmPinText = SecurePin.Empty;
        // Lets the view blank its password boxes, which do not bind back from these fields.
        PasswordClearRequested?.Invoke();
        SubmitPinCommand.NotifyCanExecuteChanged();
    }

    public void LoadDevice(DeviceItemViewModel? device)
    {
        _devicePath = device?.Path ?? "";
        // The remembered set-PIN path survives only when the same device is reloaded
        // (case-insensitive) and still reports no PIN. Example: set a PIN on A, reload A → HasPin
        // stays true; load B → the memory is dropped.
        if (device == null || device.HasPin || !string.Equals(device.Path, _pinSetPath, StringComparison.OrdinalIgnoreCase))
            _pinSetPath = null;
        HasDevice = device != null;
        SupportsPin = device?.SupportsPin ?? false;
        HasPin = device?.HasPin == true || _pinSetPath != null;
        MinPinLength = device?.MinPinLength ?? 4;
        MaxPinLength = device?.MaxPinLength ?? 63;
        // Resetting to null lets the next EnsureRetryCountLoaded query the new device.
        RetryCount = null;
        StatusMessage = "";
        IsStatusSuccess = false;
        ValidationMessage = "";
        HasValidationError = false;
        // A running PIN call still holds the PINs it was handed; ClearPinInputs defers their clear
        // to its finally block.
        ClearPinInputs();
    }

    public void ForgetPinSet()
    {
        _pinSetPath = null;
    }

    /// <summary>首次展示设置界面时自动查询剩余重试次数（异步，不阻塞 UI）。</summary>
    public void EnsureRetryCountLoaded()
    {
        // Skips the query when there is no PIN, no device, a count already known, or a submit in
        // progress; the task is not awaited and catches its own exceptions.
        if (!HasPin || !HasDevice || RetryCount.HasValue || IsBusy) return;
        _ = LoadRetryCountInternalAsync();
    }

    [RelayCommand]
    private async Task RefreshRetryCountAsync()
    {
        if (string.IsNullOrEmpty(_devicePath) || !HasPin) return;
        await LoadRetryCountInternalAsync();
    }

    private async Task LoadRetryCountInternalAsync()
    {
        // The path is captured before the await so a late reply for a previously loaded device can
        // be recognised and dropped.
        var path = _devicePath;
        if (string.IsNullOrEmpty(path) || !HasPin) return;

        try
        {
            var result = await _pinService.GetRetryCountAsync(path);
            // Discards the result if another device was loaded meanwhile or the PIN state was
            // lost.
            if (!string.Equals(_devicePath, path, StringComparison.OrdinalIgnoreCase) || !HasPin)
                return;
            if (result.IsSuccess)
                RetryCount = result.Value;
        }
        catch
        {
            // 静默失败：剩余次数属于辅助信息，不阻塞主流程
        }
    }

    /// <summary>
    /// Mirrors Validate but also requires a device and, in change mode, a non-empty current PIN;
    /// e.g. min 4, max 63, new "1234" matching confirm → true.
    /// </summary>
    private bool CanSubmitPin()
    {
        if (IsBusy || !SupportsPin || string.IsNullOrEmpty(_devicePath))
            return false;

        // 新 PIN 长度校验
        if (_newPinText.Length < MinPinLength || _newPinText.Length > MaxPinLength)
            return false;

        // 两次输入不一致
        if (!_newPinText.SequenceEqual(_confirmPinText))
            return false;

        // 修改模式下需要当前 PIN
        if (HasPin && _currentPinText.IsEmpty)
            return false;

        return true;
    }

    [RelayCommand(CanExecute = nameof(CanSubmitPin))]
    private async Task SubmitPinAsync()
    {
        // Mode and path are captured before any await, so later LoadDevice calls cannot switch a
        // running call between set and change.
        var isNew = IsSettingNewPin;
        // The device the call is for; another device may be loaded while it runs.
        var path = _devicePath;

        // The lease is disposed at method exit on every path, including the busy, exception and
        // null-result returns.
        using var lease = _gate.TryBegin();
        // A null lease means the gate refused the operation, so the user is told it is busy and
        // nothing is sent to the device.
        if (lease == null)
        {
            _dialog.ShowInfo(LocalizationService.Get("Operation.Busy.Title"), LocalizationService.Get("Operation.Busy.Message"));
            return;
        }

        FidoResult result;

        IsBusy = true;
        BusyStatusText = LocalizationService.Get("Pin.Busy.Processing");
        StatusMessage = "";
        IsStatusSuccess = false;
        // Paired with the false in the finally block, so listeners see exactly one start and one
        // end per submit that got a lease.
        DeviceIoBusyChanged?.Invoke(true);

        try
        {
            if (isNew)
                result = await _pinService.SetPinAsync(_devicePath, _newPinText);
            else
                result = await _pinService.ChangePinAsync(_devicePath, _currentPinText, _newPinText);
        }
        catch (Exception ex)
        {
            // An exception shows only in the status line, without a dialog, and ends the method
            // before any result handling.
            StatusMessage = LocalizationService.Format("Pin.Error.Exception", ex.Message);
            IsStatusSuccess = false;
            return;
        }
        finally
        {
            // IsBusy is reset before the deferred clear, because ClearPinInputs would otherwise
            // just set the flag again.
            IsBusy = false;
            BusyStatusText = "";
            DeviceIoBusyChanged?.Invoke(false);
            SubmitPinCommand.NotifyCanExecuteChanged();
            if (_clearInputsWhenIdle) ClearPinInputs();
        }

        // Guards against the service returning null rather than a result.
        if (result == null) return;

        if (result.IsSuccess)
        {
            StatusMessage = isNew ? LocalizationService.Get("Pin.Status.SetSuccess") : LocalizationService.Get("Pin.Status.ChangeSuccess");
            IsStatusSuccess = true;
            // Only the device the PIN went to is shown with it; a device loaded meanwhile keeps
            // its own state.
            if (string.Equals(_devicePath, path, StringComparison.OrdinalIgnoreCase)) HasPin = true;
            // Remembered even when another device is now loaded, so returning to the device that
            // got the PIN still shows it as set.
            if (isNew) _pinSetPath = path;
            // The buffers are cleared here directly; the IsBusy check in ClearPinInputs would
            // block nothing now.
            _currentPinText.Dispose();
            _currentPinText = SecurePin.Empty;
            _newPinText.Dispose();
            _newPinText = SecurePin.Empty;
            _confirmPinText.Dispose();
            _confirmPinText = SecurePin.Empty;
            PasswordClearRequested?.Invoke();
            ValidationMessage = "";
            HasValidationError = false;
            _dialog.ShowInfo(isNew ? LocalizationService.Get("Pin.Dialog.SetSuccessTitle") : LocalizationService.Get("Pin.Dialog.ChangeSuccessTitle"),
                isNew ? LocalizationService.Get("Pin.Dialog.SetSuccessMessage") : LocalizationService.Get("Pin.Dialog.ChangeSuccessMessage"));
            // Raised only on success, after the dialog call.
            PinOperationCompleted?.Invoke();
        }
        else
        {
            // The user text comes from the error code; any technical detail is handed to the error
            // dialog only when non-empty.
            var title = isNew ? LocalizationService.Get("Pin.Dialog.SetFailedTitle") : LocalizationService.Get("Pin.Dialog.ChangeFailedTitle");
            var userMessage = PinFailureUserMessage(result);
            // 状态栏只展示用户可理解的失败原因，底层状态码由统一错误弹窗展示，避免状态栏/弹窗内容不一致。
            StatusMessage = $"✗ {userMessage}";
            IsStatusSuccess = false;
            _dialog.ShowError(title, userMessage, string.IsNullOrEmpty(result.TechnicalDetail) ? null : result.TechnicalDetail);

            // 失败后重试次数可能发生变化，但不立即查询以免干扰用户阅读失败信息
            if (HasPin && RetryCount.HasValue && RetryCount.Value > 0)
                RetryCount = RetryCount.Value - 1;
        }
    }

    /// <summary>
    /// Checks run in order and the first failure wins; with min 4, a new PIN of length 2 gives the
    /// too-short message with arguments 4 and 2.
    /// </summary>
    private void Validate()
    {
        if (_newPinText.IsEmpty)
        {
            ValidationMessage = "";
            HasValidationError = false;
            return;
        }

        if (_newPinText.Length < MinPinLength)
        {
            ValidationMessage = LocalizationService.Format("Pin.Validation.TooShort", MinPinLength, _newPinText.Length);
            HasValidationError = true;
            return;
        }

        if (_newPinText.Length > MaxPinLength)
        {
            ValidationMessage = LocalizationService.Format("Pin.Validation.TooLong", MaxPinLength, _newPinText.Length);
            HasValidationError = true;
            return;
        }

        // The mismatch message waits until the confirm box has text, so typing the new PIN alone
        // does not show an error.
        if (!_confirmPinText.IsEmpty && !_newPinText.SequenceEqual(_confirmPinText))
        {
            ValidationMessage = LocalizationService.Get("Pin.Validation.Mismatch");
            HasValidationError = true;
            return;
        }

        // Reached only when the new PIN is within range and, if confirmed, matches.
        ValidationMessage = "";
        HasValidationError = false;
    }

    private static string PinFailureUserMessage(FidoResult result)
    {
        // Unlisted errors fall back to the generic text.
        return result.Error switch
        {
            FidoNativeError.PinInvalid => LocalizationService.Get("Pin.Error.Invalid"),
            FidoNativeError.PinBlocked => LocalizationService.Get("Pin.Error.Blocked"),
            FidoNativeError.PinPolicyViolation => LocalizationService.Get("Pin.Error.PolicyViolation"),
            FidoNativeError.ActionTimeout => LocalizationService.Get("Pin.Error.Timeout"),
            _ => LocalizationService.Get("Pin.Error.Generic")
        };
    }
}
