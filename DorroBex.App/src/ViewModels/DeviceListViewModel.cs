/*
 * Keeps an observable list of connected FIDO devices in step with the device service, driven by a
 * manual refresh command, explicit refresh-and-reselect calls and a DispatcherTimer that polls
 * device paths. A full enumeration rebuilds the list and the selection. The lite sync diffs a
 * manifest list against the current items in place and marks a full refresh as pending whenever it
 * adds an item. Watch suspension, lite mode and app activity flags decide which path a tick takes,
 * and an epoch counter lets a tick drop results that arrive after a suspend. Selection changes
 * reach SelectionChanged unless made silently, and each list rebuild reports the current paths
 * through ConnectedPathsChanged.
 */
using System.Collections.ObjectModel;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorroBex.App.Services;
using DorroBex.Core.Services;

namespace DorroBex.App.ViewModels;

public sealed partial class DeviceListViewModel : ObservableObject
{
    private static readonly TimeSpan NormalWatchInterval = TimeSpan.FromSeconds(3);
    /// <summary>
    /// SetLiteSyncMode switches the timer between this interval and NormalWatchInterval.
    /// </summary>
    private static readonly TimeSpan LiteWatchInterval = TimeSpan.FromSeconds(1);

    private readonly IFidoDeviceService _deviceService;
    private readonly IDialogService _dialog;
    private readonly DispatcherTimer _watchTimer;
    /// <summary>
    /// Separates "never scanned" from "scanned, nothing found" in status text; both full and lite
    /// syncs set it.
    /// </summary>
    private bool _hasEnumerated;
    /// <summary>
    /// Every SetWatchEnabled call bumps this; a tick reads it before awaiting and discards its
    /// result if it changed meanwhile.
    /// </summary>
    private int _watchSuspendEpoch;
    private bool _watchSuspended;
    private bool _liteSyncOnly;
    /// <summary>
    /// Set when a lite sync adds items built from manifest data, so a full enumeration is owed once
    /// lite mode is off and the app is active.
    /// </summary>
    private bool _pendingFullRefreshAfterLite;
    private bool _appActive = true;

