/*
 * Implements the dialog contract with blocking WPF message boxes: an information box, an error box
 * that appends an optional detail, and a Yes/No question whose answer is wrapped in a completed
 * task.
 */
using System.Windows;

namespace DorroBex.App.Services;

/// <summary>Plain message boxes; a detail, when given, follows the message after a blank line.</summary>
public sealed class DialogService : IDialogService
{
    public void ShowInfo(string title, string message) =>
        MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information);

    public void ShowError(string title, string message, string? detail = null) =>
        MessageBox.Show(string.IsNullOrEmpty(detail) ? message : $"{message}\n\n{detail}",
            title, MessageBoxButton.OK, MessageBoxImage.Error);

    /// <summary>
    /// The box blocks the calling thread until it is answered, so the returned task is already
    /// complete and true only for Yes.
    /// </summary>
    public Task<bool> ConfirmAsync(string title, string message) =>
        Task.FromResult(MessageBox.Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question)
            == MessageBoxResult.Yes);
}
