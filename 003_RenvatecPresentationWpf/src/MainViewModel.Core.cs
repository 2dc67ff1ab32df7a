/*
 * Holds the main window's shared state: device and task selection, bus-scan inputs and progress,
 * manual serial settings, traffic and alarm views, toolbar flags and status text, along with the
 * commands bound to them and the licence gate. The constructor subscribes to licence changes,
 * builds filtered views over the alarm and traffic collections, creates every command with its
 * enabling rule, starts a one-second status timer, and then begins licence initialisation without
 * awaiting it. Work that may run off the UI thread reaches bound state by posting to the captured
 * synchronization context. Bus-scan operations all start through RunBusScanAsync, which keeps the
 * running task so it can be awaited later; ExecuteBusScanOperationAsync ties one such run to a
 * single device.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using System.Windows.Threading;
using Renvatec.Application;
using LicenseManager = Renvatec.Application.LicenseManager;
using Renvatec.Domain;
using Renvatec.Presentation.Wpf.Localization;
using Renvatec.Protocol;

namespace Renvatec.Presentation.Wpf;

/// <summary>
/// The state, commands and licence checks that the other MainViewModel parts work on.
/// </summary>
public sealed partial class MainViewModel
{
    private readonly ITelemetryService _telemetry;
    private readonly LicenseManager _licenseManager;
    private readonly IConfirmationService _confirmation = new WpfConfirmationService();
    private readonly WorkspaceProjectStore _projectStore = new();
    private readonly SynchronizationContext _uiContext;
    private readonly DispatcherTimer _statusTimer;
    /// <summary>
    /// Its token is passed to licence initialisation; a cancellation there ends quietly without
    /// logging an event.
    /// </summary>
    private readonly CancellationTokenSource _lifetimeCancellation = new();
    /// <summary>
    /// Keys are compared ordinally, so two navigation keys that differ only in case are distinct.
    /// </summary>
    private readonly HashSet<string> _knownNavigationKeys = new(StringComparer.Ordinal);
    private readonly HashSet<string> _expandedNavigationKeys = new(StringComparer.Ordinal);
    /// <summary>
    /// Both maps are filled by the SelectedTask setter: one keeps the last task per device, the
    /// other the last task per device and unit id.
    /// </summary>
    private readonly Dictionary<DeviceViewModel, PollingTaskViewModel> _lastSelectedTasks = new();
    private readonly Dictionary<(DeviceViewModel Device, string UnitId), PollingTaskViewModel> _lastSelectedStationTasks = new();
    private readonly Dictionary<string, AlarmEventViewModel> _activeAlarmEvents = new(StringComparer.Ordinal);
    private string? _selectedNavigationKey;
    private string? _selectedStationUnitId;
    /// <summary>
    /// Cancelled through CancelActiveScan, which tolerates a source that has already been disposed.
    /// </summary>
    private CancellationTokenSource? _scanCancellation;
    /// <summary>
    /// Non-null only while ExecuteBusScanOperationAsync runs, holding the device that the bus scan
    /// window targets.
    /// </summary>
    private DeviceViewModel? _busScanOperationDevice;
    /// <summary>
    /// Starts out completed, so WaitForBusScanAsync returns at once when no scan has ever run.
    /// </summary>
    private Task _busScanTask = Task.CompletedTask;
    private WorkspaceDevice? _copiedDevice;
    private List<WorkspacePollingTask>? _copiedStationTasks;
    private string? _pointTableExportDirectory;
    private int _deviceNumber = 1;
    private int _taskNumber = 1;
    /// <summary>
    /// Zero until disposal begins; the add-device commands and the licence callback test it to stop
    /// acting afterwards.
    /// </summary>
    private int _disposeStarted;
    private Task? _disposeTask;
    /// <summary>
    /// Null when no feedback is waiting to be cleared.
    /// </summary>
    private DateTimeOffset? _operationFeedbackExpires;

    private DeviceViewModel? _selectedDevice;
    private PollingTaskViewModel? _selectedTask;
    private bool _busy, _isScanning, _trafficPaused, _manualRtuWriteEnabled, _manualRtuAutoCrc = true;
    private bool _showFileToolbar = true, _showConnectionToolbar = true, _showRunToolbar = true, _showRecordToolbar = true;
    private bool _showPointTableToolbar = true, _isCompactToolbar = true, _showPointAnalysisView = true;
    private double _scanProgress;
    private string _scanStatus = "就绪", _scanProgressText = "", _projectStatus = "未保存的新工程", _trafficStatus = "监视中 · 0 条";
    private string? _currentProjectPath;
    private string _scanFirst = "1", _scanLast = "247", _scanDelay = "50", _scanAddress = "0", _scanQuantity = "1";
    private string _scanConfirmationAttempts = "2", _baudCandidates = "9600,19200,38400,57600,115200";
    private string _scanParityCandidates = "None", _scanDataBitsCandidates = "8", _scanStopBitsCandidates = "One", _scanBaudRateSelection = "9600";
    private ModbusFunction _scanFunction = ModbusFunction.ReadHoldingRegisters;
    private SerialPayloadFormat _manualPayloadFormat = SerialPayloadFormat.Hex;
    private SerialMatchMode _manualMatchMode = SerialMatchMode.Exact;
    private string _manualRtuRequest = "01 03 00 00 00 01", _manualExpectedResponse = "", _manualResponseMask = "", _manualRtuResponse = "";
    private string _manualResponseTimeout = "1000", _manualInterByteTimeout = "50", _manualRepeatCount = "10", _manualRepeatInterval = "1000";
    private string _trafficDeviceFilter = "", _trafficDirectionFilter = "全部", _trafficFunctionFilter = "", _trafficTextFilter = "";
    private string _alarmFilter = "全部", _operationFeedback = "", _interactionHint = "";
    private AlarmEventViewModel? _selectedAlarmEvent;
    private TrafficRow? _selectedTrafficRow;
    private DeviceViewModel? _busScanResultDevice, _busScanProgressDevice;

    public MainViewModel(ITelemetryService telemetry)
    {
        _telemetry = telemetry;
        // Without a current context, a plain SynchronizationContext is used, and its Post queues
        // work to the thread pool instead of the UI thread.
        _uiContext = SynchronizationContext.Current ?? new SynchronizationContext();
        _licenseManager = LicenseRuntime.CreateDefault();
        // Subscribed before initialisation starts at the end of the constructor, so no snapshot
        // change from that start is missed.
        _licenseManager.SnapshotChanged += OnLicenseSnapshotChanged;
        // GetDefaultView returns the view shared by every binding to the same collection, so this
        // filter applies wherever AlarmEvents is shown through its default view.
        AlarmView = CollectionViewSource.GetDefaultView(AlarmEvents);
        // The filter reads AlarmFilter each time it runs, and the AlarmFilter setter calls Refresh
        // to reapply it. "全部" and any value not listed fall to the default case and show every
        // alarm.
        AlarmView.Filter = item => item is AlarmEventViewModel alarm && AlarmFilter switch
        {
            "活动" => alarm.IsActive,
            "未确认" => !alarm.IsAcknowledged,
            "已恢复" => !alarm.IsActive,
            _ => true
        };
        TrafficView = CollectionViewSource.GetDefaultView(TrafficRows);
        // The four traffic filter setters each call Refresh, which reruns FilterTraffic over all
        // rows.
        TrafficView.Filter = FilterTraffic;

        // Each command pairs its action with the rule that enables it; async commands use the
        // Task-returning methods directly.
        ConnectCommand = new AsyncCommand(ConnectSelectedAsync, UiCanConnect);
        DisconnectCommand = new AsyncCommand(DisconnectSelectedAsync, UiCanDisconnect);
        ConnectAllCommand = new AsyncCommand(ConnectAllAsync, UiCanConnectAll);
        DisconnectAllCommand = new AsyncCommand(DisconnectAllAsync, UiCanDisconnectAll);
        StartAllPollingCommand = new RelayCommand(StartAll, CanStartAllPolling);
        StopAllPollingCommand = new RelayCommand(StopAll, CanStopAllPolling);
        // Adding a device is allowed only until disposal has started.
        AddDeviceCommand = new RelayCommand(AddDevice, () => _disposeStarted == 0);
        AddSerialDeviceCommand = new RelayCommand(AddSerialDevice, () => _disposeStarted == 0);
        AddTaskCommand = new RelayCommand(AddTask, UiCanSelectTask);
        RemoveDeviceCommand = new AsyncCommand(RemoveDeviceAsync, UiReadyForTask);
        RemoveTaskCommand = new AsyncCommand(RemoveTaskAsync, UiCanRunTask);
        // Scan, send, cycle and listen all go through RunBusScanAsync, so the most recently
        // started one is what WaitForBusScanAsync waits for.
        ScanUnitsCommand = new AsyncCommand(() => RunBusScanAsync(ScanSelectedBusAsync), UiCanStart);
        ScanBaudRatesCommand = new AsyncCommand(() => RunBusScanAsync(ScanBaudRatesAsync), UiCanStartSerial);
        SendManualRtuCommand = new AsyncCommand(() => RunBusScanAsync(SendManualRtuAsync), UiCanOperateProtocol);
        ScanRawBaudRatesCommand = new AsyncCommand(() => RunBusScanAsync(ScanRawBaudRatesAsync), UiCanOperateProtocol);
        RunManualSerialCycleCommand = new AsyncCommand(() => RunBusScanAsync(RunManualSerialCycleAsync), UiCanOperateProtocol);
        ListenSerialCommand = new AsyncCommand(() => RunBusScanAsync(ListenSerialAsync), UiCanStartSerial);
        StopScanCommand = new AsyncCommand(StopScanAsync, UiCanStopScan);
        // Exports and template actions are wrapped in RunReported, so an exception becomes an
        // ERROR event instead of escaping the command.
        ExportScanResultsCommand = new RelayCommand(() => RunReported(ExportScanResults), UiCanExportScanResults);
        ExportSerialHistoryCommand = new RelayCommand(() => RunReported(ExportSerialHistory), UiCanExportSerialHistory);
        ClearSerialHistoryCommand = new RelayCommand(UiClearSerialHistory, UiCanClearSerialHistory);
        SaveSerialTemplateCommand = new RelayCommand(() => RunReported(SaveSerialTemplate));
        LoadSerialTemplateCommand = new RelayCommand(() => RunReported(LoadSerialTemplate));
        ExportTrafficCommand = new RelayCommand(() => RunReported(ExportTraffic), UiCanExportTraffic);
        ToggleTrafficCommand = new RelayCommand(ToggleTraffic);
        ClearTrafficCommand = new RelayCommand(ClearTraffic);
        ClearTrafficFiltersCommand = new RelayCommand(ClearTrafficFilters);
        ExportTrendCommand = new RelayCommand(() => RunReported(ExportTrend), UiCanExportTrend);
        ClearEventsCommand = new RelayCommand(UiClearEvents);
        AcknowledgeAlarmCommand = new RelayCommand(AcknowledgeSelectedAlarm, UiCanAcknowledgeAlarm);
        AcknowledgeAllAlarmsCommand = new RelayCommand(AcknowledgeAllAlarms, UiCanAcknowledgeAlarms);
        ClearAlarmHistoryCommand = new RelayCommand(ClearRecoveredAlarmHistory, UiCanClearResolvedAlarms);
        ExportAlarmsCommand = new RelayCommand(() => RunReported(ExportAlarms), UiCanExportAlarms);
        ClearAlarmFilterCommand = new RelayCommand(UiClearAlarmFilter);

        // A DispatcherTimer fires on the thread that created it, so the tick handler can update
        // bound properties directly.
        _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _statusTimer.Tick += OnStatusTimerTick;
        _statusTimer.Start();
        // Fire-and-forget: the constructor does not wait, and InitializeLicenseAsync logs every
        // failure except cancellation itself.
        _ = InitializeLicenseAsync();
    }

    public ObservableCollection<DeviceViewModel> Devices { get; } = [];
    public ObservableCollection<NavigationNodeViewModel> NavigationRoots { get; } = [];
    public ObservableCollection<ScanResultRow> ScanResults { get; } = [];
    public ObservableCollection<SerialTrafficHistoryRow> SerialTrafficHistory { get; } = [];
    public ObservableCollection<TrafficRow> TrafficRows { get; } = [];
    public ObservableCollection<ProtocolFieldRow> ProtocolFields { get; } = [];
    public ObservableCollection<AlarmEventViewModel> AlarmEvents { get; } = [];
    public ObservableCollection<string> Events { get; } = [];
    public ICollectionView AlarmView { get; }
    public ICollectionView TrafficView { get; }
    public LicenseManager LicenseManager => _licenseManager;
    public ITelemetryService Telemetry => _telemetry;
    /// <summary>
    /// These strings must match the cases in the AlarmView filter; "全部" is the default case that
    /// shows everything.
    /// </summary>
    public IReadOnlyList<string> AlarmFilterOptions { get; } = ["全部", "活动", "未确认", "已恢复"];
    public IReadOnlyList<string> TrafficDirectionOptions { get; } = ["全部", "TX", "RX", "错误"];
    /// <summary>
    /// Only the four read functions are offered, because a scan probes units by reading.
    /// </summary>
    public IReadOnlyList<ModbusFunction> ScanFunctions { get; } =
        [ModbusFunction.ReadCoils, ModbusFunction.ReadDiscreteInputs, ModbusFunction.ReadHoldingRegisters, ModbusFunction.ReadInputRegisters];
    public IReadOnlyList<SerialPayloadFormat> PayloadFormats { get; } = Enum.GetValues<SerialPayloadFormat>();
    public IReadOnlyList<SerialMatchMode> MatchModes { get; } = Enum.GetValues<SerialMatchMode>();

    public AsyncCommand ConnectCommand { get; }
    public AsyncCommand DisconnectCommand { get; }
    public AsyncCommand ConnectAllCommand { get; }
    public AsyncCommand DisconnectAllCommand { get; }
    public RelayCommand StartAllPollingCommand { get; }
    public RelayCommand StopAllPollingCommand { get; }
    public RelayCommand AddDeviceCommand { get; }
    public RelayCommand AddSerialDeviceCommand { get; }
    public RelayCommand AddTaskCommand { get; }
    public AsyncCommand RemoveDeviceCommand { get; }
    public AsyncCommand RemoveTaskCommand { get; }
    public AsyncCommand ScanUnitsCommand { get; }
    public AsyncCommand ScanBaudRatesCommand { get; }
    public AsyncCommand SendManualRtuCommand { get; }
    public AsyncCommand ScanRawBaudRatesCommand { get; }
    public AsyncCommand RunManualSerialCycleCommand { get; }
    public AsyncCommand ListenSerialCommand { get; }
    public AsyncCommand StopScanCommand { get; }
    public RelayCommand ExportScanResultsCommand { get; }
    public RelayCommand ExportSerialHistoryCommand { get; }
    public RelayCommand ClearSerialHistoryCommand { get; }
    public RelayCommand SaveSerialTemplateCommand { get; }
    public RelayCommand LoadSerialTemplateCommand { get; }
    public RelayCommand ExportTrafficCommand { get; }
    public RelayCommand ToggleTrafficCommand { get; }
    public RelayCommand ClearTrafficCommand { get; }
    public RelayCommand ClearTrafficFiltersCommand { get; }
    public RelayCommand ExportTrendCommand { get; }
    public RelayCommand ClearEventsCommand { get; }
    public RelayCommand AcknowledgeAlarmCommand { get; }
    public RelayCommand AcknowledgeAllAlarmsCommand { get; }
    public RelayCommand ClearAlarmHistoryCommand { get; }
    public RelayCommand ExportAlarmsCommand { get; }
    public RelayCommand ClearAlarmFilterCommand { get; }

    public DeviceViewModel? SelectedDevice
    {
        get => _selectedDevice;
        set
        {
            // Set returns false when the value is unchanged, so the follow-up steps run only on a
            // real change.
            if (!Set(ref _selectedDevice, value)) return;
            // The selected task always belongs to the selected device, and the bus scan's baud
            // rate follows a serial device's own.
            if (SelectedTask?.Device != value) SelectedTask = GetPreferredTask(value);
            // Selecting a serial device overwrites the scan baud selection with that device's
            // rate, replacing any earlier choice, including "自动".
            if (value is { IsSerial: true }) ScanBaudRateSelection = value.BaudRate;
            RefreshCommands();
            RefreshInteractionContext();
        }
    }

    public PollingTaskViewModel? SelectedTask
    {
        get => _selectedTask;
        set
        {
            if (!Set(ref _selectedTask, value)) return;
            // The choice is remembered per device and per station, so navigating back returns to it.
            if (value is not null)
            {
                _lastSelectedTasks[value.Device] = value;
                _lastSelectedStationTasks[(value.Device, value.UnitId)] = value;
            }
            // CurrentTaskStatus is derived from SelectedTask, so its change is raised here by
            // hand.
            OnPropertyChanged(nameof(CurrentTaskStatus));
            RefreshCommands();
            RefreshInteractionContext();
        }
    }

    public bool Busy { get => _busy; set { if (Set(ref _busy, value)) { RefreshCommands(); RefreshInteractionContext(); } } }
    public bool IsScanning { get => _isScanning; private set { if (Set(ref _isScanning, value)) { RefreshCommands(); RefreshInteractionContext(); } } }
    public double ScanProgress { get => _scanProgress; private set => Set(ref _scanProgress, value); }
    public string ScanProgressText { get => _scanProgressText; private set => Set(ref _scanProgressText, value); }
    public string ScanStatus { get => _scanStatus; private set => Set(ref _scanStatus, value); }
    public DeviceViewModel? BusScanResultDevice { get => _busScanResultDevice; private set => Set(ref _busScanResultDevice, value); }
    public DeviceViewModel? BusScanProgressDevice { get => _busScanProgressDevice; private set => Set(ref _busScanProgressDevice, value); }
    public string ScanFirst { get => _scanFirst; set => Set(ref _scanFirst, value); }
    public string ScanLast { get => _scanLast; set => Set(ref _scanLast, value); }
    public string ScanDelay { get => _scanDelay; set => Set(ref _scanDelay, value); }
    public string ScanAddress { get => _scanAddress; set => Set(ref _scanAddress, value); }
    public string ScanQuantity { get => _scanQuantity; set => Set(ref _scanQuantity, value); }
    public ModbusFunction ScanFunction { get => _scanFunction; set => Set(ref _scanFunction, value); }
    public string ScanConfirmationAttempts { get => _scanConfirmationAttempts; set => Set(ref _scanConfirmationAttempts, value); }
    public string BaudCandidates { get => _baudCandidates; set => Set(ref _baudCandidates, value); }
    public string ScanParityCandidates { get => _scanParityCandidates; set => Set(ref _scanParityCandidates, value); }
    public string ScanDataBitsCandidates { get => _scanDataBitsCandidates; set => Set(ref _scanDataBitsCandidates, value); }
    public string ScanStopBitsCandidates { get => _scanStopBitsCandidates; set => Set(ref _scanStopBitsCandidates, value); }
    /// <summary>
    /// IsAutomaticBaudScan is derived from this value, so it is raised along with it.
    /// </summary>
    public string ScanBaudRateSelection { get => _scanBaudRateSelection; set { if (Set(ref _scanBaudRateSelection, value)) OnPropertyChanged(nameof(IsAutomaticBaudScan)); } }
    /// <summary>"自动" asks the unit scan to detect the serial parameters first.</summary>
    public bool IsAutomaticBaudScan => ScanBaudRateSelection == "自动";
    public SerialPayloadFormat ManualPayloadFormat { get => _manualPayloadFormat; set => Set(ref _manualPayloadFormat, value); }
    public SerialMatchMode ManualMatchMode { get => _manualMatchMode; set => Set(ref _manualMatchMode, value); }
    public string ManualRtuRequest { get => _manualRtuRequest; set => Set(ref _manualRtuRequest, value); }
    public string ManualExpectedResponse { get => _manualExpectedResponse; set => Set(ref _manualExpectedResponse, value); }
    public string ManualResponseMask { get => _manualResponseMask; set => Set(ref _manualResponseMask, value); }
    public string ManualRtuResponse { get => _manualRtuResponse; private set => Set(ref _manualRtuResponse, value); }
    public string ManualResponseTimeout { get => _manualResponseTimeout; set => Set(ref _manualResponseTimeout, value); }
    public string ManualInterByteTimeout { get => _manualInterByteTimeout; set => Set(ref _manualInterByteTimeout, value); }
    public string ManualRepeatCount { get => _manualRepeatCount; set => Set(ref _manualRepeatCount, value); }
    public string ManualRepeatInterval { get => _manualRepeatInterval; set => Set(ref _manualRepeatInterval, value); }
    public bool ManualRtuAutoCrc { get => _manualRtuAutoCrc; set => Set(ref _manualRtuAutoCrc, value); }
    public bool ManualRtuWriteEnabled { get => _manualRtuWriteEnabled; set => Set(ref _manualRtuWriteEnabled, value); }
    public bool TrafficPaused { get => _trafficPaused; private set => Set(ref _trafficPaused, value); }
    public string TrafficStatus { get => _trafficStatus; private set => Set(ref _trafficStatus, value); }
    public string TrafficDeviceFilter { get => _trafficDeviceFilter; set { if (Set(ref _trafficDeviceFilter, value)) TrafficView.Refresh(); } }
    public string TrafficDirectionFilter { get => _trafficDirectionFilter; set { if (Set(ref _trafficDirectionFilter, value)) TrafficView.Refresh(); } }
    public string TrafficFunctionFilter { get => _trafficFunctionFilter; set { if (Set(ref _trafficFunctionFilter, value)) TrafficView.Refresh(); } }
    public string TrafficTextFilter { get => _trafficTextFilter; set { if (Set(ref _trafficTextFilter, value)) TrafficView.Refresh(); } }
    /// <summary>
    /// Selecting a row parses it at once; clearing the selection passes null to ParseTraffic.
    /// </summary>
    public TrafficRow? SelectedTrafficRow { get => _selectedTrafficRow; set { if (Set(ref _selectedTrafficRow, value)) ParseTraffic(value); } }
    public string AlarmFilter { get => _alarmFilter; set { if (Set(ref _alarmFilter, value)) AlarmView.Refresh(); } }
    public AlarmEventViewModel? SelectedAlarmEvent { get => _selectedAlarmEvent; set { if (Set(ref _selectedAlarmEvent, value)) RefreshAlarmCommands(); } }
    public string? CurrentProjectPath { get => _currentProjectPath; private set => Set(ref _currentProjectPath, value); }
    public string ProjectStatus { get => _projectStatus; private set => Set(ref _projectStatus, value); }
    public bool ShowFileToolbar { get => _showFileToolbar; set => Set(ref _showFileToolbar, value); }
    public bool ShowConnectionToolbar { get => _showConnectionToolbar; set => Set(ref _showConnectionToolbar, value); }
    public bool ShowRunToolbar { get => _showRunToolbar; set => Set(ref _showRunToolbar, value); }
    public bool ShowRecordToolbar { get => _showRecordToolbar; set => Set(ref _showRecordToolbar, value); }
    public bool ShowPointTableToolbar { get => _showPointTableToolbar; set => Set(ref _showPointTableToolbar, value); }
    public bool IsCompactToolbar { get => _isCompactToolbar; set => Set(ref _isCompactToolbar, value); }
    public bool ShowPointAnalysisView { get => _showPointAnalysisView; set => Set(ref _showPointAnalysisView, value); }
    public string OperationFeedback { get => _operationFeedback; private set => Set(ref _operationFeedback, value); }
    public string InteractionHint { get => _interactionHint; private set => Set(ref _interactionHint, value); }

    /// <summary>
    /// These totals are recomputed over all devices and tasks on every read, and their getters
    /// raise no change notification of their own.
    /// </summary>
    public int ConnectedDeviceCount => Devices.Count(device => device.IsConnected);
    public int PollingTaskCount => Devices.SelectMany(device => device.Tasks).Count(task => task.IsPolling);
    public int RecordingTaskCount => Devices.SelectMany(device => device.Tasks).Count(task => task.IsRecording);
    public int ActiveAlarmCount => AlarmEvents.Count(alarm => alarm.IsActive);
    public long CommunicationErrorCount => Devices.Sum(device => device.FailedRequests);
    public string CommunicationSuccessRate
    {
        get
        {
            var total = Devices.Sum(device => device.SuccessfulRequests + device.FailedRequests);
            // With 95 successes and 5 failures, total is 100 and the text is "95.0%". With no
            // requests yet, a dash is shown instead of dividing by zero.
            return total == 0 ? "—" : $"{Devices.Sum(device => device.SuccessfulRequests) * 100d / total:F1}%";
        }
    }
    public string CurrentTaskStatus => SelectedTask?.Status ?? "";
    public string LicenseStatusText
    {
        get
        {
            var snapshot = _licenseManager.Snapshot;
            // A perpetual plan or a missing expiry shows no date; otherwise the local expiry date
            // is appended after " · ".
            var expiry = snapshot.Plan == LicensePlan.Perpetual || snapshot.ExpiresAt is null ? "" : $" · {snapshot.ExpiresAt.Value.ToLocalTime():yyyy-MM-dd}";
            return AppLanguageManager.Format("授权：{0} · {1}{2}", "License: {0} · {1}{2}",
                AppLanguageManager.T(LicenseCenterViewModel.PlanName(snapshot.Plan)), AppLanguageManager.T(LicenseCenterViewModel.StateName(snapshot.State)), expiry);
        }
    }

    public (bool Allowed, string Message) CheckCapability(Capability capability)
    {
        var allowed = _licenseManager.IsAllowed(capability, out var reason);
        // The message is empty when the action is allowed. A blank reason is replaced by a generic
        // prompt, and a given reason is passed through translation.
        return (allowed, allowed ? "" : AppLanguageManager.Format("当前授权不允许此操作：{0}", "The current license does not allow this operation: {0}",
            string.IsNullOrWhiteSpace(reason) ? AppLanguageManager.T("请在授权中心激活或购买。") : AppLanguageManager.T(reason)));
    }

    /// <summary>
    /// The check a running task makes before each operation; a refusal is also logged.
    /// </summary>
    private (bool Allowed, string Message) CheckCapabilityForOperation(Capability capability)
    {
        var result = CheckCapability(capability);
        // The event is posted, not added directly, so this check can run on a background thread.
        if (!result.Allowed) _uiContext.Post(_ => AddEvent("LICENSE", result.Message), null);
        return result;
    }

    private void EnsureCapability(Capability capability)
    {
        var (allowed, message) = CheckCapability(capability);
        // The thrown message is the localized refusal; RunReported and the window's Run helpers
        // show it to the user.
        if (!allowed) throw new InvalidOperationException(message);
    }

    private async Task InitializeLicenseAsync()
    {
        // Cancellation is ignored; any other failure is logged as a LICENSE event with a
        // translated message.
        try { await _licenseManager.InitializeAsync(_lifetimeCancellation.Token); }
        catch (Exception ex) when (ex is not OperationCanceledException) { AddEvent("LICENSE", AppLanguageManager.T(ex.Message)); }
    }

    private void OnLicenseSnapshotChanged(LicenseSnapshot snapshot) => _uiContext.Post(_ =>
    {
        // Snapshot changes that arrive after disposal has started are dropped.
        if (_disposeStarted != 0) return;
        OnPropertyChanged(nameof(LicenseStatusText));
        RefreshCommands();
    }, null);

    public void ReportConfigurationChanged(string message) => AddEvent("CONFIG", message);

    private void RunReported(Action action)
    {
        // Any exception becomes an ERROR event carrying the translated message, so nothing
        // propagates to the caller.
        try { action(); }
        catch (Exception ex) { AddEvent("ERROR", AppLanguageManager.T(ex.Message)); }
    }

    /// <summary>
    /// Bus scan window operations: "units", "raw-baud", "send", "cycle" and "listen", under the
    /// rules of the matching scan commands, applied to the given device.
    /// </summary>
    public bool CanExecuteBusScanOperation(DeviceViewModel device, string operation) =>
        Devices.Contains(device) && operation switch
        {
            "units" => UiCanStart(device),
            "listen" => UiCanStartSerial(device),
            _ => UiCanOperateProtocol(device)
        };

    /// <summary>
    /// Applies the window's draft, runs the operation against that device and returns the baud
    /// selection in force afterwards, which a detection may have changed.
    /// </summary>
    public async Task<string> ExecuteBusScanOperationAsync(DeviceViewModel device, string operation, Action applyDraft)
    {
        // Checked again at execution time, because the window's state may be stale by the time the
        // user acts.
        if (!CanExecuteBusScanOperation(device, operation))
            throw new InvalidOperationException("当前不能执行该扫描操作，请等待正在运行的操作结束。");
        // CanExecuteBusScanOperation sends unknown operations to UiCanOperateProtocol, but here an
        // unknown operation throws ArgumentOutOfRangeException before any device is recorded.
        Func<Task> run = operation switch
        {
            "units" => ScanSelectedBusAsync,
            "raw-baud" => ScanRawBaudRatesAsync,
            "send" => SendManualRtuAsync,
            "cycle" => RunManualSerialCycleAsync,
            "listen" => ListenSerialAsync,
            _ => throw new ArgumentOutOfRangeException(nameof(operation))
        };
        // Recorded before the draft is applied and the operation runs. The finally block clears it
        // and refreshes commands even when the operation fails.
        _busScanOperationDevice = device;
        try
        {
            applyDraft();
            await RunBusScanAsync(run);
            // Read after the await, so it reflects any baud rate that a detection chose during the
            // run.
            return ScanBaudRateSelection;
        }
        finally
        {
            _busScanOperationDevice = null;
            RefreshCommands();
        }
    }

    /// <summary>
    /// Stores the started task so a later WaitForBusScanAsync can wait for it, and returns that
    /// same task to the command.
    /// </summary>
    private Task RunBusScanAsync(Func<Task> operation) => _busScanTask = operation();

    private async Task WaitForBusScanAsync()
    {
        // Any failure of the scan is swallowed here; the caller only needs the scan to have
        // finished.
        try { await _busScanTask; }
        catch (Exception) { }
    }

    private void CancelActiveScan()
    {
        try { _scanCancellation?.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    private void BeginBusScanPresentation(DeviceViewModel device)
    {
        BusScanProgressDevice = device;
        ScanProgress = 0;
        ScanProgressText = "";
    }

    private void ResetBusScanResults(DeviceViewModel device)
    {
        // Clearing results and naming their device together keeps the exported rows tied to the
        // device that produced them.
        ScanResults.Clear();
        BusScanResultDevice = device;
        // The export rule depends on the results, so its enabled state is refreshed here.
        ExportScanResultsCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Errors and warnings stay in the status line for ten seconds; other events for three.
    /// </summary>
    private void UpdateOperationFeedback(string type, string message)
    {
        OperationFeedback = message;
        // For example, an ERROR at 12:00:00 expires at 12:00:10 and is cleared by the first
        // ExpireOperationFeedback call made at or after that time.
        _operationFeedbackExpires = DateTimeOffset.Now + TimeSpan.FromSeconds(type is "ERROR" or "LICENSE" or "CSV-WARN" ? 10 : 3);
    }

    private void ExpireOperationFeedback(DateTimeOffset now)
    {
        // With no pending expiry, nothing changes.
        if (_operationFeedbackExpires is { } expires && now >= expires)
        {
            OperationFeedback = "";
            _operationFeedbackExpires = null;
        }
    }

    /// <summary>
    /// The hint beside the toolbar tells what the selected device allows next.
    /// </summary>
    private void RefreshInteractionContext()
    {
        // The cases are tested in order. Busy wins over scan and connection state, and the polling
        // hint appears only for a connected device that is not scanning.
        InteractionHint = AppLanguageManager.T(SelectedDevice switch
        {
            null => "",
            _ when Busy => "连接操作正在进行，请稍候",
            { IsExclusiveScanActive: true } => "设备正在扫描，请等待或停止扫描",
            { IsConnected: false } => "请先连接设备，再读取或启动轮询",
            _ when SelectedTask?.IsPolling == true => "轮询进行中；停止轮询后可读取一次",
            _ => "设备已连接；可以读取或断开连接"
        });
    }
}