    public ObservableCollection<DeviceItemViewModel> Devices { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedDevice))]
    private DeviceItemViewModel? _selectedDevice;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowEmptyHint))]
    [NotifyCanExecuteChangedFor(nameof(RefreshCommand))]
    private bool _isBusy;

    [ObservableProperty]
    private string _statusText = LocalizationService.Get("Status.NotScanned");

    public bool HasSelectedDevice => SelectedDevice != null;
    public bool ShowEmptyHint => !IsBusy && Devices.Count == 0;

    public event Action<DeviceItemViewModel?>? SelectionChanged;
    public event Action<IReadOnlyList<string>>? ConnectedPathsChanged;

    public DeviceListViewModel(IFidoDeviceService deviceService, IDialogService dialog)
    {
        _deviceService = deviceService;
        _dialog = dialog;
        // Polling starts at construction; with an empty list the first tick that sees any
        // connected path counts as drift and runs a full enumeration.
        _watchTimer = new DispatcherTimer { Interval = NormalWatchInterval };
        _watchTimer.Tick += OnWatchTimerTick;
        _watchTimer.Start();
        LocalizationService.LanguageChanged += OnLanguageChanged;
    }

    private void OnLanguageChanged()
    {
        // Status is rebuilt from current state rather than re-translated, because the text itself
        // is not stored as a key.
        if (IsBusy)
            StatusText = LocalizationService.Get("Status.Scanning");
        else if (Devices.Count > 0)
            StatusText = BuildConnectedStatus();
        else
            StatusText = LocalizationService.Get(_hasEnumerated ? "Status.NoDevices" : "Status.NotScanned");

        foreach (var d in Devices)
            d.NotifyLanguageChanged();
    }

    private string BuildConnectedStatus()
        => LocalizationService.Format("Status.Connected", Devices.Count);

    private async void OnWatchTimerTick(object? sender, EventArgs e)
    {
        // A manual or restore scan in progress owns the list, so a tick skips rather than racing
        // it.
        if (IsBusy || _watchSuspended)
            return;

        // Captured before the await so the result can be compared against the list as it was when
        // polling began.
        var epoch = _watchSuspendEpoch;
        var currentPaths = Devices.Select(d => d.Path)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        IReadOnlyList<string> connectedPaths;
        try
        {
            connectedPaths = await _deviceService.GetDevicePathsAsync(CancellationToken.None);
        }
        catch
        {
            // A failed path query is ignored; the next tick retries.
            return;
        }

        // Re-checked after the await because a suspend or a scan may have started while the query
        // ran.
        if (epoch != _watchSuspendEpoch || IsBusy || _watchSuspended)
            return;

        var connectedSet = new HashSet<string>(connectedPaths, StringComparer.OrdinalIgnoreCase);
        // Case-insensitive set equality, so order and letter case never count as drift; e.g. a
        // list of {A, B} against connected {b, a} gives no drift.
        var listDrift = !currentPaths.SetEquals(connectedSet);

        // In lite mode or while inactive, only drift leads to work, and only the cheap lite sync;
        // a pending full refresh waits for TryRunPendingFullRefresh or a later active tick.
        if (_liteSyncOnly || !_appActive)
        {
            if (listDrift)
                await ApplyHotplugLiteSyncAsync();
            return;
        }

        // With no drift a tick still runs a full enumeration if a lite sync left one owed.
        if (!listDrift && !_pendingFullRefreshAfterLite)
            return;

        _pendingFullRefreshAfterLite = false;
        var restorePath = SelectedDevice?.Path;
        // Background form: no auto-select, silent reselection of the previous device, and no error
        // dialog on failure.
        await DoEnumerateAsync(CancellationToken.None, autoSelectSingle: false, restorePath, notifyOnRestore: false);
    }

    public void SetWatchEnabled(bool enabled)
    {
        // Bumped on enable too, so a tick begun before a disable/enable pair still discards its
        // result.
        Interlocked.Increment(ref _watchSuspendEpoch);
        _watchSuspended = !enabled;

        if (enabled)
        {
            if (!_watchTimer.IsEnabled)
                _watchTimer.Start();
        }
        else
        {
            _watchTimer.Stop();
        }

        // CanRefresh reads _watchSuspended, so the command state must be re-evaluated.
        RefreshCommand.NotifyCanExecuteChanged();
    }

    public void SetLiteSyncMode(bool enabled)
    {
        _liteSyncOnly = enabled;
        _watchTimer.Interval = enabled ? LiteWatchInterval : NormalWatchInterval;

        if (enabled)
        {
            if (!_watchSuspended && !_watchTimer.IsEnabled)
                _watchTimer.Start();
        }
        else
        {
            // Leaving lite mode is one of the points where an owed full refresh can run.
            TryRunPendingFullRefresh();
        }

        RefreshCommand.NotifyCanExecuteChanged();
    }

    public void SetAppActive(bool active)
    {
        _appActive = active;
        if (active)
            TryRunPendingFullRefresh();
    }

    private void TryRunPendingFullRefresh()
    {
        // Runs only when every gate is open; otherwise the flag stays set for the next caller or
        // active tick.
        if (!_pendingFullRefreshAfterLite || _liteSyncOnly || !_appActive || _watchSuspended || IsBusy)
            return;

        _pendingFullRefreshAfterLite = false;
        var restorePath = SelectedDevice?.Path;
        // Not awaited because the callers are synchronous; DoEnumerateAsync catches its own
        // failures.
        _ = DoEnumerateAsync(CancellationToken.None, autoSelectSingle: false, restorePath, notifyOnRestore: false);
    }

    public async Task<bool> IsPathPresentAsync(string? path, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(path))
            return false;

        try
        {
            var paths = await _deviceService.GetDevicePathsAsync(ct);
            return paths.Any(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            // When the live query fails, the answer falls back to the current list and may be
            // stale.
            return Devices.Any(d => string.Equals(d.Path, path, StringComparison.OrdinalIgnoreCase));
        }
    }

    public Task SyncHotplugLiteAsync() => ApplyHotplugLiteSyncAsync();

    private async Task ApplyHotplugLiteSyncAsync()
    {
        IReadOnlyList<Core.Models.FidoDeviceInfo> manifestDevices;
        try
        {
            // Manifest data is fetched instead of a full enumeration, keeping the sync cheap
            // enough for lite polling.
            manifestDevices = await _deviceService.GetManifestDevicesAsync(CancellationToken.None, false);
        }
        catch
        {
            return;
        }

        // Re-checked after the await so a suspend or a full scan that began meanwhile keeps
        // control of the list.
        if (_watchSuspended || IsBusy)
            return;

        var byPath = new Dictionary<string, Core.Models.FidoDeviceInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (var dev in manifestDevices)
            byPath[dev.Path] = dev;

        var selectedPath = SelectedDevice?.Path;
        var selectionRemoved = selectedPath != null && !byPath.ContainsKey(selectedPath);

        // Walks backward so RemoveAt never shifts an index not yet visited; each removed item is
        // detached first.
        for (var i = Devices.Count - 1; i >= 0; i--)
        {
            if (!byPath.ContainsKey(Devices[i].Path))
            {
                Devices[i].Detach();
                Devices.RemoveAt(i);
            }
        }

        var currentPaths = Devices.Select(d => d.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only new paths are added; items already listed keep their existing FidoDeviceInfo.
        foreach (var dev in manifestDevices)
        {
            if (!currentPaths.Contains(dev.Path))
            {
                Devices.Add(new DeviceItemViewModel(dev));
                _pendingFullRefreshAfterLite = true;
            }
        }

        StatusText = Devices.Count == 0
            ? LocalizationService.Get("Status.NoDevices")
            : BuildConnectedStatus();
        OnPropertyChanged(nameof(ShowEmptyHint));
        ConnectedPathsChanged?.Invoke(Devices.Select(d => d.Path).ToList());

        // A vanished selection is cleared with notification; a surviving one is re-asserted
        // silently so listeners see no change.
        if (selectionRemoved)
            SelectDevice(null);
        else if (selectedPath != null)
        {
            var selected = Devices.FirstOrDefault(d =>
                string.Equals(d.Path, selectedPath, StringComparison.OrdinalIgnoreCase));
            if (selected != null && selected != SelectedDevice)
                SelectDeviceSilent(selected);
            else if (selected != null)
                selected.IsSelected = true;
        }

        _hasEnumerated = true;
    }

    /// <summary>
    /// Manual refresh is blocked in lite mode and while watching is suspended, besides during a
    /// scan.
    /// </summary>
    private bool CanRefresh() => !IsBusy && !_watchSuspended && !_liteSyncOnly;

    [RelayCommand(CanExecute = nameof(CanRefresh))]
    private Task RefreshAsync(CancellationToken ct) =>
        DoEnumerateAsync(ct, autoSelectSingle: true, restorePath: null, notifyOnRestore: false);

    /// <summary>
    /// Reselection here raises SelectionChanged, unlike the background refreshes.
    /// </summary>
    public Task RefreshAndReselectAsync(string? restorePath, CancellationToken ct = default) =>
        DoEnumerateAsync(ct, autoSelectSingle: false, restorePath, notifyOnRestore: true);

    private async Task DoEnumerateAsync(
        CancellationToken ct,
        bool autoSelectSingle,
        string? restorePath,
        bool notifyOnRestore)
    {
        // In lite mode a background restore becomes a lite sync; user-facing calls still enumerate
        // fully.
        if (_liteSyncOnly && restorePath != null && !notifyOnRestore)
        {
            await ApplyHotplugLiteSyncAsync();
            return;
        }

        IsBusy = true;
        StatusText = LocalizationService.Get("Status.Scanning");
        OnPropertyChanged(nameof(ShowEmptyHint));

        try
        {
            var enumerated = await _deviceService.EnumerateDevicesAsync(ct);

            // If lite mode began during enumeration, the result is dropped and only the status
            // text is restored.
            if (_liteSyncOnly && restorePath != null && !notifyOnRestore)
            {
                StatusText = Devices.Count == 0
                    ? LocalizationService.Get(_hasEnumerated ? "Status.NoDevices" : "Status.NotScanned")
                    : BuildConnectedStatus();
                return;
            }

            // If the device to restore is missing from the enumeration but still listed among
            // connected paths, the list is left as it is, so the selection does not drop; e.g.
            // path P absent from enumerated but present in paths returns with the old items.
            if (restorePath != null && !notifyOnRestore &&
                !enumerated.Any(d => string.Equals(d.Path, restorePath, StringComparison.OrdinalIgnoreCase)))
            {
                var paths = await _deviceService.GetDevicePathsAsync(ct);
                if (paths.Any(p => string.Equals(p, restorePath, StringComparison.OrdinalIgnoreCase)))
                {
                    StatusText = Devices.Count == 0
                        ? LocalizationService.Get(_hasEnumerated ? "Status.NoDevices" : "Status.NotScanned")
                        : BuildConnectedStatus();
                    return;
                }
            }

            // Old items are detached before clearing so their language subscriptions end.
            foreach (var d in Devices)
                d.Detach();
            Devices.Clear();
            OnPropertyChanged(nameof(ShowEmptyHint));
            // When a restore follows, clearing silently keeps listeners from seeing a transient
            // null selection.
            if (restorePath == null)
                SelectDevice(null);
            else
                ClearSelectionSilent();

            foreach (var info in enumerated)
                Devices.Add(new DeviceItemViewModel(info));

            StatusText = Devices.Count == 0
                ? LocalizationService.Get("Status.NoDevices")
                : BuildConnectedStatus();

            ConnectedPathsChanged?.Invoke(Devices.Select(d => d.Path).ToList());

            // A restore target that is gone produces a notified null selection so listeners drop
            // it.
            if (restorePath != null)
            {
                var restored = Devices.FirstOrDefault(d =>
                    string.Equals(d.Path, restorePath, StringComparison.OrdinalIgnoreCase));
                if (restored != null)
                {
                    if (notifyOnRestore)
                        SelectDevice(restored);
                    else
                        SelectDeviceSilent(restored);
                }
                else
                {
                    SelectDevice(null);
                }
            }
            else if (autoSelectSingle && Devices.Count == 1)
            {
                // e.g. a manual refresh that finds exactly one device selects it; two or more
                // leave nothing selected.
                SelectDevice(Devices[0]);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation can only come from the awaited service calls, which run before the list
            // is cleared, so the existing items remain.
            StatusText = LocalizationService.Get("Status.ScanCancelled");
            ConnectedPathsChanged?.Invoke(Devices.Select(d => d.Path).ToList());
            if (restorePath != null && SelectedDevice == null)
                SelectDevice(null);
        }
        catch (Exception ex)
        {
            StatusText = LocalizationService.Get("Status.ScanFailed");
            ConnectedPathsChanged?.Invoke(Devices.Select(d => d.Path).ToList());
            // Only a scan the user or a refresh asked for reports the failure; a background poll
            // (no auto-select, no notify) just waits for the next tick.
            if (autoSelectSingle || notifyOnRestore)
                _dialog.ShowError(LocalizationService.Get("Devices.ScanFailedTitle"), LocalizationService.Get("Devices.ScanFailedMessage"), ex.Message);

            // Reselects from whatever items remain after the failure.
            if (restorePath != null)
            {
                var restored = Devices.FirstOrDefault(d =>
                    string.Equals(d.Path, restorePath, StringComparison.OrdinalIgnoreCase));
                if (restored != null)
                {
                    if (notifyOnRestore)
                        SelectDevice(restored);
                    else
                        SelectDeviceSilent(restored);
                }
                else if (SelectedDevice == null)
                {
                    SelectDevice(null);
                }
            }
        }
        finally
        {
            // Also runs on the early returns, so a scan always ends with IsBusy false and
            // _hasEnumerated set.
            _hasEnumerated = true;
            IsBusy = false;
            OnPropertyChanged(nameof(ShowEmptyHint));
        }
    }

    [RelayCommand]
    private void SelectDevice(DeviceItemViewModel? item)
    {
        if (SelectedDevice != null)
            SelectedDevice.IsSelected = false;

        SelectedDevice = item;

        if (SelectedDevice != null)
            SelectedDevice.IsSelected = true;

        // Raised even when the new item equals the old one.
        SelectionChanged?.Invoke(SelectedDevice);
    }

    /// <summary>
    /// Property change for SelectedDevice is still raised by the generated setter, but
    /// SelectionChanged is not.
    /// </summary>
    private void ClearSelectionSilent()
    {
        if (SelectedDevice != null)
            SelectedDevice.IsSelected = false;
        SelectedDevice = null;
    }

    private void SelectDeviceSilent(DeviceItemViewModel item)
    {
        if (SelectedDevice != null)
            SelectedDevice.IsSelected = false;
        SelectedDevice = item;
        // Marks the item directly, since item is non-null here.
        item.IsSelected = true;
    }

}
