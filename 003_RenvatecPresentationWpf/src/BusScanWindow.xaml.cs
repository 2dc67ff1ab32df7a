/*
 * Lets the user edit a draft scan configuration for one target device and run bus operations on it
 * through the shared main view model. Each operation command validates the draft and locks
 * editing. It then passes the view model a callback that re-validates the draft and applies it.
 * Events from the view model, its scan results and device list, the target device and each of its
 * tasks all lead to RefreshState, which recomputes the bound properties and command availability.
 * Results and progress are shown only when the view model reports them for this target. Closing
 * during an operation requests a stop and defers the close until the operation ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace Renvatec.Presentation.Wpf;

public partial class BusScanWindow : Window
{
    /// <summary>
    /// These properties are bound from XAML and have private setters. All of them except
    /// OperationMessage are written only by RefreshState.
    /// </summary>
    public static readonly DependencyProperty TargetScanResultsProperty =
        DependencyProperty.Register(nameof(TargetScanResults), typeof(IEnumerable<ScanResultRow>), typeof(BusScanWindow));
    public static readonly DependencyProperty TargetScanProgressProperty =
        DependencyProperty.Register(nameof(TargetScanProgress), typeof(double), typeof(BusScanWindow), new PropertyMetadata(0.0));
    public static readonly DependencyProperty TargetScanProgressTextProperty =
        DependencyProperty.Register(nameof(TargetScanProgressText), typeof(string), typeof(BusScanWindow), new PropertyMetadata(string.Empty));
    public static readonly DependencyProperty TargetScanStatusProperty =
        DependencyProperty.Register(nameof(TargetScanStatus), typeof(string), typeof(BusScanWindow), new PropertyMetadata(string.Empty));
    public static readonly DependencyProperty TargetManualResponseProperty =
        DependencyProperty.Register(nameof(TargetManualResponse), typeof(string), typeof(BusScanWindow), new PropertyMetadata(string.Empty));
    public static readonly DependencyProperty IsConfigurationEditableProperty =
        DependencyProperty.Register(nameof(IsConfigurationEditable), typeof(bool), typeof(BusScanWindow), new PropertyMetadata(true));
    public static readonly DependencyProperty FoundCountTextProperty =
        DependencyProperty.Register(nameof(FoundCountText), typeof(string), typeof(BusScanWindow), new PropertyMetadata(string.Empty));
    public static readonly DependencyProperty ScanActionHintProperty =
        DependencyProperty.Register(nameof(ScanActionHint), typeof(string), typeof(BusScanWindow), new PropertyMetadata(string.Empty));
    public static readonly DependencyProperty OperationMessageProperty =
        DependencyProperty.Register(nameof(OperationMessage), typeof(string), typeof(BusScanWindow), new PropertyMetadata(string.Empty));

    /// <summary>
    /// The main view model is shared with the owner window, so its scan state, results and devices
    /// may belong to another device.
    /// </summary>
    private readonly MainViewModel _viewModel;
    /// <summary>
    /// Tasks of the target device whose PropertyChanged this window is subscribed to. ObserveTasks
    /// keeps this set in sync so each task can be unsubscribed later.
    /// </summary>
    private readonly HashSet<PollingTaskViewModel> _observedTasks = new();
    /// <summary>
    /// True from just after the first validation until the finally block. It disables the operation
    /// commands and configuration editing, and it makes Closing defer.
    /// </summary>
    private bool _operationRunning;
    /// <summary>
    /// Set by Closing while an operation runs. The apply callback then cancels instead of applying,
    /// and the finally block closes the window.
    /// </summary>
    private bool _closeWhenStopped;

    public BusScanWindow(MainViewModel viewModel)
    {
        _viewModel = viewModel;
        // The draft is bound once to the device selected when the window opens. With no selection,
        // construction fails before any event is subscribed.
        Draft = new BusScanDraft(viewModel, viewModel.SelectedDevice
            ?? throw new InvalidOperationException(Localization.AppLanguageManager.T("请先选择设备")));
        // The five commands differ only by the operation key, which is passed to validation, to
        // the availability check and to the view model.
        ApplyAndScanCommand = CreateOperationCommand("units");
        ApplyAndRawBaudCommand = CreateOperationCommand("raw-baud");
        ApplyAndSendCommand = CreateOperationCommand("send");
        ApplyAndCycleCommand = CreateOperationCommand("cycle");
        ApplyAndListenCommand = CreateOperationCommand("listen");
        // Export and stop forward to the view model's commands. They are enabled only while the
        // view model's results or progress belong to this window's target.
        ExportTargetScanResultsCommand = new RelayCommand(
            () => _viewModel.ExportScanResultsCommand.Execute(null),
            () => HasTargetScanResults && _viewModel.ExportScanResultsCommand.CanExecute(null));
        StopTargetScanCommand = new RelayCommand(
            () => _viewModel.StopScanCommand.Execute(null),
            () => HasTargetScanProgress && _viewModel.StopScanCommand.CanExecute(null));
        InitializeComponent();
        Localization.AppLanguageManager.Localize(this);
        DataContext = viewModel;
        // These subscriptions are undone in BusScanWindow_Closed.
        viewModel.PropertyChanged += ViewModel_PropertyChanged;
        viewModel.ScanResults.CollectionChanged += ScanResults_CollectionChanged;
        viewModel.Devices.CollectionChanged += Devices_CollectionChanged;
        Draft.TargetDevice.PropertyChanged += Target_PropertyChanged;
        Draft.TargetDevice.Tasks.CollectionChanged += Tasks_CollectionChanged;
        // Subscribes to the tasks that already exist; later additions are picked up through
        // Tasks_CollectionChanged.
        ObserveTasks();
        Closing += BusScanWindow_Closing;
        Closed += BusScanWindow_Closed;
        Loaded += (_, _) => WindowViewport.Fit(this);
        // Fills the bound properties once, so they are correct before any change event arrives.
        RefreshState();
    }

    public BusScanDraft Draft { get; }
    public AsyncCommand ApplyAndScanCommand { get; }
    public AsyncCommand ApplyAndRawBaudCommand { get; }
    public AsyncCommand ApplyAndSendCommand { get; }
    public AsyncCommand ApplyAndCycleCommand { get; }
    public AsyncCommand ApplyAndListenCommand { get; }
    public RelayCommand ExportTargetScanResultsCommand { get; }
    public RelayCommand StopTargetScanCommand { get; }

    /// <summary>
    /// A matching reference is not enough: if the target was removed from the device list, its
    /// results are hidden.
    /// </summary>
    public bool HasTargetScanResults =>
        _viewModel.Devices.Contains(Draft.TargetDevice)
        && ReferenceEquals(_viewModel.BusScanResultDevice, Draft.TargetDevice);

    private bool HasTargetScanProgress =>
        _viewModel.Devices.Contains(Draft.TargetDevice)
        && ReferenceEquals(_viewModel.BusScanProgressDevice, Draft.TargetDevice);

    public IEnumerable<ScanResultRow> TargetScanResults
    {
        get => (IEnumerable<ScanResultRow>)GetValue(TargetScanResultsProperty);
        private set => SetValue(TargetScanResultsProperty, value);
    }

    public double TargetScanProgress
    {
        get => (double)GetValue(TargetScanProgressProperty);
        private set => SetValue(TargetScanProgressProperty, value);
    }

    public string TargetScanProgressText
    {
        get => (string)GetValue(TargetScanProgressTextProperty);
        private set => SetValue(TargetScanProgressTextProperty, value);
    }

    public string TargetScanStatus
    {
        get => (string)GetValue(TargetScanStatusProperty);
        private set => SetValue(TargetScanStatusProperty, value);
    }

    public string TargetManualResponse
    {
        get => (string)GetValue(TargetManualResponseProperty);
        private set => SetValue(TargetManualResponseProperty, value);
    }

    public bool IsConfigurationEditable
    {
        get => (bool)GetValue(IsConfigurationEditableProperty);
        private set => SetValue(IsConfigurationEditableProperty, value);
    }

    public string FoundCountText
    {
        get => (string)GetValue(FoundCountTextProperty);
        private set => SetValue(FoundCountTextProperty, value);
    }

    public string ScanActionHint
    {
        get => (string)GetValue(ScanActionHintProperty);
        private set => SetValue(ScanActionHintProperty, value);
    }

    public string OperationMessage
    {
        get => (string)GetValue(OperationMessageProperty);
        private set => SetValue(OperationMessageProperty, value);
    }

    /// <summary>
    /// Disabled while this window runs an operation or is waiting to close, and whenever the view
    /// model rejects the operation for the target.
    /// </summary>
    private AsyncCommand CreateOperationCommand(string operation) =>
        new(
            () => ExecuteOperationAsync(operation),
            () => !_operationRunning
                && !_closeWhenStopped
                && _viewModel.CanExecuteBusScanOperation(Draft.TargetDevice, operation));

    private async Task ExecuteOperationAsync(string operation)
    {
        // Validation runs before the running flag is set. A draft error therefore lands in
        // OperationMessage without locking the window.
        OperationMessage = "";
        try
        {
            Draft.Validate(operation);
            _operationRunning = true;
            RefreshState();
            var appliedBaudSelection = await _viewModel.ExecuteBusScanOperationAsync(
                Draft.TargetDevice,
                operation,
                () =>
                {
                    // If a close was requested before the view model invoked the callback,
                    // cancelling here keeps the draft from being applied. The filtered catch below
                    // swallows this cancellation.
                    if (_closeWhenStopped)
                    {
                        throw new OperationCanceledException();
                    }

                    // The draft is validated again at apply time, just before ApplyTo writes it
                    // into the view model.
                    Draft.Validate(operation);
                    Draft.ApplyTo(_viewModel);
                    _viewModel.ReportConfigurationChanged(Localization.AppLanguageManager.Format(
                        "{0}: 已应用扫描配置",
                        "{0}: scan configuration applied",
                        Draft.TargetDevice.Name));
                });
            // Feeds the baud selection returned by the view model back into the draft.
            Draft.RefreshDetectedParameters(appliedBaudSelection);
        }
        catch (OperationCanceledException) when (_closeWhenStopped)
        {
        }
        catch (Exception exception)
        {
            // A cancellation while no close is pending also arrives here and is shown as a
            // message.
            OperationMessage = Localization.AppLanguageManager.T(exception.Message);
        }
        finally
        {
            // Clearing the flag before Close lets the re-raised Closing event proceed instead of
            // cancelling again.
            _operationRunning = false;
            RefreshState();
            if (_closeWhenStopped)
            {
                Close();
            }
        }
    }

    private void RefreshState()
    {
        // Editing is locked while this window runs an operation, while the view model is scanning,
        // or while the target has an exclusive scan active.
        IsConfigurationEditable = !_operationRunning
            && !_viewModel.IsScanning
            && !Draft.TargetDevice.IsExclusiveScanActive;
        // The empty fallback makes both counts below zero when the view model's results are not
        // for this target.
        TargetScanResults = HasTargetScanResults
            ? (IEnumerable<ScanResultRow>)_viewModel.ScanResults
            : Array.Empty<ScanResultRow>();
        TargetScanProgress = HasTargetScanProgress ? _viewModel.ScanProgress : 0;
        TargetScanProgressText = HasTargetScanProgress ? _viewModel.ScanProgressText : "";
        TargetScanStatus = HasTargetScanProgress
            ? _viewModel.ScanStatus
            : Localization.AppLanguageManager.Format(
                "等待扫描当前连接：{0}",
                "Waiting to scan this connection: {0}",
                Draft.TargetDevice.Name);
        TargetManualResponse = HasTargetScanProgress ? _viewModel.ManualRtuResponse : "";
        // Responding rows of kind "从站" count as slaves, and every other responding row counts as a
        // parameter candidate. For example, 3 and 2 give "Slaves found: 3 · Valid parameter
        // candidates: 2". With 0 candidates, only the slave part is shown.
        var foundSlaves = TargetScanResults.Count(row => row.Kind == "从站" && row.Responded);
        var parameterCandidates = TargetScanResults.Count(row => row.Kind != "从站" && row.Responded);
        FoundCountText = parameterCandidates > 0
            ? Localization.AppLanguageManager.Format(
                "已发现从站 {0} · 有效参数候选 {1}",
                "Slaves found: {0} · Valid parameter candidates: {1}",
                foundSlaves,
                parameterCandidates)
            : Localization.AppLanguageManager.Format(
                "已发现从站 {0}",
                "Slaves found: {0}",
                foundSlaves);
        // The first matching case wins: target removed, target polling, configuration locked,
        // serial draft, then the default.
        ScanActionHint = !_viewModel.Devices.Contains(Draft.TargetDevice)
            ? Localization.AppLanguageManager.Format(
                "目标连接已移除，请关闭扫描窗口。",
                "The target connection was removed. Close this scan window.")
            : Draft.TargetDevice.Tasks.Any(task => task.IsPolling)
            ? Localization.AppLanguageManager.Format(
                "该连接正在轮询，请先停止轮询后扫描；修改尚未应用。",
                "Stop polling on this connection before scanning. Changes are not applied yet.")
            : !IsConfigurationEditable
                ? Localization.AppLanguageManager.Format(
                    "操作进行中，可点击“停止扫描”；配置暂时锁定。",
                    "Operation in progress. Use Stop scan to cancel; configuration is temporarily locked.")
            : Draft.IsSerial
                ? Localization.AppLanguageManager.Format(
                    "应用时将重新打开串口；关闭窗口会丢弃尚未应用的修改。",
                    "Applying reopens the serial port. Closing discards unapplied changes.")
                : Localization.AppLanguageManager.Format(
                    "关闭窗口会丢弃尚未应用的修改。",
                    "Closing discards unapplied changes.");
        // Each command's CanExecute depends on the state just recomputed, so bound controls must
        // re-query it.
        ApplyAndScanCommand.NotifyCanExecuteChanged();
        ApplyAndRawBaudCommand.NotifyCanExecuteChanged();
        ApplyAndSendCommand.NotifyCanExecuteChanged();
        ApplyAndCycleCommand.NotifyCanExecuteChanged();
        ApplyAndListenCommand.NotifyCanExecuteChanged();
        ExportTargetScanResultsCommand.NotifyCanExecuteChanged();
        StopTargetScanCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// ToArray snapshots the stale tasks so they can be removed from the set while iterating.
    /// HashSet.Add returns false for a task already observed, which prevents double subscription.
    /// </summary>
    private void ObserveTasks()
    {
        foreach (var task in _observedTasks.Where(task => !Draft.TargetDevice.Tasks.Contains(task)).ToArray())
        {
            task.PropertyChanged -= Target_PropertyChanged;
            _observedTasks.Remove(task);
        }
        foreach (var task in Draft.TargetDevice.Tasks)
        {
            if (_observedTasks.Add(task))
            {
                task.PropertyChanged += Target_PropertyChanged;
            }
        }
    }

    private void ViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => RefreshState();
    private void Target_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => RefreshState();
    private void ScanResults_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => RefreshState();
    private void Devices_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e) => RefreshState();
    /// <summary>
    /// Subscriptions are resynced before refreshing, so the polling check in RefreshState covers
    /// newly added tasks.
    /// </summary>
    private void Tasks_CollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        ObserveTasks();
        RefreshState();
    }

    private void BusScanWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // With no operation running, the close proceeds normally and any unapplied draft changes
        // are dropped.
        if (!_operationRunning)
        {
            return;
        }

        // The close is cancelled here and repeated by ExecuteOperationAsync's finally block once
        // the operation ends. If stop is unavailable, the window waits for the operation to finish
        // by itself.
        e.Cancel = true;
        _closeWhenStopped = true;
        if (StopTargetScanCommand.CanExecute(null))
        {
            StopTargetScanCommand.Execute(null);
        }

        OperationMessage = Localization.AppLanguageManager.Format(
            "正在停止扫描并关闭…",
            "Stopping the scan and closing…");
    }

    /// <summary>
    /// Detaches every handler added in the constructor and ObserveTasks, so the shared view model
    /// and tasks no longer call into this closed window.
    /// </summary>
    private void BusScanWindow_Closed(object? sender, EventArgs e)
    {
        _viewModel.PropertyChanged -= ViewModel_PropertyChanged;
        _viewModel.ScanResults.CollectionChanged -= ScanResults_CollectionChanged;
        _viewModel.Devices.CollectionChanged -= Devices_CollectionChanged;
        Draft.TargetDevice.PropertyChanged -= Target_PropertyChanged;
        Draft.TargetDevice.Tasks.CollectionChanged -= Tasks_CollectionChanged;
        foreach (var task in _observedTasks)
        {
            task.PropertyChanged -= Target_PropertyChanged;
        }

        _observedTasks.Clear();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Opens a register scan for the double-clicked slave only when the results belong to the
    /// target and nothing is running. The row must be a responding "从站" row whose candidate parses
    /// as a byte, and the owner must be the main window. Otherwise the event is left unhandled.
    /// </summary>
    private void ScanResultsGrid_MouseDoubleClick(object? sender, MouseButtonEventArgs e)
    {
        if (HasTargetScanResults
            && !_operationRunning
            && !_viewModel.IsScanning
            && _viewModel.Devices.Contains(Draft.TargetDevice)
            && ScanResultsGrid.SelectedItem is ScanResultRow row
            && row.Kind == "从站"
            && row.Responded
            && byte.TryParse(row.Candidate, out _)
            && Owner is MainWindow owner)
        {
            owner.OpenRegisterScanWindow(row.Candidate, Draft.TargetDevice);
            e.Handled = true;
        }
    }
}
