using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorroBex.App.Services;

namespace DorroBex.App.ViewModels;

/// <summary>
/// The ⋮ menu's update row.
/// Idle → Checking → {UpToDate, Available, CheckFailed}; Available → Downloading →
/// {Downloaded, DownloadFailed}. Transient result states revert after a delay (a failed
/// check to Idle, a failed download to Available); Downloaded holds (the file stays).
/// States drive what the row shows and which button it is; <see cref="UpdateService"/>
/// does the network work.
/// </summary>
public partial class UpdateViewModel : ObservableObject
{
    private static readonly TimeSpan UpToDateDisplay = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan FailedDisplay = TimeSpan.FromSeconds(4);
    private UpdateInfo? _info;
    private string? _downloadedPath;

    /// <summary>The pending one-shot auto-revert, cancelled when a new action starts.</summary>
    private CancellationTokenSource? _revertCts;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowCheckButton), nameof(IsIdle), nameof(IsChecking),
        nameof(IsUpToDate), nameof(IsCheckFailed), nameof(IsAvailable), nameof(IsDownloading),
        nameof(IsDownloadFailed), nameof(IsDownloaded))]
    [NotifyCanExecuteChangedFor(nameof(CheckCommand), nameof(DownloadCommand))]
    private UpdateState _state = UpdateState.Idle;

    [ObservableProperty] private string _latestVersion = "";
    [ObservableProperty] private double _downloadPercent;

    /// <summary>Check-for-updates is shown while idle or checking.</summary>
    public bool ShowCheckButton => State is UpdateState.Idle or UpdateState.Checking;

    public bool IsIdle => State == UpdateState.Idle;
    public bool IsChecking => State == UpdateState.Checking;
    public bool IsUpToDate => State == UpdateState.UpToDate;
    public bool IsCheckFailed => State == UpdateState.CheckFailed;
    public bool IsAvailable => State == UpdateState.Available;
    public bool IsDownloading => State == UpdateState.Downloading;
    public bool IsDownloadFailed => State == UpdateState.DownloadFailed;
    public bool IsDownloaded => State == UpdateState.Downloaded;

    private bool CanCheck() => State == UpdateState.Idle;

    [RelayCommand(CanExecute = nameof(CanCheck))]
    private async Task CheckAsync()
    {
        // A revert still pending from an earlier result must not land on top of the new Checking
        // state.
        CancelRevert();
        State = UpdateState.Checking;
        try
        {
            // The check has no cancel path. A null result means no newer release exists.
            _info = await UpdateService.CheckAsync(CancellationToken.None);
            if (_info is null)
            {
                State = UpdateState.UpToDate;
                RevertAfter(UpToDateDisplay, UpdateState.Idle);
            }
            else
            {
                // Normalises the tag to one lowercase prefix, so "1.4", "v1.4" and "V1.4" all show
                // as "v1.4".
                LatestVersion = "v" + _info.Version.TrimStart('v', 'V');
                State = UpdateState.Available;
            }
        }
        catch
        {
            State = UpdateState.CheckFailed;
            RevertAfter(FailedDisplay, UpdateState.Idle);
        }
    }

    private bool CanDownload() => State == UpdateState.Available && _info is not null;

    [RelayCommand(CanExecute = nameof(CanDownload))]
    private async Task DownloadAsync()
    {
        // Repeats the CanDownload condition so that executing the command directly cannot run
        // without release info.
        if (_info is null) return;
        CancelRevert();
        // Reset before entering Downloading so a retry after a failure doesn't start the bar at
        // the previous attempt's value.
        DownloadPercent = 0;
        State = UpdateState.Downloading;
        // Reports arrive as a fraction, so 0.456 becomes 46. Progress<T> posts them to the context
        // captured when it was constructed.
        Progress<double> progress = new(p => DownloadPercent = Math.Round(p * 100));
        try
        {
            _downloadedPath = await UpdateService.DownloadAsync(_info, progress, CancellationToken.None);
            State = UpdateState.Downloaded;
            UpdateService.RevealInExplorer(_downloadedPath);
        }
        catch
        {
            State = UpdateState.DownloadFailed;
            // This reverts to Available rather than Idle because _info is kept, so a retry needs
            // no new check.
            RevertAfter(FailedDisplay, UpdateState.Available);
        }
    }

    /// <summary>Downloaded holds — reveals the downloaded installer again on request.</summary>
    [RelayCommand]
    private void ShowDownloaded()
    {
        if (_downloadedPath is not null) UpdateService.RevealInExplorer(_downloadedPath);
    }

    /// <summary>Switch a transient result state to <paramref name="to"/> after a delay — but
    /// only if no newer action has cancelled or replaced this revert meanwhile.</summary>
    private void RevertAfter(TimeSpan delay, UpdateState to)
    {
        CancellationTokenSource cts = new();
        _revertCts = cts;
        // Fire-and-forget: the task catches its own cancellation.
        _ = RevertCoreAsync(delay, to, cts);
    }

    private async Task RevertCoreAsync(TimeSpan delay, UpdateState to, CancellationTokenSource cts)
    {
        try
        {
            await Task.Delay(delay, cts.Token);
            // A revert replaced by a later RevertAfter without being cancelled still finishes its
            // delay, so only the latest one may change State.
            if (ReferenceEquals(_revertCts, cts)) State = to;
        }
        catch (OperationCanceledException) { /* superseded by a newer action */ }
    }

    private void CancelRevert()
    {
        _revertCts?.Cancel();
        _revertCts = null;
    }
}
