using System.Diagnostics;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorroBex.App.Services;
using DorroBex.Core.Models;
using DorroBex.Core.Cydenix;
using DorroBex.Core.Services;

namespace DorroBex.App.ViewModels;

/// <summary>
/// VM for the fixed Cydenix factory-reset flow: warning → unplug → replug → double touch →
/// optional key fill → done. No device picker — runs at the context device.
/// </summary>
public sealed partial class ResetDeviceViewModel : ObservableObject
{
    private readonly IFidoResetService _resetService;
    private readonly IFidoDeviceService _deviceService;
    private readonly IDialogService _dialog;
    private readonly DeviceOperationGate _gate;

    private string _devicePath = string.Empty;

    private short _targetVendorId;
    private short _targetProductId;

    private CancellationTokenSource? _guidedCts;
    private CancellationTokenSource? _checkCts;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanStartReset), nameof(ShowKeyBlocked), nameof(ShowKeyChecking))]
    private CydenixKeyCheck? _keyCheck;

    [ObservableProperty] private string _keyCheckMessage = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowNotSelected), nameof(ShowResetContent), nameof(ShowKeyChecking))]
    private bool _hasDevice;

    [ObservableProperty] private bool _isYubiKey;

    [ObservableProperty] private string _deviceName = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(ShowWarning), nameof(ShowDone),
        nameof(ShowGuidedUnplug), nameof(ShowGuidedReplug), nameof(ShowGuidedTouch), nameof(ShowGuidedSetup))]
    private int _currentStep;

    [ObservableProperty] private bool _isBusy;

    [ObservableProperty] private string _statusMessage = string.Empty;

    [ObservableProperty] private bool _isResetSuccess;

    /// <summary>
    /// Technical detail of a failed reset. Shown under the result message on the warning and done steps.
    /// </summary>
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(HasResultDetail))] private string _resultDetail = string.Empty;

    /// <summary>True while a device is targeted and its Cydenix key check has not produced a result yet.</summary>
    public bool ShowKeyChecking => HasDevice && KeyCheck == null;

    /// <summary>
    /// While KeyCheck is null the page is neither blocked nor startable. That is the "checking"
    /// state.
    /// </summary>
    public bool ShowKeyBlocked => KeyCheck is CydenixKeyCheck.NotCydenixKey or CydenixKeyCheck.ResetUnavailable;

    /// <summary>
    /// Unknown still allows a reset. A check that threw, for example because the device vanished,
    /// yields Unknown.
    /// </summary>
    public bool CanStartReset => KeyCheck is CydenixKeyCheck.Verified or CydenixKeyCheck.NotRequired or CydenixKeyCheck.Unknown;

    /// <summary>Shows the technical-detail line only when there is one to show.</summary>
    public bool HasResultDetail => !string.IsNullOrEmpty(ResultDetail);
    public bool ShowNotSelected => !HasDevice;
    public bool ShowResetContent => HasDevice;

    /// <summary>The warning step of the reset content — CurrentStep 0.</summary>
    public bool ShowWarning => CurrentStep == 0;
    /// <summary>
    /// Step numbers: 0 warning, 2 done, 10–13 the guided unplug, replug, touch and key-write steps.
    /// LoadDevice and the progress handler test these exact values.
    /// </summary>
    public bool ShowDone => CurrentStep == 2;
    public bool ShowGuidedUnplug => CurrentStep == 10;
    public bool ShowGuidedReplug => CurrentStep == 11;
    public bool ShowGuidedTouch => CurrentStep == 12;
    public bool ShowGuidedSetup => CurrentStep == 13;

    /// <summary>Raised (path) after a successful reset.</summary>
    public event Action<string>? ResetCompleted;

    /// <summary>Raised (path) when the reset completed its CTAP wipe (irreversible) but the Cydenix marker
    /// could not be written back.</summary>
    public event Action<string>? CydenixMarkerLost;

    public event Action? SuspendDeviceWatch;
    public event Action? ResumeDeviceWatch;

    public ResetDeviceViewModel(
        IFidoResetService resetService,
        IFidoDeviceService deviceService,
        IDialogService dialog,
        DeviceOperationGate gate)
    {
        _resetService = resetService;
        _deviceService = deviceService;
        _dialog = dialog;
        _gate = gate;
    }

    /// <summary>
    /// Targets this workspace at <paramref name="device"/> — the context device, or null when none is
    /// connected. A guided flow in progress is not disturbed when the device disappears or stays the
    /// same; a different device cancels it.
    /// </summary>
    public void LoadDevice(DeviceItemViewModel? device)
    {
        var path = device?.Path ?? string.Empty;

        var samePath = string.Equals(_devicePath, path, StringComparison.OrdinalIgnoreCase);

        if (IsBusy)
        {
            if (CurrentStep is 10 or 11 or 12 or 13)
            {
                // During steps 10–13 the flow itself makes the device vanish and reappear, so a
                // null device or the same path must not restart the page. Only a different device
                // cancels the running flow.
                if (device is null || samePath)
                    return;

                _guidedCts?.Cancel();
                // IsBusy is cleared here so the new device starts idle. The cancelled flow's
                // finally block also clears it.
                IsBusy = false;
            }
        }

        _devicePath = path;
        // With no device, VID and PID are 0 and the path is empty. RunKeyCheckAsync then returns
        // without checking.
        _targetVendorId = device?.Device.VendorId ?? 0;
        _targetProductId = device?.Device.ProductId ?? 0;
        HasDevice = device is not null;
        IsYubiKey = device?.IsYubiKey ?? false;
        DeviceName = device?.DisplayName ?? string.Empty;
        ResetToWarning();
        _ = RunKeyCheckAsync();
    }

    /// <summary>Checks the target's Cydenix key off the UI thread. A stale result (the target changed
    /// while the bounded I/O ran) is discarded — the newer check already ran or is running.</summary>
    private async Task RunKeyCheckAsync()
    {
        // Cancels the previous check first so that only one check result can be applied.
        _checkCts?.Cancel();
        KeyCheck = null;
        KeyCheckMessage = string.Empty;

        if (string.IsNullOrEmpty(_devicePath))
            return;

        var cts = _checkCts = new CancellationTokenSource();
        var path = _devicePath;

        CydenixKeyCheck result;
        try
        {
            result = await _resetService.CheckCydenixKeyAsync(path, cts.Token);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception)
        {
            // Device vanished mid-check — the result is unknown.
            result = CydenixKeyCheck.Unknown;
        }

        // A result is dropped if a newer check cancelled this one or the target path changed while
        // it ran, so an older answer never overwrites a newer check's state.
        if (cts.IsCancellationRequested || !string.Equals(path, _devicePath, StringComparison.OrdinalIgnoreCase))
            return;

        KeyCheck = result;
        KeyCheckMessage = result switch
        {
            CydenixKeyCheck.NotCydenixKey => LocalizationService.Get("Cydenix.Check.NotCydenixKey"),
            CydenixKeyCheck.ResetUnavailable => LocalizationService.Get("Cydenix.Check.ResetUnavailable"),
            _ => string.Empty
        };
    }

    /// <summary>Cancels any in-flight guided flow and returns to the idle warning. Called when the user
    /// leaves the Reset page — the device is not being inserted/touched while they are elsewhere.</summary>
    public void ClearSessionState()
    {
        // The token is dropped after cancelling so a later Cancel call does not touch a finished
        // source.
        _guidedCts?.Cancel();
        _guidedCts = null;
        IsBusy = false;

        ResetToWarning();
    }

    [RelayCommand]
    private void BackToWarning() => CancelGuidedInternal();

    [RelayCommand]
    private void ResetToWarning()
    {
        StatusMessage = string.Empty;
        ResultDetail = string.Empty;
        IsResetSuccess = false;
        CurrentStep = 0;
    }

    [RelayCommand]
    private void CancelGuidedReset() => CancelGuidedInternal();

    private void CancelGuidedInternal()
    {
        _guidedCts?.Cancel();
        SoftReturnToWarning();
        IsBusy = false;
    }

    [RelayCommand]
    private async Task StartGuidedResetAsync()
    {
        // Refuses to start without a target, while another flow runs, or before the key check
        // allows a reset.
        if (string.IsNullOrEmpty(_devicePath) || IsBusy || !CanStartReset)
            return;

        // CancelGuidedInternal is handed to the gate so the gate can stop this flow. A null lease
        // means another device operation holds the gate.
        using var lease = _gate.TryBegin(CancelGuidedInternal, false);
        if (lease is null)
        {
            _dialog.ShowInfo(LocalizationService.Get("Operation.Busy.Title"), LocalizationService.Get("Operation.Busy.Message"));
            return;
        }

        // A pending key check, if any, is superseded here — the flow's own identity waits look for
        // this device again after each unplug/replug.
        _checkCts?.Cancel();

        // Cancels any earlier token before replacing it, so an older flow cannot keep waiting on a
        // stale one.
        _guidedCts?.Cancel();
        _guidedCts = new CancellationTokenSource();
        var ct = _guidedCts.Token;

        IsBusy = true;
        StatusMessage = LocalizationService.Get("Reset.Status.Unplug");
        CurrentStep = 10;

        // The target is captured now because LoadDevice may change the fields while the waits run.
        var lockedPath = _devicePath;
        var lockedVid = _targetVendorId;
        var lockedPid = _targetProductId;

        // Device watching stays suspended for the whole flow. The finally block always resumes it,
        // including after early returns and exceptions.
        SuspendDeviceWatch?.Invoke();

        try
        {
            // Polls every 350 ms for up to 2 minutes, which is about 343 polls before the unplug
            // counts as timed out.
            var removed = await WaitForTargetRemovedAsync(lockedPath, TimeSpan.FromMinutes(2), ct);

            if (ct.IsCancellationRequested)
            {
                SoftReturnToWarning();
                return;
            }

            if (!removed)
            {
                var timeoutMessage = LocalizationService.Get("Reset.Error.UnplugTimeout");
                FailGuided(timeoutMessage);
                _dialog.ShowError(LocalizationService.Get("Reset.Error.Title"), timeoutMessage);
                return;
            }

            // Taken after the unplug, so every path listed here belongs to some other device. A
            // path missing from this set that matches the locked VID/PID is then taken to be the
            // replugged key.
            var baseline = (await _deviceService.GetDeviceIdentitiesAsync(ct))
                .Select(i => i.Path)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            CurrentStep = 11;
            StatusMessage = LocalizationService.Get("Reset.Status.Replug");

            // Polls every 250 ms for up to 2 minutes, about 480 polls. A null or empty result
            // means timeout.
            var newPath = await WaitForTargetInsertedAsync(lockedPath, lockedVid, lockedPid, baseline, TimeSpan.FromMinutes(2), ct);

            if (ct.IsCancellationRequested)
            {
                SoftReturnToWarning();
                return;
            }

            if (string.IsNullOrEmpty(newPath))
            {
                var replugMessage = LocalizationService.Get("Reset.Error.ReplugTimeout");
                FailGuided(replugMessage);
                _dialog.ShowError(LocalizationService.Get("Reset.Error.Title"), replugMessage);
                return;
            }

            // The replugged key may come back under a new path. Later events, retries and
            // LoadDevice's same-path test use this new value.
            _devicePath = newPath;

            // Past the replug the reset is irreversible in practice, so the lease now prevents quitting.
            lease.MarkPreventsQuit();

            CurrentStep = 12;
            StatusMessage = LocalizationService.Get("Reset.Status.Touch");

            var progress = new Progress<string>(key =>
            {
                StatusMessage = LocalizationService.Get(key);
                // Once the key write starts, show its own step.
                if (key.StartsWith("Cydenix.Progress.Write", StringComparison.Ordinal) && CurrentStep == 12)
                    CurrentStep = 13;
            });

            var outcome = await _resetService.ResetDeviceDoubleTouchAsync(_devicePath, progress, ct);

            // The rewrite retry: a recoverable re-write failure is
            // offered for retry. Declining leaves the device without the marker.
            while (outcome.PendingRetry is { } pending)
            {
                if (!await _dialog.ConfirmAsync(
                        LocalizationService.Get("Cydenix.Retry.Title"),
                        LocalizationService.Get("Cydenix.Retry.Message")))
                {
                    // Declining records a modified card with no marker. The Cydenix-error branch
                    // below then raises CydenixMarkerLost.
                    pending.Dispose();
                    outcome = new ResetOutcome(outcome.Result, CydenixResetError.RewriteFailed,
                        markerRewritten: false, cardModified: true, pendingRetry: null);
                    break;
                }

                CurrentStep = 13;
                StatusMessage = LocalizationService.Get("Cydenix.Progress.WriteKey");
                // The retry ignores ct, so leaving the flow does not abort a marker write the user
                // has just confirmed.
                outcome = await pending.RetryAsync(progress, CancellationToken.None);
            }

            var result = outcome.Result;

            // Mapped before the success path: a completed wipe that failed only on the marker still
            // reports success from the CTAP result; the Cydenix error takes priority.
            if (outcome.CydenixError is { } cydenixError)
            {
                ShowCydenixFailure(cydenixError, result.TechnicalDetail);

                // Post-wipe marker loss: the flow already ended as failed (CurrentStep 2).
                if (outcome.CardModified && !outcome.MarkerRewritten)
                    CydenixMarkerLost?.Invoke(_devicePath);

                return;
            }

            // A cancellation only returns to the warning while the card is untouched. Once it has
            // been modified, the real result is shown instead.
            if (ct.IsCancellationRequested && !outcome.CardModified)
            {
                SoftReturnToWarning();
                return;
            }

            // A native cancel is treated the same as a user cancel, not as a failure.
            if (result.Error == Native.Interop.FidoNativeError.Cancelled)
            {
                SoftReturnToWarning();
                return;
            }

            IsResetSuccess = result.IsSuccess;

            if (result.IsSuccess)
            {
                StatusMessage = LocalizationService.Get(
                    outcome.MarkerRewritten ? "Cydenix.Success.Status" : "Reset.Status.Success");
                ResultDetail = string.Empty;
                _dialog.ShowInfo(
                    LocalizationService.Get("Reset.Success.Title"),
                    LocalizationService.Get(
                        outcome.MarkerRewritten ? "Cydenix.Success.Message" : "Reset.Success.Message"));

                // Raised with the replugged path, which may differ from the path the flow started
                // with.
                ResetCompleted?.Invoke(_devicePath);
            }
            else
            {
                var message = result.Error == Native.Interop.FidoNativeError.ActionTimeout
                    ? LocalizationService.Get("Reset.Error.TouchTimeout")
                    : LocalizationService.NativeError(result.Error);

                // Falls back to a generic message when the native error has no text.
                if (string.IsNullOrWhiteSpace(message))
                    message = LocalizationService.Get("Reset.Error.FailedOrTimedOut");

                StatusMessage = LocalizationService.Format("Reset.Status.Failed", message);

                // A touch timeout always gets this fixed detail string instead of the native
                // detail.
                ResultDetail = result.Error == Native.Interop.FidoNativeError.ActionTimeout
                    ? "FIDO_ERR_ACTION_TIMEOUT"
                    : result.TechnicalDetail ?? string.Empty;

                CurrentStep = 2;

                _dialog.ShowError(
                    LocalizationService.Get("Reset.Error.Title"),
                    LocalizationService.Format("Reset.Status.Failed", message),
                    ResultDetail);
            }
        }
        catch (OperationCanceledException)
        {
            SoftReturnToWarning();
        }
        catch (Exception ex)
        {
            // The full exception text goes into ResultDetail. The dialog shows only the message.
            FailGuided(LocalizationService.Format("Reset.Error.Exception", ex.Message), ex.ToString());

            _dialog.ShowError(
                LocalizationService.Get("Reset.Error.Title"),
                LocalizationService.Format("Reset.Error.Exception", ex.Message));
        }
        finally
        {
            IsBusy = false;
            ResumeDeviceWatch?.Invoke();
        }
    }

    /// <summary>Terminal guided-flow failure carrying the CTAP technical detail — Done step.</summary>
    private void ShowCydenixFailure(CydenixResetError error, string? detail)
    {
        // The key is built from the enum name, for example "Cydenix.Error.RewriteFailed",
        // so every CydenixResetError value needs a matching entry.
        var message = LocalizationService.Get($"Cydenix.Error.{error}");

        IsResetSuccess = false;
        StatusMessage = message;
        ResultDetail = detail ?? string.Empty;
        CurrentStep = 2;

        _dialog.ShowError(LocalizationService.Get("Reset.Error.Title"), message, ResultDetail);
    }

    /// <summary>Returns to the warning step after a cancelled or never-started flow and checks the key
    /// once more.</summary>
    private void SoftReturnToWarning()
    {
        StatusMessage = string.Empty;
        ResultDetail = string.Empty;
        IsResetSuccess = false;
        CurrentStep = 0;
        _ = RunKeyCheckAsync();
    }

    /// <summary>Terminal guided-flow failure — Done step.</summary>
    private void FailGuided(string message, string? detail = null)
    {
        IsResetSuccess = false;
        StatusMessage = message;
        ResultDetail = detail ?? string.Empty;
        CurrentStep = 2;
    }

    private async Task<bool> WaitForTargetRemovedAsync(string lockedPath, TimeSpan timeout, CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();

        while (sw.Elapsed < timeout)
        {
            ct.ThrowIfCancellationRequested();

            var paths = await _deviceService.GetDevicePathsAsync(ct);

            if (!paths.Any(p => string.Equals(p, lockedPath, StringComparison.OrdinalIgnoreCase)))
                return true;

            await Task.Delay(350, ct);
        }

        return false;
    }

    private async Task<string?> WaitForTargetInsertedAsync(
        string lockedPath,
        short lockedVid,
        short lockedPid,
        IReadOnlySet<string> baselineOtherPaths,
        TimeSpan timeout,
        CancellationToken ct)
    {
        var sw = Stopwatch.StartNew();

        while (sw.Elapsed < timeout)
        {
            ct.ThrowIfCancellationRequested();

            var identities = await _deviceService.GetDeviceIdentitiesAsync(ct);
            var exact = identities.FirstOrDefault(i =>
                string.Equals(i.Path, lockedPath, StringComparison.OrdinalIgnoreCase));

            // A miss leaves Path empty rather than a null entry, so the path is tested instead of
            // the entry.
            if (!string.IsNullOrEmpty(exact.Path))
                return exact.Path;

            foreach (var id in identities)
            {
                if (baselineOtherPaths.Contains(id.Path))
                    continue;

                // The first new path with the locked VID/PID is accepted. Paths in the baseline
                // are skipped even if their IDs match.
                if (id.VendorId == lockedVid && id.ProductId == lockedPid)
                    return id.Path;
            }

            await Task.Delay(250, ct);
        }

        return null;
    }
}
