/*
 * Hosts the main view model and routes menu and toolbar clicks either to it or to tool windows,
 * showing failures as warning boxes. The view model is created before InitializeComponent and set
 * as DataContext afterwards. Closing is cancelled once so the application's asynchronous shutdown
 * can finish, and then the window closes itself again. Opening and saving a project carry the
 * window's layout and toolbar visibility between the window and the view model, and the two Run
 * overloads are the shared error path for click handlers.
 */
using System.ComponentModel;
using System.Windows;
using Microsoft.Win32;
using Renvatec.Application;
using Renvatec.Presentation.Wpf.Localization;

namespace Renvatec.Presentation.Wpf;

/// <summary>
/// The main window: navigation tree, the selected register group's points and trend, and the
/// entries to every tool window.
/// </summary>
public partial class MainWindow : Window
{
    private readonly MainViewModel _viewModel;
    private bool _shutdownComplete;

    public MainWindow(ITelemetryService telemetry)
    {
        _viewModel = new MainViewModel(telemetry);
        InitializeComponent();
        DataContext = _viewModel;
        Closing += MainWindow_Closing;
        ContentRendered += OfferPendingPurchase;
    }

    /// <summary>
    /// DisposeAsync yields a ValueTask; AsTask turns it into a Task that callers can store or await
    /// more than once.
    /// </summary>
    public Task ShutdownAsync() => _viewModel.DisposeAsync().AsTask();

    public void RefreshNavigationAfterSettings() => _viewModel.RefreshNavigationTree();

    public void OpenRegisterScanWindow(string unitId, DeviceViewModel device)
    {
        // Only one register scan window is kept per device among the owned windows; an existing
        // one is reused, switched to the unit and brought to the front.
        var existing = OwnedWindows.OfType<RegisterScanWindow>().FirstOrDefault(window => window.Device == device);
        if (existing is not null)
        {
            existing.SelectUnit(unitId);
            existing.Activate();
            return;
        }
        var window = new RegisterScanWindow(_viewModel, device, _viewModel.LicenseManager, unitId) { Owner = this };
        window.Show();
    }

