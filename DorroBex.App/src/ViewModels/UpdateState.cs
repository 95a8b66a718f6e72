namespace DorroBex.App.ViewModels;

/// <summary>The ⋮ menu update row's states; see UpdateViewModel for the transitions.</summary>
public enum UpdateState { Idle, Checking, UpToDate, CheckFailed, Available, Downloading, DownloadFailed, Downloaded }
