/*
 * Dialog contract: information, error with optional detail, and an awaitable yes/no confirmation.
 */
namespace DorroBex.App.Services;

public interface IDialogService
{
    void ShowInfo(string title, string message);
    void ShowError(string title, string message, string? detail = null);
    Task<bool> ConfirmAsync(string title, string message);
}
