/*
 * Code-behind for a window that localizes its own content and binds to the main view model.
 */
using System.Windows;
using Renvatec.Presentation.Wpf.Localization;

namespace Renvatec.Presentation.Wpf;

public partial class WorkspaceEventsWindow : Window
{
    public WorkspaceEventsWindow(MainViewModel viewModel)
    {
        InitializeComponent();
        AppLanguageManager.Localize(this);
        DataContext = viewModel;
    }
}
