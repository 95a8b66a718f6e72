/*
 * Detail view code-behind; it only loads its XAML and sets no DataContext.
 */
using System.Windows.Controls;

namespace DorroBex.App.Views;

public partial class DeviceDetailView : UserControl
{
    public DeviceDetailView() => InitializeComponent();
}
