/*
 * Runs a wizard that turns an inserted Fido card into a cydenix key. StartAsync waits for a newly
 * inserted card, has the rescue service read it and shows a request code. SubmitCodeAsync then
 * sends the user's rescue code for that same card path. Both actions first take the shared
 * DeviceOperationGate and show a busy dialog if it is held, and both suspend device watching until
 * they end. Step holds the wizard state, and every Show* flag and CanClose derive from it.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using DorroBex.App.Services;
using DorroBex.Core.Cydenix;
using DorroBex.Core.Services;

namespace DorroBex.App.ViewModels;

public sealed partial class RescueViewModel : ObservableObject
{
    // 等待插卡的上限；超时按失败处理。
    private static readonly TimeSpan InsertTimeout = TimeSpan.FromMinutes(2);

    private readonly IFidoRescueService _rescue;
    private readonly IDialogService _dialog;
    private readonly DeviceOperationGate _gate;
    /// <summary>
    /// Token source for the current StartAsync run only. Reset and Cancel cancel it, but
    /// SubmitCodeAsync never uses it.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Card path stored by the last StartAsync that got past reading. Until it is set, and again
    /// after Reset, SubmitCodeAsync returns without doing anything.
    /// </summary>
    private string? _path;

    public RescueViewModel(IFidoRescueService rescue, IDialogService dialog, DeviceOperationGate gate)
    {
        _rescue = rescue;
        _dialog = dialog;
        _gate = gate;
    }

    // 向导的动作命令带 CanExecute 不现实（每个命令的可用前提不同，等用户点图标再报「占用中」更糟），
    // 统一在进入动作时取闸，取不到就弹「占用中」并不动界面。
    private void ShowBusy() =>
        _dialog.ShowInfo(LocalizationService.Get("Operation.Busy.Title"), LocalizationService.Get("Operation.Busy.Message"));

    /// <summary>
    /// 救援 tab 切走再回来时见到的是重新载入的新实例，向导必须退回起点：
    /// 留在「正在写入」等状态只会卡住（后台操作在离开时被取消）。
    /// </summary>
    public void Reset()
    {
        _cts?.Cancel();
        _cts = null;
        _path = null;
        Step = RescueStep.Intro;
        // The chained assignment sets each string property to empty, and each one raises its own
        // change notification.
        StatusMessage = RequestCode = RescueCode = CodeError = ErrorDetail = ErrorMessage = string.Empty;
        JustReset = CopiedRequest = false;
    }

    // ---- 步骤（绑定由各 Show* 派生，新增步骤时两处一起加） ----

    [ObservableProperty]
    [NotifyPropertyChangedFor(
        nameof(ShowIntro), nameof(ShowWaitInsert), nameof(ShowWorking),
        nameof(ShowAwaitingCode), nameof(ShowDone), nameof(ShowAlreadyCydenixKey),
        nameof(ShowFailed), nameof(ShowFinished), nameof(CanClose))]
    private RescueStep _step = RescueStep.Intro;

    public bool ShowIntro => Step == RescueStep.Intro;
    public bool ShowWaitInsert => Step == RescueStep.WaitInsert;
    public bool ShowWorking => Step == RescueStep.Working;
    public bool ShowAwaitingCode => Step == RescueStep.AwaitingCode;
    public bool ShowDone => Step == RescueStep.Done;
    public bool ShowAlreadyCydenixKey => Step == RescueStep.AlreadyCydenixKey;
    public bool ShowFailed => Step == RescueStep.Failed;

    // 终态（成功 / 原本就是 cydenix key）共用同一个「关闭」按钮。
    public bool ShowFinished => Step is RescueStep.Done or RescueStep.AlreadyCydenixKey;

    [ObservableProperty] private string _statusMessage = string.Empty;

    // ---- 计算结果 ----

    [ObservableProperty] private string _requestCode = string.Empty;

    /// <summary>上一次写入被确认断电丢失：请让用户重插、重新读取并重新计算请求码。</summary>
    [ObservableProperty] private bool _justReset;

    // ---- 提交向导 ----

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SubmitCodeCommand))]
    private string _rescueCode = string.Empty;

    /// <summary>
    /// Any edit to the code clears the previous validation message, so HasCodeError goes false as
    /// soon as the user types.
    /// </summary>
    partial void OnRescueCodeChanged(string value) => CodeError = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCodeError))]
    private string _codeError = string.Empty;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SubmitCodeCommand))]
    private bool _isSubmitting;

    // ---- 结果卡片 ----

    [ObservableProperty] private string _errorMessage = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasErrorDetail))]
    private string _errorDetail = string.Empty;

    [ObservableProperty] private bool _copiedRequest;

    public bool HasCodeError => !string.IsNullOrEmpty(CodeError);
    public bool HasErrorDetail => !string.IsNullOrEmpty(ErrorDetail);

    /// <summary>写入中 / 提交恢复码中不能关窗：窗口背后的请求还会完成，接着改界面会改到错的设备上。</summary>
    public bool CanClose => Step != RescueStep.Working && !IsSubmitting;

    public event Action? SuspendDeviceWatch;
    public event Action? ResumeDeviceWatch;
    /// <summary>路径给出时：写入成功后该设备本身就是 cydenix key（用来直接定位并切到 Cydenix 子 tab）。</summary>
    public event Action<string?>? DeviceChanged;
    public event Action? CloseRequested;

    [RelayCommand]
    private void Close()
    {
        // The command stays enabled while writing or submitting; it just does nothing in those
        // states.
        if (!CanClose)
        {
            return;
        }

        Reset();
        CloseRequested?.Invoke();
    }

    [RelayCommand]
    private void Cancel()
    {
        // Cancelling during Working is handled by StartAsync's OperationCanceledException branch,
        // which also returns to Intro.
        _cts?.Cancel();
        // WaitInsert 的取消立即退回起点，不等 catch 分支。
        if (Step == RescueStep.WaitInsert)
        {
            Step = RescueStep.Intro;
        }
    }

    [RelayCommand]
    private async Task StartAsync()
    {
        // tab 内操作共用一把闸，等插卡 → 读取这一段占到它结束（见 DeviceOperationGate）。
        using var gate = _gate.TryBegin(Cancel);
        // Null means another tab operation already holds the gate, so the wizard state is left
        // untouched.
        if (gate is null)
        {
            ShowBusy();
            return;
        }

        // The local cts keeps this run's token even if Reset or a later start replaces _cts.
        _cts?.Cancel();
        var cts = _cts = new CancellationTokenSource();

        ErrorMessage = ErrorDetail = CodeError = string.Empty;
        Step = RescueStep.WaitInsert;
        // Paired with ResumeDeviceWatch in finally, which runs on every exit, including the early
        // returns below.
        SuspendDeviceWatch?.Invoke();

        try
        {
            var card = await WaitForInsertAsync(cts.Token);
            // Null only comes back after InsertTimeout passes with no new card.
            if (card is null)
            {
                Fail(LocalizationService.Get("Rescue.Error.InsertTimeout"));
                return;
            }

            // The gate is marked only once a card has been found, so merely waiting for insertion
            // does not set this mark.
            gate.MarkPreventsQuit();
            Step = RescueStep.Working;
            StatusMessage = LocalizationService.Get("Rescue.Working.Reading");
            // The service reports resource keys, not text. Progress<T> runs each callback on the
            // context it was created on, so StatusMessage updates from the UI side.
            var progress = new Progress<string>(key => StatusMessage = LocalizationService.Get(key));

            var outcome = await _rescue.BeginAsync(card, progress, cts.Token);

            if (outcome.Error is { } error)
            {
                if (error == CydenixRescueError.ReadFailed && !outcome.CardModified)
                {
                    // 干净的卡读取失败 = 扫描里那张卡是一个没见过的 Fido 产品：这种设备本来就不可救，
                    // 且这里改不到设备。绝不能给「忽略 / 强制救援」的选项，直接回到起点静默结束引导。
                    Step = RescueStep.Intro;
                    return;
                }

                // The resource key comes from the enum name, e.g. NotAwaitingCode gives
                // "Rescue.Error.NotAwaitingCode", so every error value needs a matching string.
                Fail(
                    LocalizationService.Get($"Rescue.Error.{error}"),
                    string.IsNullOrEmpty(outcome.Detail) ? null : outcome.Detail);
                return;
            }

            // The path is stored before the AlreadyCydenixKey branch, so both outcomes leave _path
            // set.
            _path = card.Path;
            if (outcome.State == CydenixRescueState.AlreadyCydenixKey)
            {
                Step = RescueStep.AlreadyCydenixKey;
                DeviceChanged?.Invoke(card.Path);
                return;
            }

            // A missing request code shows as empty rather than null. JustReset mirrors
            // CardModified from this read.
            RequestCode = outcome.RequestCode ?? string.Empty;
            JustReset = outcome.CardModified;
            RescueCode = string.Empty;
            Step = RescueStep.AwaitingCode;
        }
        catch (OperationCanceledException)
        {
            // 等待插卡或读取中被取消：退回起点。
            if (Step is RescueStep.WaitInsert or RescueStep.Working)
            {
                Step = RescueStep.Intro;
            }
        }
        catch (Exception ex)
        {
            // Any other exception goes to the failure page, with the message in the summary and
            // the full exception text as the detail.
            Fail(LocalizationService.Format("Rescue.Error.Exception", ex.Message), ex.ToString());
        }
        finally
        {
            ResumeDeviceWatch?.Invoke();
        }
    }

    /// <summary>用基线集合做差集，返回新出现的那张卡；已拔掉的从基线里剔除。</summary>
    private async Task<RescueCandidate?> WaitForInsertAsync(CancellationToken ct)
    {
        // Trace: the baseline is {A, B}. B is unplugged, so the intersection shrinks present to
        // {A}. B is plugged back in and is returned as fresh. Paths are compared without regard to
        // case.
        var baseline = await _rescue.GetCandidatesAsync(ct);
        var present = baseline.Select(c => c.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var sw = Stopwatch.StartNew();
        while (sw.Elapsed < InsertTimeout)
        {
            // The first comparison happens 250 ms after the baseline. The timeout is only checked
            // at the top of the loop, so the last poll can start just before two minutes.
            await Task.Delay(250, ct);
            var current = await _rescue.GetCandidatesAsync(ct);
            var fresh = current.FirstOrDefault(c => !present.Contains(c.Path));
            if (fresh is not null)
            {
                return fresh;
            }
            present.IntersectWith(current.Select(c => c.Path));
        }
        return null;
    }

    [RelayCommand]
    private async Task CopyRequestAsync()
    {
        if (TrySetClipboard(RequestCode))
        {
            await FlashCopiedAsync();
        }
    }

    [RelayCommand]
    private async Task CopyEmailAsync()
    {
        if (TrySetClipboard(LocalizationService.Format("Rescue.Email.Template", RequestCode)))
        {
            await FlashCopiedAsync();
        }
    }

    // 「已复制」是本地动作的回执，短暂变一下按钮文案就够。
    private async Task FlashCopiedAsync()
    {
        CopiedRequest = true;
        await Task.Delay(2000);
        CopiedRequest = false;
    }

    private static bool TrySetClipboard(string text)
    {
        try
        {
            // SetText throws COMException when the clipboard cannot be opened. Returning false
            // skips the "copied" flash.
            System.Windows.Clipboard.SetText(text);
            return true;
        }
        catch (COMException)
        {
            return false;
        }
    }

    /// <summary>
    /// Whitespace-only input keeps the command disabled. A running submission also disables it,
    /// because IsSubmitting notifies this command.
    /// </summary>
    private bool CanSubmitCode() => !IsSubmitting && !string.IsNullOrWhiteSpace(RescueCode);

    [RelayCommand(CanExecute = nameof(CanSubmitCode))]
    private async Task SubmitCodeAsync()
    {
        if (_path is null)
        {
            return;
        }

        // 同 StartAsync 的取闸形态：holder 没有取消前置动作（提交中不再开放取消）。
        using var gate = _gate.TryBegin();
        if (gate is null)
        {
            ShowBusy();
            return;
        }

        // Unlike StartAsync, the gate is marked at once, because submission works on a card that
        // has already been found.
        gate.MarkPreventsQuit();
        IsSubmitting = true;
        // IsSubmitting does not list CanClose among its notified properties, so the change is
        // raised by hand here and again in finally.
        OnPropertyChanged(nameof(CanClose));
        CodeError = string.Empty;
        StatusMessage = LocalizationService.Get("Rescue.Working.Verifying");
        SuspendDeviceWatch?.Invoke();

        try
        {
            var progress = new Progress<string>(key => StatusMessage = LocalizationService.Get(key));
            // No cancellation token is passed, so once sent, the submission runs to completion.
            var outcome = await _rescue.CompleteAsync(_path, RescueCode, progress);

            if (outcome.Error is null)
            {
                // On success, DeviceChanged gets the card path, which marks this device as now
                // being a cydenix key.
                Step = RescueStep.Done;
                DeviceChanged?.Invoke(_path);
                return;
            }

            switch (outcome.Error)
            {
                // Code problems keep the wizard on AwaitingCode, with an inline message built from
                // the error name; Step is not changed.
                case CydenixRescueError.InvalidCode
                    or CydenixRescueError.WrongCode
                    or CydenixRescueError.CodeIsRequest:
                    CodeError = LocalizationService.Get($"Rescue.Error.{outcome.Error}");
                    break;

                // The when clause covers both errors. If the card was modified, they fall
                // through to the failure page.
                case CydenixRescueError.ReadFailed
                    or CydenixRescueError.NotAwaitingCode
                    when !outcome.CardModified:
                    // 卡未被改动：提示重插后再提交一次。
                    CodeError = LocalizationService.Get("Rescue.Error.CardNotFound");
                    break;

                default:
                    // 其余错误（含卡已被修改的情况）直接进入失败页。
                    Fail(
                        LocalizationService.Get($"Rescue.Error.{outcome.Error}"),
                        string.IsNullOrEmpty(outcome.Detail) ? null : outcome.Detail);
                    break;
            }
        }
        catch (Exception ex)
        {
            Fail(LocalizationService.Format("Rescue.Error.Exception", ex.Message), ex.ToString());
        }
        finally
        {
            StatusMessage = string.Empty;
            IsSubmitting = false;
            OnPropertyChanged(nameof(CanClose));
            ResumeDeviceWatch?.Invoke();
        }
    }

    /// <summary>
    /// A null detail becomes empty, so HasErrorDetail is false and no detail area is shown.
    /// </summary>
    private void Fail(string message, string? detail = null)
    {
        ErrorMessage = message;
        ErrorDetail = detail ?? string.Empty;
        Step = RescueStep.Failed;
    }
}