    public async Task<string?> ExportStationPointTableAsync(DeviceViewModel device, string unitId)
    {
        // Only these four exception types are shown as a warning and turned into a null result;
        // any other exception reaches the caller.
        try { return await _viewModel.ExportStationPointTableAsync(device, unitId); }
        catch (Exception ex) when (ex is ArgumentException or IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, AppLanguageManager.T(ex.Message), AppLanguageManager.T("导出站点点表"), MessageBoxButton.OK, MessageBoxImage.Warning);
            return null;
        }
    }

    /// <summary>
    /// Closing waits for the application's shutdown (devices, telemetry) before the window goes.
    /// </summary>
    private async void MainWindow_Closing(object? sender, CancelEventArgs e)
    {
        // The second pass, triggered by the Close call in finally, finds the flag set and lets the
        // window close.
        if (_shutdownComplete) return;
        // Cancel must be set before the first await, because the event has already returned by the
        // time the shutdown task finishes.
        e.Cancel = true;
        try { await ((App)System.Windows.Application.Current).PrepareShutdownAsync("window_closed"); }
        finally
        {
            // This runs in finally, so the window closes even when shutdown preparation throws.
            _shutdownComplete = true;
            Close();
        }
    }

    /// <summary>
    /// A purchase left unfinished by an earlier run opens the purchase window once, after the main
    /// window is shown.
    /// </summary>
    private async void OfferPendingPurchase(object? sender, EventArgs e)
    {
        // Unsubscribed first, so the offer is made only once even if content renders again.
        ContentRendered -= OfferPendingPurchase;
        var coordinator = LicenseRuntime.CreatePurchaseCoordinator(_viewModel.LicenseManager);
        await Run(async () =>
        {
            // The purchase window opens only when a pending purchase was found.
            if (await coordinator.LoadPendingAsync() is not null)
                PurchaseWindow.ShowFor(this, coordinator, _viewModel.LicenseManager, null, _viewModel.Telemetry, "startup_recovery");
        });
    }

    private void NavigationTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (e.NewValue is NavigationNodeViewModel node) _viewModel.SelectNavigationNode(node);
    }

    private async void OpenProject_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog { Filter = AppLanguageManager.T("工程文件 (*.mbsproj)|*.mbsproj|JSON 文件 (*.json)|*.json") };
        if (dialog.ShowDialog(this) != true) return;
        await Run(async () =>
        {
            var layout = await _viewModel.OpenProjectAsync(dialog.FileName);
            // Saved bounds are applied only when both width and height are positive; the maximized
            // state is applied in every case.
            if (layout.Width > 0 && layout.Height > 0) { Left = layout.Left; Top = layout.Top; Width = layout.Width; Height = layout.Height; }
            WindowState = layout.Maximized ? WindowState.Maximized : WindowState.Normal;
        });
    }

    private async void SaveProject_Click(object sender, RoutedEventArgs e)
    {
        // Without a current path, saving falls through to Save As.
        if (_viewModel.CurrentProjectPath is { } path) await Run(() => _viewModel.SaveProjectAsync(path, CurrentLayout()));
        else SaveProjectAs_Click(sender, e);
    }

    private async void SaveProjectAs_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog { Filter = AppLanguageManager.T("工程文件 (*.mbsproj)|*.mbsproj"), FileName = "workspace.mbsproj" };
        if (dialog.ShowDialog(this) == true) await Run(() => _viewModel.SaveProjectAsync(dialog.FileName, CurrentLayout()));
    }

    /// <summary>
    /// RestoreBounds gives the normal-state bounds even while the window is maximized, so a
    /// reopened project restores a usable normal size.
    /// </summary>
    private WorkspaceLayout CurrentLayout() => new()
    {
        Left = RestoreBounds.Left, Top = RestoreBounds.Top, Width = RestoreBounds.Width, Height = RestoreBounds.Height,
        Maximized = WindowState == WindowState.Maximized,
        ShowFileToolbar = _viewModel.ShowFileToolbar, ShowConnectionToolbar = _viewModel.ShowConnectionToolbar,
        ShowRunToolbar = _viewModel.ShowRunToolbar, ShowRecordToolbar = _viewModel.ShowRecordToolbar,
        ShowPointTableToolbar = _viewModel.ShowPointTableToolbar, IsCompactToolbar = _viewModel.IsCompactToolbar,
        ShowPointAnalysisView = _viewModel.ShowPointAnalysisView
    };

    private void Exit_Click(object sender, RoutedEventArgs e) => Close();

    private async void ExportPointTable_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel.SelectedTask is { } task) await ExportStationPointTableAsync(task.Device, task.UnitId);
    }

    private void AddStation_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel.SelectedDevice is not { } device) return;
        // The dialog receives the unit ids already in use; an id that does not parse as a byte is
        // passed as 0.
        var dialog = new AddStationDialog(device.Tasks.Select(task => byte.TryParse(task.UnitId, out var id) ? id : (byte)0)) { Owner = this };
        if (dialog.ShowDialog() == true) _viewModel.AddTaskToStation(device, dialog.SlaveId.ToString());
    }

    private void CopyDevice_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel.SelectedDevice is { } device) _viewModel.CopyDevice(device);
    }

    private void PasteDevice_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel.CanPasteDevice) _viewModel.PasteDevice();
    }

    private void CopyStation_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel.SelectedTask is { } task) _viewModel.CopyStation(task.Device, task.UnitId);
    }

    private void PasteStation_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel.CanPasteStation && _viewModel.SelectedDevice is { } device) Run(() => _viewModel.PasteStation(device));
    }

    private async void RemoveStation_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel.SelectedTask is { } task) await Run(() => _viewModel.RemoveStationAsync(task.Device, task.UnitId));
    }

    private void DeviceSettings_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel.SelectedDevice is { } device) new DeviceSettingsWindow(device) { Owner = this }.ShowDialog();
        // Runs even when no device is selected and no settings window was shown.
        _viewModel.RefreshNavigationTree();
    }

    private void WindowSettings_Click(object sender, RoutedEventArgs e)
    {
        if (_viewModel.SelectedTask is { } task) DataWindowSettingsWindow.ShowFor(task, this);
    }

    private void BusScan_Click(object sender, RoutedEventArgs e) => Run(() => new BusScanWindow(_viewModel) { Owner = this }.Show());

    private void RegisterScan_Click(object sender, RoutedEventArgs e)
    {
        // With no selected task, the scan window opens on unit "1".
        if (_viewModel.SelectedDevice is { } device) OpenRegisterScanWindow(_viewModel.SelectedTask?.UnitId ?? "1", device);
    }

    private void AlarmCenter_Click(object sender, RoutedEventArgs e) => new AlarmCenterWindow(_viewModel) { Owner = this }.Show();

    private void CommunicationMonitor_Click(object sender, RoutedEventArgs e) => new CommunicationMonitorWindow(_viewModel) { Owner = this }.Show();

    private void WorkspaceEvents_Click(object sender, RoutedEventArgs e) => new WorkspaceEventsWindow(_viewModel) { Owner = this }.Show();

    private void LicenseCenter_Click(object sender, RoutedEventArgs e) =>
        new LicenseCenterWindow(_viewModel.LicenseManager, _viewModel.Telemetry, LicenseRuntime.CreatePurchaseCoordinator(_viewModel.LicenseManager), "activation") { Owner = this }.ShowDialog();

    private void About_Click(object sender, RoutedEventArgs e) =>
        new AboutWindow(_viewModel.LicenseManager, _viewModel.Telemetry) { Owner = this }.ShowDialog();

    /// <summary>
    /// The choice is saved to settings.json and takes effect at the next start.
    /// </summary>
    private void Language_Click(object sender, RoutedEventArgs e)
    {
        // The language comes from the clicked element's Tag. Enum.Parse throws on an unknown name,
        // and Run shows that as a warning.
        if (sender is not FrameworkElement { Tag: string tag }) return;
        Run(() =>
        {
            AppLanguageManager.Save(Enum.Parse<AppLanguage>(tag));
            MessageBox.Show(this, AppLanguageManager.Format("语言设置已保存，重新启动程序后生效。", "The language setting was saved and takes effect after a restart."), "Modbus Studio");
        });
    }

    private void Run(Action action)
    {
        // Any exception from a synchronous action is shown as a warning box instead of reaching
        // the dispatcher.
        try { action(); }
        catch (Exception ex) { MessageBox.Show(this, AppLanguageManager.T(ex.Message), "Modbus Studio", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }

    private async Task Run(Func<Task> action)
    {
        // The async variant awaits the action so that exceptions thrown after an await are also
        // shown, not lost.
        try { await action(); }
        catch (Exception ex) { MessageBox.Show(this, AppLanguageManager.T(ex.Message), "Modbus Studio", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }
}
