using System.Windows;
using DorroBex.App.ViewModels;

namespace DorroBex.App.Views;

/// <summary>
/// The rescue wizard. It starts from its first step each time it is shown, cannot close while
/// CanClose is false, and a close ends any wait for a key.
/// </summary>
public partial class RescueWindow : Window
{
    public RescueWindow(RescueViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
        vm.Reset();
        vm.CloseRequested += Close;
        Closing += (_, e) =>
        {
            if (!vm.CanClose) e.Cancel = true;
            else vm.Reset();
        };
        Closed += (_, _) => vm.CloseRequested -= Close;
    }
}
