/*
 * Coordinates the main window around the device selected in DeviceList. A newly selected device
 * stays behind a touch gate until a touch verify succeeds, unless its path was already unlocked
 * this session; once unlocked, the PIN and reset child view models receive it. Events from the
 * child view models refresh the list and reselect a path, keep or revoke unlocks, and push or pop
 * a counter that turns device watching off during device I/O. Each verify must first obtain a
 * DeviceOperationGate lease. A generation counter plus a cancellation source ensures that only the
 * newest verify updates UI state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorroBex.App.Services;
using DorroBex.Core.Services;

namespace DorroBex.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    private readonly IFidoPresenceService _presence;
    private readonly IDialogService _dialog;
    /// <summary>
    /// Shared gate: TryBegin returns a disposable lease, or null while another device operation
    /// holds it, and IsQuitBlocked decides whether closing is refused.
    /// </summary>
    private readonly DeviceOperationGate _gate;

    /// <summary>
    /// Cancels the in-flight touch verify; it is replaced on each new verify and cancelled on
    /// selection change or factory reset.
    /// </summary>
    private CancellationTokenSource? _touchCts;
    /// <summary>
    /// Incremented by each verify start and by factory reset. A verify compares its captured value
    /// after every await, so a stale one neither changes the unlock state nor clears
    /// IsAwaitingTouch in its finally.
    /// </summary>
    private int _touchGeneration;
    /// <summary>
    /// Nesting depth of watch suspensions; watch is off while this is above zero. Example: PIN I/O
    /// pushes (1, off), reset pushes (2), PIN pops (1, still off), reset pops (0, back on).
    /// </summary>
    private int _watchSuspendCount;
    /// <summary>
    /// Paths that passed touch verification, compared case-insensitively; pruned to the connected
    /// paths and cleared when a mutation revokes unlocks.
    /// </summary>
    private readonly HashSet<string> _unlockedPaths = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set by the view so the PIN retry count is only fetched while the PIN tab is showing.
    /// </summary>
    private bool _pinTabSelected;

    [ObservableProperty]
    public partial string AppTitle { get; set; } = "CYDENIX Key Manager";

    [ObservableProperty]
    public partial string StatusMessage { get; set; } = LocalizationService.Get("Status.Ready");

    [ObservableProperty]
    public partial bool IsBusy { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedDevice), nameof(ShowTouchGate))]
    public partial DeviceItemViewModel? SelectedDevice { get; set; }

    /// <summary>
    /// While false with a device selected, ShowTouchGate is true and the retry command is
    /// re-evaluated.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowTouchGate))]
    [NotifyCanExecuteChangedFor(nameof(RetryTouchCommand))]
    public partial bool IsDeviceUnlocked { get; set; }

    [ObservableProperty]
    public partial int SelectedDetailTabIndex { get; set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RetryTouchCommand))]
    public partial bool IsAwaitingTouch { get; set; }

    [ObservableProperty]
    public partial string TouchStatusMessage { get; set; } = LocalizationService.Get("Touch.Prompt");

    [ObservableProperty]
    public partial bool IsCydenixBlocked { get; set; }

    public string AppVersion
    {
        get
        {
            var v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            return v is not null ? $"v{v.Major}.{v.Minor}.{v.Build}" : "v1.0.0";
        }
    }

    public event Action? ShowAboutRequested;

    [RelayCommand]
    private void ShowAbout() => ShowAboutRequested?.Invoke();

    [RelayCommand]
    private void ToggleLanguage()
    {
        LocalizationService.Toggle();
        OnPropertyChanged(nameof(LanguageSwitchLabel));
    }

    [RelayCommand]
    private void ToggleTheme()
    {
        ThemeService.Toggle();
        OnPropertyChanged(nameof(IsDarkTheme));
    }

    /// <summary>
    /// Any culture other than en-US shows "zh-TW".
    /// </summary>
    public string LanguageSwitchLabel =>
        LocalizationService.Current == "en-US" ? "EN" : "zh-TW";

    public bool IsDarkTheme => ThemeService.Current == "Dark";

    public bool HasSelectedDevice => SelectedDevice is not null;

    public bool ShowTouchGate => HasSelectedDevice && !IsDeviceUnlocked;

    public DeviceListViewModel DeviceList { get; }

    public PinManagementViewModel PinManagement { get; }

    public ResetDeviceViewModel ResetDevice { get; }

    public RescueViewModel Rescue { get; }

    public MainViewModel(
        DeviceListViewModel deviceList,
        PinManagementViewModel pinManagement,
        ResetDeviceViewModel resetDevice,
        RescueViewModel rescue,
        IFidoPresenceService presence,
        IDialogService dialog,
        DeviceOperationGate gate)
    {
        DeviceList = deviceList;
        PinManagement = pinManagement;
        ResetDevice = resetDevice;
        Rescue = rescue;
        _presence = presence;
        _dialog = dialog;
        _gate = gate;

        DeviceList.SelectionChanged += OnDeviceSelectionChanged;
        DeviceList.ConnectedPathsChanged += OnConnectedPathsChanged;
        // Busy stays true while either list work or a touch wait is running.
        DeviceList.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(DeviceListViewModel.IsBusy))
            {
                IsBusy = DeviceList.IsBusy || IsAwaitingTouch;
            }
        };

        LocalizationService.LanguageChanged += () =>
        {
            OnPropertyChanged(nameof(LanguageSwitchLabel));
            RefreshBottomStatus();
            SelectedDevice?.NotifyLanguageChanged();
        };

        ThemeService.ThemeChanged += () => OnPropertyChanged(nameof(IsDarkTheme));

        // A PIN change keeps the unlock, since the same key stays selected; only the list is
        // refreshed.
        PinManagement.PinOperationCompleted += () => _ = RefreshDeviceStateAfterMutationAsync(clearUnlock: false);

        ResetDevice.ResetCompleted += path => _ = OnFactoryResetCompletedAsync(path);
        // Losing the marker revokes every unlock, so the reselected device needs a fresh touch.
        ResetDevice.CydenixMarkerLost += path =>
        {
            PinManagement.ForgetPinSet();
            _ = RefreshDeviceStateAfterMutationAsync(clearUnlock: true, restorePathOverride: path);
        };
        ResetDevice.SuspendDeviceWatch += PushWatchSuspend;
        ResetDevice.ResumeDeviceWatch += PopWatchSuspend;

        Rescue.SuspendDeviceWatch += PushWatchSuspend;
        Rescue.ResumeDeviceWatch += PopWatchSuspend;
        Rescue.DeviceChanged += path =>
        {
            PinManagement.ForgetPinSet();
            _ = RefreshDeviceStateAfterMutationAsync(clearUnlock: false, restorePathOverride: path);
        };

        // Each true must be matched by a false, or the suspend counter never returns to zero.
        PinManagement.DeviceIoBusyChanged += busy =>
        {
            if (busy)
            {
                PushWatchSuspend();
            }
            else
            {
                PopWatchSuspend();
            }
        };
    }

    /// <summary>
    /// Returns true when the UI is allowed to close.
    /// If device work is non-interruptible and still running, the close is blocked;
    /// otherwise cooperative cancellation of waiting work is requested.
    /// </summary>
    public bool PrepareToClose()
    {
        // While a non-interruptible operation holds the gate, the user is told and the close is
        // refused.
        if (_gate.IsQuitBlocked)
        {
            _dialog.ShowInfo(
                LocalizationService.Get("Operation.QuitBlocked.Title"),
                LocalizationService.Get("Operation.QuitBlocked.Message"));
            return false;
        }

        // This reaches the touch verify through the callback it registered with its lease,
        // cancelling its token.
        _gate.CancelWaiting();
        return true;
    }

    private void PushWatchSuspend()
    {
        // Only the first push disables watching; nested pushes just count.
        if (Interlocked.Increment(ref _watchSuspendCount) == 1)
        {
            DeviceList.SetWatchEnabled(false);
        }
    }

    private void PopWatchSuspend()
    {
        // Only the pop that brings the count back to zero re-enables watching.
        var remaining = Interlocked.Decrement(ref _watchSuspendCount);
        if (remaining == 0)
        {
            DeviceList.SetWatchEnabled(true);
        }
        else if (remaining < 0)
        {
            // Defensive self-heal: never allow an unbalanced release to leave watch off forever.
            Interlocked.Exchange(ref _watchSuspendCount, 0);
        }
    }

    private async Task RefreshDeviceStateAfterMutationAsync(
        bool clearUnlock,
        string? restorePathOverride = null)
    {
        // Reselect target: explicit override first, then this model's selection, then the list's
        // own selection.
        var restorePath = restorePathOverride ?? SelectedDevice?.Path ?? DeviceList.SelectedDevice?.Path;

        if (clearUnlock)
        {
            _unlockedPaths.Clear();
            ClearUnlockState();
        }

        // The refresh can raise SelectionChanged, which routes the reselected device through
        // OnDeviceSelectionChanged.
        await DeviceList.RefreshAndReselectAsync(restorePath);
    }

    private async Task OnFactoryResetCompletedAsync(string? path)
    {
        // Cancels any pending verify and bumps the generation, so that verify's later checks and
        // finally become no-ops.
        _touchCts?.Cancel();
        _touchCts = null;
        _touchGeneration++;
        IsAwaitingTouch = false;
        TouchStatusMessage = string.Empty;
        IsBusy = DeviceList.IsBusy;

        PinManagement.ForgetPinSet();
        // The reset device counts as unlocked without a new touch. It is added before the refresh,
        // so reselection finds it in _unlockedPaths and starts no verify.
        if (!string.IsNullOrEmpty(path))
        {
            _unlockedPaths.Add(path);
        }

        IsDeviceUnlocked = true;
        await DeviceList.RefreshAndReselectAsync(path);

        // If the list selection did not survive the refresh, the device is looked up by path
        // instead.
        var rebound = DeviceList.SelectedDevice
            ?? (path is null ? null : DeviceList.Devices.FirstOrDefault(
                d => string.Equals(d.Path, path, StringComparison.OrdinalIgnoreCase)));

        if (rebound is not null)
        {
            SelectedDevice = rebound;
            IsDeviceUnlocked = true;
            TouchStatusMessage = string.Empty;
            StatusMessage = LocalizationService.Format("Status.Selected", rebound.DisplayName);
            _unlockedPaths.Add(rebound.Path);
            LoadChildDevices(rebound);
        }

        // Back to the first tab with fresh reset session state. The reset view model then gets the
        // rebound device again, since clearing followed the earlier load.
        SelectedDetailTabIndex = 0;
        ResetDevice.ClearSessionState();
        if (rebound is not null)
        {
            ResetDevice.LoadDevice(rebound);
        }
    }

    private void RefreshBottomStatus()
    {
        StatusMessage = SelectedDevice is null
            ? LocalizationService.Get("Status.Ready")
            : LocalizationService.Format("Status.Selected", SelectedDevice.DisplayName);
    }

    /// <summary>
    /// Unlocks of disconnected devices are dropped, so a replugged key must be touched again.
    /// </summary>
    private void OnConnectedPathsChanged(IReadOnlyList<string> connectedPaths)
    {
        var connected = new HashSet<string>(connectedPaths, StringComparer.OrdinalIgnoreCase);
        _unlockedPaths.RemoveWhere(p => !connected.Contains(p));
    }

    private void OnDeviceSelectionChanged(DeviceItemViewModel? device)
    {
        // Reselecting the same path, e.g. after a refresh, keeps the current detail tab.
        var isSameSelection = device is not null && SelectedDevice is not null &&
                              string.Equals(device.Path, SelectedDevice.Path, StringComparison.OrdinalIgnoreCase);

        SelectedDevice = device;
        // Any pending verify is cancelled even for the same device; a new one starts below only if
        // the path is not unlocked.
        _touchCts?.Cancel();
        _touchCts = null;

        if (!isSameSelection)
        {
            SelectedDetailTabIndex = 0;
        }

        if (device is null)
        {
            ClearUnlockState();
            LoadChildDevices(null);
            StatusMessage = LocalizationService.Get("Status.Ready");
            return;
        }

        StatusMessage = LocalizationService.Format("Status.Selected", device.DisplayName);

        if (_unlockedPaths.Contains(device.Path))
        {
            IsDeviceUnlocked = true;
            LoadChildDevices(device);
            return;
        }

        // Child views get no device until the touch succeeds.
        IsDeviceUnlocked = false;
        TouchStatusMessage = LocalizationService.Get("Touch.Prompt");
        LoadChildDevices(null);
        _ = BeginTouchVerifyAsync(device);
    }

    /// <summary>
    /// Retry is only available for a selected locked device with no verify running; the
    /// NotifyCanExecuteChangedFor attributes keep it current.
    /// </summary>
    private bool CanRetryTouch() => HasSelectedDevice && !IsDeviceUnlocked && !IsAwaitingTouch;

    [RelayCommand(CanExecute = nameof(CanRetryTouch))]
    private void RetryTouch()
    {
        if (SelectedDevice is null) return;
        _ = BeginTouchVerifyAsync(SelectedDevice);
    }

    private async Task BeginTouchVerifyAsync(DeviceItemViewModel device)
    {
        // The generation is claimed before cancelling the previous source, so the older verify
        // sees a mismatch when it resumes.
        var gen = ++_touchGeneration;
        _touchCts?.Cancel();
        var cts = _touchCts = new CancellationTokenSource();
        var ct = cts.Token;
        var targetPath = device.Path;

        // The gate calls this to cancel the verify when waiting work is asked to stop, such as on
        // close.
        var lease = _gate.TryBegin(() => cts.Cancel());
        if (lease is null)
        {
            IsDeviceUnlocked = false;
            TouchStatusMessage = LocalizationService.Get("Operation.Busy.Message");
            // This start already took the generation, so an older verify's finally skips its
            // cleanup; the waiting state is cleared here instead.
            IsAwaitingTouch = false;
            IsBusy = DeviceList.IsBusy;
            RetryTouchCommand.NotifyCanExecuteChanged();
            return;
        }

        // The lease is released on every exit path of the method.
        using var leaseScope = lease;

        IsAwaitingTouch = true;
        IsBusy = true;
        IsCydenixBlocked = false;
        TouchStatusMessage = LocalizationService.Get("Touch.Prompt");
        StatusMessage = LocalizationService.Format("Status.Selected", device.DisplayName);
        // Lite sync mode is on for the verify's duration and is turned off in the finally.
        DeviceList.SetLiteSyncMode(true);

        try
        {
            // 30_000 is the touch wait timeout passed to the presence service.
            var outcome = await _presence.VerifyTouchAsync(targetPath, 30_000, ct);
            if (gen != _touchGeneration || ct.IsCancellationRequested)
            {
                return;
            }

            var result = outcome.Result;

            // A key reported as not the supported kind is blocked instead of unlocked, and the
            // list is refreshed.
            if (outcome.NotCydenixKey)
            {
                IsDeviceUnlocked = false;
                IsCydenixBlocked = true;
                TouchStatusMessage = LocalizationService.Get("Cydenix.Blocked.Message");
                _ = RefreshDeviceStateAfterMutationAsync(clearUnlock: false);
                return;
            }

            if (result.IsSuccess)
            {
                _unlockedPaths.Add(targetPath);
                IsDeviceUnlocked = true;
                TouchStatusMessage = string.Empty;
                StatusMessage = LocalizationService.Format("Status.Selected", device.DisplayName);

                // A cancellation during this pause throws OperationCanceledException, which the
                // catch below swallows silently.
                await Task.Delay(500, ct);
                if (gen != _touchGeneration || ct.IsCancellationRequested)
                {
                    return;
                }

                LoadChildDevices(device);
                return;
            }

            // The list is resynced before the presence checks, so they judge current devices.
            await DeviceList.SyncHotplugLiteAsync();
            if (gen != _touchGeneration || ct.IsCancellationRequested)
            {
                return;
            }

            // Cancellation is silent. Otherwise a key that is no longer present
            // counts as unplugged, which also shows no error dialog and just restores the prompt.
            var intentionalInterrupt = IsTouchInterruptedQuietly(result, targetPath);
            if (!intentionalInterrupt)
            {
                var stillPresent = await DeviceList.IsPathPresentAsync(targetPath, ct);
                intentionalInterrupt = !stillPresent;
            }

            if (intentionalInterrupt)
            {
                IsDeviceUnlocked = false;
                TouchStatusMessage = LocalizationService.Get("Touch.Prompt");
                return;
            }

            // Any other failure is treated as a timeout: status text plus an error dialog.
            IsDeviceUnlocked = false;
            TouchStatusMessage = LocalizationService.Get("Touch.TimeoutStatus");
            StatusMessage = LocalizationService.Format("Status.Selected", device.DisplayName);
            _dialog.ShowError(
                LocalizationService.Get("Touch.TimeoutTitle"),
                LocalizationService.Get("Touch.TimeoutMessage"));
        }
        catch (OperationCanceledException)
        {
            // Selection changed or app/window closing.
        }
        catch (Exception ex)
        {
            // Unexpected errors are shown only for the current, uncancelled verify.
            if (gen == _touchGeneration && !ct.IsCancellationRequested)
            {
                IsDeviceUnlocked = false;
                TouchStatusMessage = LocalizationService.Get("Touch.FailedMessage");
                _dialog.ShowError(LocalizationService.Get("Touch.FailedTitle"), ex.Message);
            }
        }
        finally
        {
            // Lite sync is turned off by every verify, stale or not. The waiting and busy flags
            // are only reset by the current generation.
            DeviceList.SetLiteSyncMode(false);
            if (gen == _touchGeneration)
            {
                IsAwaitingTouch = false;
                IsBusy = DeviceList.IsBusy;
                RetryTouchCommand.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Cancelled is always quiet. DeviceDisconnected or Unsupported are quiet only when the target
    /// path is gone from the list; otherwise they count as real failures.
    /// </summary>
    private bool IsTouchInterruptedQuietly(Core.Results.FidoResult result, string targetPath)
    {
        var fidoInterrupted =
            result.Error == Native.Interop.FidoNativeError.Cancelled;
        if (fidoInterrupted)
        {
            return true;
        }

        var hidInterrupted =
            result.Error == Native.Interop.FidoNativeError.DeviceDisconnected ||
            result.Error == Native.Interop.FidoNativeError.Unsupported;

        return hidInterrupted &&
               !DeviceList.Devices.Any(d => string.Equals(d.Path, targetPath, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns the view to the locked prompt without touching _unlockedPaths.
    /// </summary>
    private void ClearUnlockState()
    {
        IsDeviceUnlocked = false;
        IsCydenixBlocked = false;
        IsAwaitingTouch = false;
        TouchStatusMessage = LocalizationService.Get("Touch.Prompt");
    }

    public void NotifyDetailTabSelection(bool pinTabSelected)
    {
        _pinTabSelected = pinTabSelected;
    }

    /// <summary>
    /// Both child view models receive the device, or null. The PIN retry count is fetched only when
    /// the device is unlocked and the PIN tab is selected.
    /// </summary>
    private void LoadChildDevices(DeviceItemViewModel? device)
    {
        PinManagement.LoadDevice(device);
        ResetDevice.LoadDevice(device);

        if (device is not null && IsDeviceUnlocked && _pinTabSelected)
        {
            PinManagement.EnsureRetryCountLoaded();
        }
    }
}
