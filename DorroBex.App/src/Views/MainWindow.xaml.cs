/*
 * Main window that receives its view model and child views through the constructor, places each
 * view in its host or tab, and forwards window events to the view model. Loading refreshes the
 * device list, activation state is passed to the device list, and closing is cancelled while
 * PrepareToClose returns false.
 */
using System.Windows;
using System.Windows.Controls;
using DorroBex.App.Services;
using DorroBex.App.ViewModels;

namespace DorroBex.App.Views;

public partial class MainWindow : Window
{
    private readonly MainViewModel _vm;

    public MainWindow(
        MainViewModel vm,
        UpdateViewModel update,
        DeviceListView deviceList,
        DeviceDetailView deviceDetail,
        PinManagementView pinManagement,
        ResetDeviceView resetDevice)
    {
        InitializeComponent();
        DataContext = _vm = vm;
        UpdateRow.DataContext = update;
        DeviceListHost.Content = deviceList;
        DetailTab.Content = deviceDetail;
        PinTab.Content = pinManagement;
        ResetTab.Content = resetDevice;
        Tabs.SelectionChanged += OnTabChanged;

        vm.ShowAboutRequested += () =>
            MessageBox.Show(this, $"{vm.AppTitle}\n{vm.AppVersion}", LocalizationService.Get("Menu.About"));
        Loaded += (_, _) => vm.DeviceList.RefreshCommand.Execute(null);
        Activated += (_, _) => vm.DeviceList.SetAppActive(true);
        Deactivated += (_, _) => vm.DeviceList.SetAppActive(false);
        // PrepareToClose runs on every close attempt; a false result sets Cancel and keeps the
        // window open.
        Closing += (_, e) => e.Cancel = !vm.PrepareToClose();
    }

    /// <summary>
    /// The PIN tab reads the retry count when shown; leaving the reset tab ends its guided flow.
    /// </summary>
    private void OnTabChanged(object sender, SelectionChangedEventArgs e)
    {
        // SelectionChanged bubbles up from selectors nested inside the tabs, so only changes
        // raised by Tabs itself are handled.
        if (e.OriginalSource != Tabs) return;
        // Tab indexes are positional: 1 is treated as the PIN tab and 2 as the reset tab, so
        // reordering the tabs means changing these numbers.
        var pinSelected = Tabs.SelectedIndex == 1;
        _vm.NotifyDetailTabSelection(pinSelected);
        if (pinSelected) _vm.PinManagement.EnsureRetryCountLoaded();
        if (Tabs.SelectedIndex != 2) _vm.ResetDevice.ClearSessionState();
    }

    private void OnRescue(object sender, RoutedEventArgs e) =>
        new RescueWindow(_vm.Rescue) { Owner = this }.ShowDialog();
}
