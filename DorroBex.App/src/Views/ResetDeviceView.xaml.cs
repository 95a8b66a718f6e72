/*
 * Reset view that receives its view model through the constructor and binds to it.
 */
using System.Windows.Controls;
using DorroBex.App.ViewModels;

namespace DorroBex.App.Views;

public partial class ResetDeviceView : UserControl
{
    public ResetDeviceView(ResetDeviceViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;
    }
}
