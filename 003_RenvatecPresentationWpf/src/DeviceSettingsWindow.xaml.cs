/*
 * Binds the window to the given device view model and refreshes that device's serial port list
 * once, when the window is created.
 */
using System.Windows;
using Renvatec.Presentation.Wpf.Localization;

namespace Renvatec.Presentation.Wpf;

/// <summary>Per-device default-type header configuration.</summary>
public partial class DeviceSettingsWindow : Window
{
    public DeviceSettingsWindow(DeviceViewModel device)
    {
        InitializeComponent();
        AppLanguageManager.Localize(this);
        DataContext = device;
        device.RefreshAvailableSerialPorts();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
