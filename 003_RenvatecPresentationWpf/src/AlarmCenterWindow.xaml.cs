/*
 * Shows the alarm center window, localized and bound directly to the shared main view model.
 */
using System.Windows;
using Renvatec.Presentation.Wpf.Localization;

namespace Renvatec.Presentation.Wpf;

public partial class AlarmCenterWindow : Window
{
    public AlarmCenterWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        AppLanguageManager.Localize(this);
        DataContext = viewModel;
    }
}
