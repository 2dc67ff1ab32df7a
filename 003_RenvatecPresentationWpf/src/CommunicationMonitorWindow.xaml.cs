/*
 * Binds the monitor window to the shared main view model after localizing its XAML content.
 */
using System.Windows;

namespace Renvatec.Presentation.Wpf;

public partial class CommunicationMonitorWindow : Window
{
    public CommunicationMonitorWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        Localization.AppLanguageManager.Localize(this);
        DataContext = viewModel;
    }
}
