using System.Windows.Controls;
using DorroBex.App.ViewModels;

namespace DorroBex.App.Views;

/// <summary>
/// PasswordBox.Password cannot be bound, so each box hands its text to the view model on change
/// and is cleared when the view model asks.
/// </summary>
public partial class PinManagementView : UserControl
{
    public PinManagementView(PinManagementViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        CurrentPin.PasswordChanged += (_, _) => vm.OnCurrentPinChanged(CurrentPin.Password);
        NewPin.PasswordChanged += (_, _) => vm.OnNewPinChanged(NewPin.Password);
        ConfirmPin.PasswordChanged += (_, _) => vm.OnConfirmPinChanged(ConfirmPin.Password);
        vm.PasswordClearRequested += () =>
        {
            CurrentPin.Clear();
            NewPin.Clear();
            ConfirmPin.Clear();
        };
    }
}
