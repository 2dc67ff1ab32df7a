/*
 * Binds one polling window to a device and runs Modbus reads against it. The unit, function,
 * address and quantity fields become a read request, which is sent once or in a timed loop. Each
 * reply is decoded into DataRows, raw register rows, trend points, alarm notifications and
 * optional CSV records. Every point-layout change goes through CommitLayout, which rebuilds the
 * rows, carries their state over and advances _configurationEpoch; reads and writes capture that
 * epoch and drop or refuse their result once it has moved. Polling, stopping, recording and
 * writing each keep their task in a field, so a repeated call joins the running task. DisposeAsync
 * cancels and awaits all of them before it ends alarms and unhooks the device.
 */
using Renvatec.Application;
using Renvatec.Protocol;
using Renvatec.Presentation.Wpf.Localization;
using Renvatec.Domain;
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.Globalization;
namespace Renvatec.Presentation.Wpf;
public sealed class PollingTaskViewModel : BindableBase, IAsyncDisposable
{
    /// <summary>
    /// Busy flags for a single read in progress and for a poll stop in progress. Their setters
    /// refresh the button labels and every command's can-execute state, so conflicting actions stay
    /// disabled until the request in flight ends.
    /// </summary>
    private bool _isReadingOnce;
    private bool _isStoppingPolling;
    /// <summary>
    /// Stays 0 until DisposeAsync runs, then becomes 1. It is an int so that it can be set with
    /// Interlocked.Exchange. IsClosing, the recording commands, WriteDataRowAsync and
    /// CreateBulkParsePlan all test it.
    /// </summary>
    private int _disposeStarted;
    private readonly DeviceViewModel _device;
    private readonly IConfirmationService _confirmation;
    /// <summary>
    /// Receives (category, message) pairs such as CONFIG, RX, POLL, CSV, CSV-WARN, WRITE-REQUEST,
    /// WRITE-ACK, WRITE-OK and ERROR, which this class raises at each step of its work.
    /// </summary>
    private readonly Action<string, string> _eventSink;
    /// <summary>
    /// Returns whether a capability is allowed, plus a message. EnsureCapability turns a refusal
    /// into an InvalidOperationException, and the polling loop re-asks on every cycle, so a
    /// withdrawn permission stops a running poll.
    /// </summary>
    private readonly Func<Capability, (bool Allowed, string Message)> _licenseCheck;
    private readonly Action<AlarmNotification> _alarmSink;
    private readonly ITelemetryService _telemetry;
    /// <summary>
    /// Created on first access of ParameterList and reused after that.
    /// </summary>
    private ParameterListModel? _parameterList;
    public bool IsReadingOnce
    {
        get => _isReadingOnce;
        private set
        {
            if (Set(ref _isReadingOnce, value))
            {
                RefreshRunActionState();
            }
        }
    }

    public bool IsStoppingPolling
    {
        get => _isStoppingPolling;
        private set
        {
            if (Set(ref _isStoppingPolling, value))
            {
                RefreshRunActionState();
            }
        }
    }

    /// <summary>
    /// Shared guard for Read Once and Start Polling. It keeps a single read and a polling session
    /// from overlapping, and it blocks new work while the window closes, the device is
    /// disconnected, scanning, or connecting or disconnecting.
    /// </summary>
    private bool CanBeginReading => !IsClosing
        && !IsPolling
        && !IsStoppingPolling
        && !IsReadingOnce
        && _device.IsConnected
        && !_device.IsExclusiveScanActive
        && !_device.IsConnectionBusy;

    /// <summary>
    /// Switches to the in-progress wording while IsReadingOnce is true; RefreshRunActionState
    /// raises its change notice.
    /// </summary>
    public string ReadActionLabel => AppLanguageManager.Format(
        IsReadingOnce ? "读取中…" : "读取一次",
        IsReadingOnce ? "Reading…" : "Read Once");

    /// <summary>
    /// The checks run in priority order and the first match wins. For example, a window that is
    /// closing while it polls shows the closing message, not the polling one. The connected case
    /// names both the device and this window.
    /// </summary>
    public string RunActionHint
    {
        get
        {
            if (IsClosing) return AppLanguageManager.Format("分组正在关闭，不能开始读取或轮询。", "The group is closing; new reads and polling cannot start.");
            if (IsStoppingPolling) return AppLanguageManager.Format("正在停止轮询，请等待当前请求结束。", "Stopping polling; waiting for the current request to finish.");
            if (IsReadingOnce) return AppLanguageManager.Format("正在读取一次，请等待当前请求结束。", "Reading once; wait for the current request to finish.");
            if (IsPolling) return AppLanguageManager.T("轮询进行中；停止轮询后可读取一次");
            if (_device.IsConnectionBusy) return AppLanguageManager.Format("正在连接或断开设备，请稍候。", "Connecting or disconnecting the device; please wait.");
            if (_device.IsExclusiveScanActive) return AppLanguageManager.T("设备正在扫描，请等待或停止扫描");
            return _device.IsConnected
                ? AppLanguageManager.Format("读取与轮询对象：{0} / {1}", "Read and poll: {0} / {1}", _device.Name, Name)
                : AppLanguageManager.T("请先连接设备，再读取或启动轮询");
        }
    }

    /// <summary>
    /// Every input of CanBeginReading funnels through here. It re-announces the labels and hint
    /// that depend on the busy flags, then re-evaluates all command guards. A new busy flag that
    /// skips this call would leave buttons enabled or disabled on stale state.
    /// </summary>
    private void RefreshRunActionState()
    {
        OnPropertyChanged(nameof(ReadActionLabel));
        OnPropertyChanged(nameof(PollingActionLabel));
        OnPropertyChanged(nameof(PollingActionText));
        OnPropertyChanged(nameof(RunActionHint));
        RefreshCommands();
    }

    /// <summary>
    /// A null or empty property name is the WPF signal that every property changed, so it is
    /// handled like a change to one of the three device properties that feed CanBeginReading. Other
    /// device changes are ignored.
    /// </summary>
    private void DeviceRunStateChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        if (string.IsNullOrEmpty(args.PropertyName)
            || args.PropertyName is nameof(DeviceViewModel.IsConnected)
                or nameof(DeviceViewModel.IsExclusiveScanActive)
                or nameof(DeviceViewModel.IsConnectionBusy))
        {
            RefreshRunActionState();
        }
    }

    /// <summary>
    /// Ignores rows that belong to another window and only logs a CONFIG event naming this window
    /// and the row.
    /// </summary>
    public void NotifyPointFavoriteChanged(DataRow row)
    {
        if (!DataRows.Contains(row))
        {
            return;
        }

        // Passes a Chinese/English text pair to AppLanguageManager.Format, as most user-facing
        // messages in this class do.
        _eventSink(
            "CONFIG",
            AppLanguageManager.Format("{0}: 更新点位收藏 {1}", "{0}: favorite updated for {1}", Name, row.Name));
    }

    /// <summary>
    /// True once any read has succeeded since the last source change; InvalidatePointSource and a
    /// source-changing CommitLayout reset it to false.
    /// </summary>
    public bool HasSuccessfulData => _lastSuccessfulRead.HasValue;

    /// <summary>
    /// Data counts as stale when quality is not Good, when the device is disconnected, or when the
    /// last success is older than StaleThreshold measured against _freshnessNow. Because
    /// _freshnessNow moves only on a successful read or on RefreshDataAge, the age condition
    /// appears only when something calls RefreshDataAge periodically.
    /// </summary>
    public bool IsDataStale => HasSuccessfulData
        && (CurrentQuality != DataQuality.Good || !_device.IsConnected || _freshnessNow - _lastSuccessfulRead!.Value > StaleThreshold);

    /// <summary>
    /// Three poll intervals, never less than 3 s. An unparsable interval counts as 1000 ms, and
    /// anything under 50 ms counts as 50. Examples: "2000" gives 6000 ms, "500" gives 1500 raised
    /// to 3000 ms, and "abc" gives 3000 ms. The long multiply keeps a huge interval from
    /// overflowing int.
    /// </summary>
    private TimeSpan StaleThreshold => TimeSpan.FromMilliseconds(
        Math.Max(3000L, (int.TryParse(Interval, out var interval) ? Math.Max(50, interval) : 1000) * 3L));

    /// <summary>
    /// The age is truncated to whole seconds and clamped at 0. For example, 2.9 s after the last
    /// success the text shows 2.
    /// </summary>
    public string DataFreshnessText => HasSuccessfulData
        ? AppLanguageManager.Format(
            IsDataStale ? "历史值 / 已过期 · 最近成功更新：{0} 秒前" : "实时值 · 最近成功更新：{0} 秒前",
            IsDataStale ? "Historical / expired · Last successful update: {0} s ago" : "Live · Last successful update: {0} s ago",
            Math.Max(0, (long)(_freshnessNow - _lastSuccessfulRead!.Value).TotalSeconds))
        : AppLanguageManager.T("尚无有效数据");

    /// <summary>
    /// Shows the last read time and the StaleThreshold seconds with at most one decimal, so users
    /// see when values turn historical.
    /// </summary>
    public string DataFreshnessDetail => HasSuccessfulData
        ? AppLanguageManager.Format(
            "最后成功读取 {0:HH:mm:ss}；超过 {1:0.#} 秒或通信不可用时，显示保留的历史值。",
            "Last successful read {0:HH:mm:ss}; after {1:0.#} s or communication failure, values are retained as history.",
            _lastSuccessfulRead, StaleThreshold.TotalSeconds)
        : AppLanguageManager.T("连接设备后，读取一次或开始轮询。");

    /// <summary>
    /// Returns one of three colour strings: one for no data yet, one for stale data and one for
    /// live data.
    /// </summary>
    public string DataFreshnessBrush => !HasSuccessfulData ? "#667085"
        : IsDataStale ? "#9A6700" : "#147D64";

    public string PollingActionLabel => AppLanguageManager.Format(
        IsStoppingPolling ? "停止中…" : IsPolling ? "停止轮询" : "开始轮询",
        IsStoppingPolling ? "Stopping…" : IsPolling ? "Stop Polling" : "Start Polling");

    public string RecordingActionLabel => AppLanguageManager.T(IsRecording ? "停止 CSV" : "CSV 记录");

    /// <summary>
    /// These properties are computed on every get and have no backing fields, so each read, quality
    /// change and RefreshDataAge tick must re-announce them or the bindings keep their old text.
    /// </summary>
    private void RefreshFreshnessProperties()
    {
        foreach (var property in new[] { nameof(HasSuccessfulData), nameof(IsDataStale), nameof(DataFreshnessText), nameof(DataFreshnessDetail), nameof(DataFreshnessBrush), nameof(PollingActionLabel), nameof(RecordingActionLabel) })
        {
            OnPropertyChanged(property);
        }
    }

    /// <summary>
    /// The "now" that age and staleness are measured against. Successful reads and RefreshDataAge
    /// set it, so getters never read the system clock themselves.
    /// </summary>
    private DateTimeOffset _freshnessNow = DateTimeOffset.Now;
    /// <summary>
    /// Turns per-point alarm levels, keyed by PointAlarmKey, into activation and clearing
    /// transitions. It is cleared on dispose.
    /// </summary>
    private readonly AlarmStateTracker _alarmTracker = new();
    private string _name;
    private string _unitId = "1";
    private string _address = "0";
    private AddressDisplayMode _addressDisplayMode = AddressDisplayMode.ProtocolZeroBased;
    private string _quantity = "10";
    private string _interval = "1000";
    private string _bulkWriteValues = "0,0";
    private DisplayDataType _displayDataType = DisplayDataType.UInt16;
    private ByteOrder _byteOrder = ByteOrder.Abcd;
    private string _scale = "1";
    private string _offset = "0";
    private string _unit = "";
    private string _pointNames = "";
    private string _lowAlarm = "";
    private string _highAlarm = "";
    /// <summary>
    /// Every point definition of the window, including the inactive ones outside the current read
    /// range. CommitLayout replaces it, and CapturePointDefinitions merges it with the edits held
    /// in visible rows.
    /// </summary>
    private List<WorkspaceDataPoint> _pointDefinitions = [];
    /// <summary>
    /// One alarm evaluator per point id, created on first use in Render. EndPointAlarm removes a
    /// point's evaluator, so the point's hysteresis and debounce state start over afterwards.
    /// </summary>
    private readonly Dictionary<Guid, PointAlarmEvaluator> _pointAlarms = [];
    /// <summary>
    /// The last decoded sample per visible point. CommitLayout prunes entries for rows that leave,
    /// and a source change clears the whole map.
    /// </summary>
    private readonly Dictionary<Guid, PointSample> _pointSamples = [];
    private string _lowHysteresis = "0";
    private string _highHysteresis = "0";
    private string _consecutiveSamples = "1";
    private string _decimalPlaces = "";
    private bool _isRecording;
    private CsvDataRecorder? _csvRecorder;
    private string _csvStatus = AppLanguageManager.T("CSV 已停止");
    private string _status = "待执行";
    private bool _isPolling;
    /// <summary>
    /// Null means there is no valid data for the current source. LastUpdateText, the freshness
    /// properties and RecalculateCachedValues all depend on it.
    /// </summary>
    private DateTimeOffset? _lastSuccessfulRead;
    private DataRow? _selectedDataRow;
    private ReadFunctionOption _selectedFunction;
    private bool _isTrendVisible = true;
    private bool _isTrendPanelVisible = true;
    /// <summary>
    /// Token source for the current polling session only. StartPollingAsync creates a new one, and
    /// StopPollingCoreAsync cancels and disposes it.
    /// </summary>
    private CancellationTokenSource? _pollCancellation;
    /// <summary>
    /// Each long operation keeps its task here so that a second call returns the running task and
    /// DisposeCoreAsync can await them all. Each starts as Task.CompletedTask, so IsCompleted
    /// checks pass before the first use.
    /// </summary>
    private Task _pollTask = Task.CompletedTask;
    private Task _stopPollingTask = Task.CompletedTask;
    private Task? _disposeTask;
    /// <summary>
    /// Cancels single reads, writes and the post-write refresh when the window is disposed. Polling
    /// has its own source.
    /// </summary>
    private readonly CancellationTokenSource _operationsCancellation = new();
    private Task _writeTask = Task.CompletedTask;
    private Task _stopRecordingTask = Task.CompletedTask;
    private DateTimeOffset _pollStartedAt;
    private long _pollRequests;
    private long _pollSuccesses;
    private DateTimeOffset _recordingStartedAt;
    /// <summary>
    /// Makes sure one recording session raises at most one CSV-WARN event; StartRecording resets
    /// it.
    /// </summary>
    private bool _csvLossReported;
    private DataQuality _currentQuality = DataQuality.Stale;
    /// <summary>
    /// A copy of the last register reply, two bytes per register in request order. It is empty for
    /// coil and discrete-input tasks, before the first read and after a source change;
    /// RawRegisterRows, point analysis and CSV multi-parse results read from it.
    /// </summary>
    private byte[] _lastRegisterData = [];
    /// <summary>
    /// Advanced by every layout commit and every source invalidation. A read or write that captured
    /// an older value knows the rows it would touch may no longer match its request.
    /// </summary>
    private long _configurationEpoch;
    /// <summary>
    /// While true, setter side effects that rebuild rows or drop data are skipped. This lets
    /// several fields be restored at once before a single rebuild.
    /// </summary>
    private bool _suspendPointUpdates;
    /// <summary>
    /// Id of the row shown in the trend. When it is null or matches no row, TrendDataRow falls back
    /// to the first row.
    /// </summary>
    private Guid? _trendPointId;
    private PointAnalysisRow? _selectedPointAnalysis;

    public Guid WindowId { get; private set; } = Guid.NewGuid();
    public ObservableCollection<DataRow> DataRows { get; } = [];
    public ObservableCollection<TrendPoint> TrendPoints { get; } = [];
    public ObservableCollection<RawRegisterRow> RawRegisterRows { get; } = [];
    public ObservableCollection<PointAnalysisRow> PointAnalysisRows { get; } = [];
    public IReadOnlyList<ReadFunctionOption> ReadFunctions { get; }
    public IReadOnlyList<DisplayDataType> DisplayDataTypes { get; } = Enum.GetValues<DisplayDataType>();
    public IReadOnlyList<ByteOrder> ByteOrders { get; } = Enum.GetValues<ByteOrder>();
    /// <summary>
    /// Display labels for the three address notations that ModbusAddressFormatter parses and
    /// formats.
    /// </summary>
    public IReadOnlyList<AddressDisplayModeOption> AddressDisplayModes { get; } =
    [
        new("协议 0 基", AddressDisplayMode.ProtocolZeroBased),
        new("用户 1 基", AddressDisplayMode.OneBased),
        new("传统分区地址", AddressDisplayMode.Traditional)
    ];

    /// <summary>
    /// The optional telemetry falls back to NullTelemetryService.Instance, so _telemetry is never
    /// null in the rest of the class.
    /// </summary>
    public PollingTaskViewModel(
        string name,
        DeviceViewModel device,
        IConfirmationService confirmation,
        Action<string, string> eventSink,
        Func<Capability, (bool Allowed, string Message)> licenseCheck,
        Action<AlarmNotification> alarmSink,
        ITelemetryService? telemetry = null)
    {
        _name = name;
        _device = device;
        _confirmation = confirmation;
        _eventSink = eventSink;
        _licenseCheck = licenseCheck;
        _alarmSink = alarmSink;
        _telemetry = telemetry ?? NullTelemetryService.Instance;
        ReadFunctions =
        [
            new("01 读线圈", ModbusFunction.ReadCoils),
            new("02 读离散输入", ModbusFunction.ReadDiscreteInputs),
            new("03 读保持寄存器", ModbusFunction.ReadHoldingRegisters),
            new("04 读输入寄存器", ModbusFunction.ReadInputRegisters)
        ];
        // Defaults to function 03, read holding registers, which makes a new window a register
        // task.
        _selectedFunction = ReadFunctions[2];
        ReadOnceCommand = new AsyncCommand(ReadOnceAsync, () => CanBeginReading);
        StartPollingCommand = new AsyncCommand(StartPollingAsync, () => CanBeginReading);
        // Stopping needs an active session and no stop already running. Toggle is allowed either
        // to stop a running poll or wherever a new read could begin.
        StopPollingCommand = new AsyncCommand(StopPollingAsync, () => !IsClosing && IsPolling && !IsStoppingPolling);
        TogglePollingCommand = new AsyncCommand(TogglePollingAsync, () => !IsClosing && !IsStoppingPolling && (IsPolling || CanBeginReading));
        // Starting a recording is refused once disposal has begun, and stopping is offered only
        // while a recording is active.
        StartRecordingCommand = new RelayCommand(StartRecording, () => _disposeStarted == 0 && !IsRecording);
        StopRecordingCommand = new AsyncCommand(StopRecordingAsync, () => IsRecording);
        ToggleRecordingCommand = new AsyncCommand(ToggleRecordingAsync, () => _disposeStarted == 0);
        ClearTrendCommand = new RelayCommand(() => TrendPoints.Clear(), () => TrendPoints.Count > 0);
        ResetPointNamesCommand = new RelayCommand(ResetPointNames);
        // Builds the first rows from the field defaults: address 0, quantity 10, UInt16, function
        // 03.
        RebuildDataPoints();
        // DisposeCoreAsync removes this handler, so the device holds no reference back to a closed
        // window.
        _device.PropertyChanged += DeviceRunStateChanged;
    }

    public string Name { get => _name; set => Set(ref _name, value); }
    /// <summary>
    /// A new unit id drops cached data, samples and alarms but keeps the rows. Address and Quantity
    /// also rebuild the rows, because they define the read range the layout is built from.
    /// </summary>
    public string UnitId { get => _unitId; set { if (Set(ref _unitId, value)) InvalidatePointSource(); } }
    public string Address { get => _address; set { if (Set(ref _address, value)) { InvalidatePointSource(); RebuildDataPoints(); } } }

    /// <summary>
    /// Changing only the notation keeps the same protocol address. The text is parsed in the old
    /// notation first and re-rendered in the new one.
    /// </summary>
    public AddressDisplayMode AddressDisplayMode
    {
        get => _addressDisplayMode;
        set
        {
            if (_addressDisplayMode == value)
            {
                return;
            }

            ushort? currentAddress = null;
            // An ArgumentException means the current text is not a valid address in the old
            // notation. The mode still switches, but the text is left as typed.
            try
            {
                currentAddress = ModbusAddressFormatter.Parse(Address, _addressDisplayMode, SelectedFunction.Function);
            }
            catch (ArgumentException)
            {
            }

            if (!Set(ref _addressDisplayMode, value))
            {
                return;
            }

            if (currentAddress is not null)
            {
                // Writes the backing field directly so the Address setter's invalidation and
                // rebuild do not run; the protocol address is unchanged, so the data and rows stay
                // valid. Rows then get their display addresses re-rendered.
                _address = ModbusAddressFormatter.Format(currentAddress.Value, value, SelectedFunction.Function);
                OnPropertyChanged(nameof(Address));
            }

            OnPropertyChanged(nameof(AddressLabel));
            RefreshDisplayedAddresses();
        }
    }

    public string AddressLabel => ModbusAddressFormatter.Label(AddressDisplayMode);
    public string Quantity { get => _quantity; set { if (Set(ref _quantity, value)) { InvalidatePointSource(); RebuildDataPoints(); } } }
    /// <summary>
    /// Read when polling starts and by the staleness thresholds. A running loop keeps the interval
    /// it was started with until it is stopped and restarted.
    /// </summary>
    public string Interval { get => _interval; set => Set(ref _interval, value); }
    public string BulkWriteValues { get => _bulkWriteValues; set => Set(ref _bulkWriteValues, value); }
    /// <summary>
    /// The data type changes the register layout, so the rows are rebuilt. The other defaults below
    /// rebuild the rows too, unless updates are suspended.
    /// </summary>
    public DisplayDataType DisplayDataType { get => _displayDataType; set { if (Set(ref _displayDataType, value)) RebuildDataPoints(); } }
    public ByteOrder ByteOrder { get => _byteOrder; set { if (Set(ref _byteOrder, value)) RefreshDefaultConfiguration(); } }
    public string Scale { get => _scale; set { if (Set(ref _scale, value)) RefreshDefaultConfiguration(); } }
    public string Offset { get => _offset; set { if (Set(ref _offset, value)) RefreshDefaultConfiguration(); } }
    public string Unit { get => _unit; set { if (Set(ref _unit, value)) RefreshDefaultConfiguration(); } }
    /// <summary>
    /// While rows exist, the getter reports the live row names joined by commas. The stored string
    /// only matters when there are no rows, such as during a restore before the rows exist.
    /// </summary>
    public string PointNames
    {
        get => DataRows.Count == 0 ? _pointNames : string.Join(",", DataRows.Select(row => row.Name));
        set
        {
            if (!Set(ref _pointNames, value))
            {
                return;
            }

            // The setter treats the text as a comma list of names and applies it to the rows by
            // position.
            ApplyLegacyPointNames(value);
        }
    }
    public string LowAlarm { get => _lowAlarm; set { if (Set(ref _lowAlarm, value)) RefreshDefaultConfiguration(); } }
    public string HighAlarm { get => _highAlarm; set { if (Set(ref _highAlarm, value)) RefreshDefaultConfiguration(); } }
    public string CsvStatus { get => _csvStatus; private set => Set(ref _csvStatus, value); }
    public DeviceViewModel Device => _device;
    /// <summary>
    /// Toggling recording refreshes both button texts and the command guards, because
    /// StartRecording and StopRecording depend on it.
    /// </summary>
    public bool IsRecording { get => _isRecording; private set { if (Set(ref _isRecording, value)) { OnPropertyChanged(nameof(RecordingActionText)); OnPropertyChanged(nameof(RecordingActionLabel)); RefreshCommands(); } } }
    public string RecordingActionText => IsRecording ? "■ 停止 CSV" : "● CSV 记录";
    public string Status { get => _status; private set => Set(ref _status, value); }
    /// <summary>
    /// Every quality change re-announces the freshness properties, because IsDataStale and the
    /// brush depend on quality.
    /// </summary>
    public DataQuality CurrentQuality { get => _currentQuality; private set { if (Set(ref _currentQuality, value)) RefreshFreshnessProperties(); } }
    public bool IsTrendVisible { get => _isTrendVisible; set => Set(ref _isTrendVisible, value); }
    public bool IsTrendPanelVisible { get => _isTrendPanelVisible; set => Set(ref _isTrendPanelVisible, value); }
    /// <summary>
    /// A new selection retitles the analysis panel and rebuilds PointAnalysisRows for that row.
    /// </summary>
    public DataRow? SelectedDataRow
    {
        get => _selectedDataRow;
        set
        {
            if (!Set(ref _selectedDataRow, value))
                return;
            OnPropertyChanged(nameof(PointAnalysisTitle));
            RefreshPointAnalysis();
        }
    }
    public string PointAnalysisTitle => SelectedDataRow is null
        ? AppLanguageManager.T("点位完整解析")
        : AppLanguageManager.Format(
            "点位完整解析：{0} · 地址 {1}",
            "Point analysis: {0} · Address {1}",
            SelectedDataRow.Name, SelectedDataRow.DisplayAddress);
    public PointAnalysisRow? CurrentPointAnalysis => PointAnalysisRows.FirstOrDefault(item => item.IsCurrent);
    public bool HasCurrentPointAnalysis => CurrentPointAnalysis is not null;
    /// <summary>
    /// Shows "—" with no selection and a no-data text when no bytes exist at the row's offset.
    /// Otherwise it shows up to four registers in hex, taken from RawRegisterText.
    /// </summary>
    public string SelectedPointRawRegisters => SelectedDataRow is { } selectedPoint
        ? RawRegisterText(selectedPoint.Offset) is { Length: > 0 } raw ? raw : "尚无数据"
        : "—";
    public string LastUpdateText => _lastSuccessfulRead.HasValue
        ? $"最后更新 {_lastSuccessfulRead.Value:HH:mm:ss}"
        : "尚无有效数据";
    /// <summary>
    /// The address is parsed with the old function before the switch, because the formatter takes
    /// the function as input. It is then rewritten for the new function through the Address setter.
    /// </summary>
    public ReadFunctionOption SelectedFunction
    {
        get => _selectedFunction;
        set
        {
            ushort? currentAddress = null;
            try
            {
                currentAddress = ModbusAddressFormatter.Parse(Address, AddressDisplayMode, _selectedFunction.Function);
            }
            catch (ArgumentException)
            {
            }

            if (!Set(ref _selectedFunction, value))
            {
                return;
            }

            // A new function reads a different data area, so cached data and alarms are dropped
            // before the address is reformatted.
            InvalidatePointSource();
            if (currentAddress is not null)
            {
                Address = ModbusAddressFormatter.Format(currentAddress.Value, AddressDisplayMode, value.Function);
            }

            OnPropertyChanged(nameof(CanWriteSelected));
            RebuildDataPoints();
            RefreshCommands();
        }
    }
    /// <summary>
    /// Only coils and holding registers are writable; WriteDataRowCoreAsync refuses the other
    /// areas.
    /// </summary>
    public bool CanWriteSelected => SelectedFunction.Function is ModbusFunction.ReadCoils or ModbusFunction.ReadHoldingRegisters;
    public bool IsPolling
    {
        get => _isPolling;
        private set
        {
            if (Set(ref _isPolling, value))
            {
                OnPropertyChanged(nameof(PollingActionBackground));
                RefreshRunActionState();
            }
        }
    }
    public string PollingActionText => IsStoppingPolling ? "■ 停止中…" : IsPolling ? "■ 停止轮询" : "▶ 开始轮询";
    public string PollingActionBackground => IsPolling ? "#B42318" : "#147D64";
    public AsyncCommand ReadOnceCommand { get; }
    public AsyncCommand StartPollingCommand { get; }
    public AsyncCommand StopPollingCommand { get; }
    public AsyncCommand TogglePollingCommand { get; }
    public RelayCommand StartRecordingCommand { get; }
    public AsyncCommand StopRecordingCommand { get; }
    public AsyncCommand ToggleRecordingCommand { get; }
    public RelayCommand ClearTrendCommand { get; }
    public RelayCommand ResetPointNamesCommand { get; }

    /// <summary>
    /// Builds names such as the localized area name plus "_" plus the display address, so default
    /// names follow the address notation.
    /// </summary>
    private string DefaultPointName(string displayAddress) => (SelectedFunction.Function switch
    {
        ModbusFunction.ReadCoils => "线圈",
        ModbusFunction.ReadDiscreteInputs => "离散输入",
        ModbusFunction.ReadHoldingRegisters => "保持寄存器",
        ModbusFunction.ReadInputRegisters => "输入寄存器",
        _ => "点位"
    }).T() + "_" + displayAddress;

    /// <summary>
    /// Applies names by position and never adds rows. Blank entries keep the existing name, and
    /// extra names are ignored. For example, "A, ,C" on three rows renames rows 0 and 2 and leaves
    /// row 1 as it was.
    /// </summary>
    private void ApplyLegacyPointNames(string value)
    {
        var names = value.Split(',', StringSplitOptions.TrimEntries);
        for (var i = 0; i < DataRows.Count && i < names.Length; i++)
        {
            if (!string.IsNullOrWhiteSpace(names[i]))
            {
                DataRows[i].SetName(names[i], true);
            }
        }

        OnPropertyChanged(nameof(PointNames));
    }

    /// <summary>
    /// Clears the legacy name string and gives every row its default name, marked as not custom.
    /// </summary>
    private void ResetPointNames()
    {
        _pointNames = "";
        foreach (var row in DataRows)
        {
            row.SetName(DefaultPointName(row.DisplayAddress), false);
        }

        OnPropertyChanged(nameof(PointNames));
    }

    /// <summary>
    /// Turns a refused license check into an InvalidOperationException that carries the license
    /// message, which the callers' error handling then reports.
    /// </summary>
    private void EnsureCapability(Capability capability)
    {
        var (allowed, message) = _licenseCheck(capability);
        if (!allowed) throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Runs one manual read under the operations token. Telemetry is sent in the finally block, so
    /// every attempt is tracked, including license refusals and failures.
    /// </summary>
    private async Task ReadOnceAsync()
    {
        IsReadingOnce = true;
        var telemetryStarted = DateTimeOffset.UtcNow;
        var telemetryResult = "success";
        var telemetryErrorCategory = "";
        try
        {
            EnsureCapability(Capability.Read);
            await ReadCoreAsync(_operationsCancellation.Token);
        }
        catch (OperationCanceledException) when (_operationsCancellation.IsCancellationRequested)
        {
            // Only a cancellation caused by disposal counts as cancelled. Any other
            // OperationCanceledException falls into the general catch and is reported as a
            // failure.
            telemetryResult = "cancelled";
        }
        catch (Exception ex)
        {
            telemetryResult = "failure";
            telemetryErrorCategory = MainViewModel.TelemetryErrorCategory(ex);
            ReportError(ex);
        }
        finally
        {
            IsReadingOnce = false;
            _telemetry.Track("read_once.completed", new Dictionary<string, object?>
            {
                ["transport"] = TelemetryTransport(),
                ["functionCode"] = ((byte)SelectedFunction.Function).ToString(),
                ["result"] = telemetryResult,
                ["durationBucket"] = MainViewModel.DurationBucket(DateTimeOffset.UtcNow - telemetryStarted),
                ["errorCategory"] = telemetryErrorCategory
            });
        }
    }

    /// <summary>
    /// Sends the request through the device at the given priority and applies the reply. Any
    /// failure is rethrown for the caller to report, after the data quality has been set where it
    /// applies.
    /// </summary>
    private async Task ReadCoreAsync(CancellationToken cancellationToken, RequestPriority priority = RequestPriority.ManualRead)
    {
        var request = CreateReadRequest();
        // If the layout or source changed while the request was in flight, the reply belongs to an
        // old configuration and is dropped without error or quality change.
        var epoch = _configurationEpoch;
        var result = await _device.ExecuteReadAsync(request, priority, cancellationToken);
        if (epoch != _configurationEpoch) return;
        // A poll skipped because the device queue is busy is rethrown without touching quality;
        // ReportError shows only a status text for it.
        if (result.Error is PollRequestSkippedException) throw result.Error;
        if (result.Error is not null)
        {
            ApplyQuality(DataQualityClassifier.FromResult(result));
            throw result.Error;
        }
        if (result.Response?.Exception is { } exception)
        {
            ApplyQuality(DataQuality.DeviceException);
            throw new InvalidOperationException($"设备异常 {(byte)exception}: {exception}");
        }
        // Sets the read time before Render so decoded samples and trend points use this timestamp,
        // and sets _freshnessNow to it so the age starts at 0. CaptureSamples runs after Render so
        // the trend and CSV see the new values.
        _lastSuccessfulRead = DateTimeOffset.Now;
        _freshnessNow = _lastSuccessfulRead.Value;
        CurrentQuality = DataQuality.Good;
        Render(request, result.Response!.Data);
        OnPropertyChanged(nameof(LastUpdateText));
        CaptureSamples(request);
        RefreshFreshnessProperties();
        Status = $"成功 · {result.Elapsed.TotalMilliseconds:F0} ms · {DateTime.Now:HH:mm:ss}";
        _eventSink("RX", $"{_device.Name}/{Name}: FC {(byte)request.Function:00}, {result.Elapsed.TotalMilliseconds:F0} ms");
    }

    /// <summary>
    /// Validates the fields and builds the read request. byte.TryParse already rejects negatives
    /// and values above 255. The explicit check also rejects 0 and 248 to 255, so "248" fails while
    /// "247" passes. Address notation errors come out of the formatter as exceptions.
    /// </summary>
    private ModbusRequest CreateReadRequest()
    {
        if (!byte.TryParse(UnitId, out var unit) || unit is 0 or > 247)
            throw new ArgumentException("Slave ID 必须是 1..247。");
        var address = ModbusAddressFormatter.Parse(Address, AddressDisplayMode, SelectedFunction.Function);
        if (!ushort.TryParse(Quantity, out var quantity))
            throw new ArgumentException("数量格式不正确。");
        return ModbusCodec.CreateRead(unit, SelectedFunction.Function, address, quantity);
    }

    private async Task StartPollingAsync()
    {
        // A second start while a loop task is still unwinding is ignored, so only one polling loop
        // runs.
        if (!CanBeginReading || !_pollTask.IsCompleted) return;
        try
        {
            EnsureCapability(Capability.Polling);
        }
        catch (Exception ex)
        {
            ReportError(ex);
            return;
        }
        if (_device.IsExclusiveScanActive)
        {
            ReportError(new InvalidOperationException("设备正在执行扫描或串口诊断，请等待操作完成后再启动轮询。"));
            return;
        }
        // The interval must parse and be at least 50 ms; "40" and "abc" are both refused here.
        if (!int.TryParse(Interval, out var intervalMilliseconds) || intervalMilliseconds < 50)
        {
            ReportError(new ArgumentException("轮询周期不能小于 50 ms。"));
            return;
        }

        // Disposes any source left from an earlier session before replacing it. The counters are
        // reset so that session telemetry covers this run only.
        _pollCancellation?.Dispose();
        _pollCancellation = new CancellationTokenSource();
        _pollStartedAt = DateTimeOffset.UtcNow;
        _pollRequests = 0;
        _pollSuccesses = 0;
        IsPolling = true;
        _eventSink("POLL", AppLanguageManager.Format("{0}/{1}: 启动 {2} ms", "{0}/{1}: polling started, {2} ms", _device.Name, Name, intervalMilliseconds));
        // The loop is stored and not awaited, so the command finishes at once while polling goes
        // on in _pollTask.
        _pollTask = RunPollingAsync(TimeSpan.FromMilliseconds(intervalMilliseconds), _pollCancellation.Token);
        await Task.CompletedTask;
    }

    /// <summary>
    /// Repeats reads at the Poll priority until cancelled. License refusal ends the loop. Read
    /// errors other than cancellation are reported and the loop continues with the next cycle.
    /// </summary>
    private async Task RunPollingAsync(TimeSpan interval, CancellationToken cancellationToken)
    {
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var (allowed, message) = _licenseCheck(Capability.Polling);
                if (!allowed)
                {
                    ReportError(new InvalidOperationException(message));
                    return;
                }
                var started = DateTime.UtcNow;
                _pollRequests++;
                try
                {
                    await ReadCoreAsync(cancellationToken, RequestPriority.Poll);
                    _pollSuccesses++;
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    ReportError(ex);
                }
                // The delay covers only what is left of the period after the read. With a 1000 ms
                // interval, a 300 ms read waits 700 ms; a 1200 ms read starts the next request at
                // once.
                var remaining = interval - (DateTime.UtcNow - started);
                if (remaining > TimeSpan.Zero)
                {
                    await Task.Delay(remaining, cancellationToken);
                }
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        finally
        {
            // Runs however the loop ends: on cancellation, a license stop or an unexpected
            // exception. It clears IsPolling and sends the session telemetry.
            IsPolling = false;
            _eventSink("POLL", AppLanguageManager.Format("{0}/{1}: 停止", "{0}/{1}: polling stopped", _device.Name, Name));
            // Zero requests count as rate 0 to avoid dividing by zero. For example, 19 successes
            // out of 20 requests give 0.95, the "95_99" bucket.
            var successRate = _pollRequests == 0 ? 0 : (double)_pollSuccesses / _pollRequests;
            _telemetry.Track("polling.session", new Dictionary<string, object?>
            {
                ["transport"] = TelemetryTransport(),
                ["durationBucket"] = MainViewModel.DurationBucket(DateTimeOffset.UtcNow - _pollStartedAt),
                ["requestCountBucket"] = MainViewModel.CountBucket(_pollRequests),
                ["successRateBucket"] = SuccessRateBucket(successRate)
            });
        }
    }

    /// <summary>
    /// A stop already running is joined, not restarted. With no source and a finished loop there is
    /// nothing to stop, so a completed task is returned.
    /// </summary>
    public Task StopPollingAsync()
    {
        if (!_stopPollingTask.IsCompleted)
        {
            return _stopPollingTask;
        }

        return _pollCancellation is null && _pollTask.IsCompleted
            ? Task.CompletedTask
            : _stopPollingTask = StopPollingCoreAsync();
    }

    /// <summary>
    /// Captures the source and task first so the loop it cancels and awaits is the one running now.
    /// The finally block clears the stopping flag even if the loop's task faults.
    /// </summary>
    private async Task StopPollingCoreAsync()
    {
        var cancellation = _pollCancellation;
        var task = _pollTask;
        IsStoppingPolling = true;
        try
        {
            // The source may already have been disposed, and that is treated as already cancelled.
            try { cancellation?.Cancel(); }
            catch (ObjectDisposedException) { }
            await task;
        }
        finally
        {
            // The source is cleared and disposed only if the field still holds the one captured
            // here, so a source installed meanwhile is not disposed.
            if (ReferenceEquals(_pollCancellation, cancellation))
            {
                _pollCancellation = null;
                cancellation?.Dispose();
            }
            IsStoppingPolling = false;
            RefreshCommands();
        }
    }

    private async Task TogglePollingAsync()
    {
        if (IsPolling)
        {
            await StopPollingAsync();
            return;
        }

        await StartPollingAsync();
    }

    /// <summary>
    /// Does nothing after disposal starts, while recording, or while a previous recording is still
    /// being finished. Cancelling the save dialog leaves recording off.
    /// </summary>
    private void StartRecording()
    {
        if (_disposeStarted != 0 || IsRecording || !_stopRecordingTask.IsCompleted) return;
        var dialog = new SaveFileDialog
        {
            Title = "记录 Modbus 数据".T(),
            Filter = "CSV 文件 (*.csv)|*.csv".T(),
            FileName = $"modbus-data-{DateTime.Now:yyyyMMdd-HHmmss}.csv"
        };
        if (dialog.ShowDialog() != true) return;
        // The recorder becomes active here; CaptureSamples feeds it after each successful read.
        _csvRecorder = new CsvDataRecorder(dialog.FileName);
        _recordingStartedAt = DateTimeOffset.UtcNow;
        _csvLossReported = false;
        IsRecording = true;
        CsvStatus = AppLanguageManager.Format("正在记录：{0}", "Recording: {0}", _csvRecorder.Path);
        _eventSink("CSV", AppLanguageManager.Format("{0}/{1}: 开始记录 {2}", "{0}/{1}: recording started: {2}", _device.Name, Name, _csvRecorder.Path));
    }

    /// <summary>
    /// Joins a finish already running. The recorder field is cleared before finishing, so
    /// CaptureSamples and RefreshDataAge stop using it at once while its pending writes drain.
    /// </summary>
    private Task StopRecordingAsync()
    {
        if (!_stopRecordingTask.IsCompleted)
        {
            return _stopRecordingTask;
        }

        var recorder = _csvRecorder;
        if (recorder is null)
        {
            return Task.CompletedTask;
        }

        _csvRecorder = null;
        CsvStatus = AppLanguageManager.Format("正在完成 CSV 写入：{0}", "Finishing CSV writes: {0}", recorder.Path);
        return _stopRecordingTask = FinishRecordingAsync(recorder);
    }

    /// <summary>
    /// Awaits the recorder's disposal so pending rows are written, then takes the final statistics
    /// into the status text. IsRecording stays true until then, which keeps StartRecording blocked
    /// meanwhile.
    /// </summary>
    private async Task FinishRecordingAsync(CsvDataRecorder recorder)
    {
        await recorder.DisposeAsync();
        UpdateRecordingStatus(recorder, stopped: true);
        IsRecording = false;
        var statistics = recorder.Statistics;
        _eventSink("CSV", $"{_device.Name}/{Name}: {CsvStatus}");
        _telemetry.Track("recording.session", new Dictionary<string, object?>
        {
            ["durationBucket"] = MainViewModel.DurationBucket(DateTimeOffset.UtcNow - _recordingStartedAt),
            ["rowCountBucket"] = MainViewModel.CountBucket(statistics.WrittenCount),
            ["result"] = IsRecordingComplete(recorder, statistics) ? "success" : "failure"
        });
    }

    /// <summary>
    /// A recording is complete only when there was no failure and no row was dropped, failed or
    /// rejected.
    /// </summary>
    private static bool IsRecordingComplete(CsvDataRecorder recorder, CsvRecordingStatistics statistics) =>
        recorder.Failure is null
        && statistics.DroppedCount == 0
        && statistics.FailedCount == 0
        && statistics.RejectedCount == 0;

    /// <summary>
    /// Builds the status line from the recorder counters and marks it incomplete when rows were
    /// lost. The first loss in a session also raises a CSV-WARN event.
    /// </summary>
    private void UpdateRecordingStatus(CsvDataRecorder recorder, bool stopped = false)
    {
        var statistics = recorder.Statistics;
        var complete = IsRecordingComplete(recorder, statistics);
        var prefix = stopped
            ? AppLanguageManager.Format("CSV 已停止", "CSV stopped")
            : AppLanguageManager.Format("CSV 记录中", "CSV recording");
        if (!complete)
        {
            prefix += AppLanguageManager.Format(" · 数据不完整", " · Incomplete data");
        }
        CsvStatus = AppLanguageManager.Format(
            "{0} · 已写入 {1} · 待写入 {2} · 丢弃 {3} · 失败 {4} · 拒绝 {5} · {6}",
            "{0} · Written {1} · Pending {2} · Dropped {3} · Failed {4} · Rejected {5} · {6}",
            prefix, statistics.WrittenCount, statistics.PendingCount, statistics.DroppedCount,
            statistics.FailedCount, statistics.RejectedCount, recorder.Path);
        if (recorder.Failure is not null)
        {
            CsvStatus += AppLanguageManager.Format(" · 错误：{0}", " · Error: {0}", AppLanguageManager.T(recorder.Failure.Message));
        }
        if (!complete && !_csvLossReported)
        {
            _csvLossReported = true;
            _eventSink("CSV-WARN", $"{_device.Name}/{Name}: {CsvStatus}");
        }
    }

    private async Task ToggleRecordingAsync()
    {
        if (IsRecording) await StopRecordingAsync();
        else StartRecording();
    }

    /// <summary>
    /// Allows one write at a time: while a write runs, or after disposal began, the existing task
    /// is returned and this row is not written.
    /// </summary>
    public Task WriteDataRowAsync(DataRow row)
    {
        if (_disposeStarted != 0 || !_writeTask.IsCompleted)
        {
            return _writeTask;
        }

        return _writeTask = WriteDataRowCoreAsync(row);
    }

    /// <summary>
    /// Checks permission, connection, writable area, unit id and address range. It then asks the
    /// confirmation dialog for the values, writes, verifies by readback and refreshes the window.
    /// Every failure is reported through ReportError; outcomes that leave the device state unclear
    /// become WriteVerificationException.
    /// </summary>
    private async Task WriteDataRowCoreAsync(DataRow row)
    {
        ArgumentNullException.ThrowIfNull(row);
        var telemetryStarted = DateTimeOffset.UtcNow;
        var writeConfirmed = false;
        var telemetryResult = "success";
        var telemetryErrorCategory = "";
        try
        {
            EnsureCapability(Capability.Write);
            if (!_device.IsConnected) throw new InvalidOperationException("设备尚未连接。");
            if (!CanWriteSelected)
            {
                throw new InvalidOperationException("当前数据区只读；仅线圈和保持寄存器允许写入。");
            }
            if (!byte.TryParse(UnitId, out var unit) || unit is 0 or > 247)
                throw new ArgumentException("Slave ID 必须是 1..247。");
            if (row.Address is < 0 or > ushort.MaxValue)
                throw new ArgumentOutOfRangeException(nameof(row), "协议地址必须是 0..65535。");
            var configuration = row.Configuration;
            // The epoch and configuration version are captured before the dialog opens, so a
            // layout change made while it is open can be detected afterwards.
            var writeEpoch = _configurationEpoch;
            var configVersion = configuration.ConfigurationVersion;
            // A zero scale is refused for registers; the user's engineering value is divided back
            // into a raw value, which needs a non-zero scale.
            if (IsRegisterTask && configuration.Scale == 0) throw new ArgumentException("Scale 必须是非零有限数值。");

            var prompt = _confirmation.PromptWriteValue(new WriteValueDialogRequest(
                _device.Name, Name, unit, (ushort)row.Address, row.Value, !IsRegisterTask,
                configuration.DataType, configuration.ByteOrder,
                (double)configuration.Scale, (double)configuration.EngineeringOffset,
                configuration.Scale, configuration.EngineeringOffset,
                IsRegisterTask ? (address, count) =>
                {
                    if (writeEpoch != _configurationEpoch) return "点位配置已变化，请重新打开写入预览。";
                    try { ValidatePointWrite(row, address, count, configVersion); return null; }
                    catch (ArgumentException ex) { return ex.Message; }
                } : null));
            // A null prompt means the user cancelled. writeConfirmed is still false, so no write
            // telemetry is sent.
            if (prompt is null)
            {
                return;
            }
            // The layout and range are checked again after the dialog closes, because the user may
            // have confirmed while a rebuild happened.
            if (writeEpoch != _configurationEpoch) throw new ArgumentException("点位配置已变化，请重新打开写入预览。");
            if (IsRegisterTask) ValidatePointWrite(row, prompt.Address, prompt.RegisterValues.Count, configVersion);
            // From here on a write was actually attempted, so the finally block tracks it in
            // telemetry.
            writeConfirmed = true;
            ModbusRequest request;
            // A single value that is not marked continuous uses the single-write function codes;
            // otherwise the multiple-write ones are used, even for one value.
            if (SelectedFunction.Function == ModbusFunction.ReadCoils)
            {
                request = prompt.CoilValues.Count == 1 && !prompt.IsContinuous
                    ? ModbusCodec.CreateWriteSingleCoil(unit, prompt.Address, prompt.CoilValues[0])
                    : ModbusCodec.CreateWriteMultipleCoils(unit, prompt.Address, prompt.CoilValues);
            }
            else
            {
                request = prompt.RegisterValues.Count == 1 && !prompt.IsContinuous
                    ? ModbusCodec.CreateWriteSingleRegister(unit, prompt.Address, prompt.RegisterValues[0])
                    : ModbusCodec.CreateWriteMultipleRegisters(unit, prompt.Address, prompt.RegisterValues);
            }
            _eventSink("WRITE-REQUEST", $"{_device.Name}/{Name}: FC {(byte)request.Function:00}, Address {request.Address}, Quantity {request.Quantity}, {prompt.Preview}");
            // Disposal that began during the dialog stops the write before anything is sent.
            _operationsCancellation.Token.ThrowIfCancellationRequested();
            RequestResult result;
            try
            {
                result = await _device.ExecuteWriteAsync(request, _operationsCancellation.Token);
            }
            catch (Exception ex)
            {
                // An exception during the write leaves the device state unknown. It is wrapped as
                // WriteVerificationException so ReportError marks the data UnknownWriteResult and
                // the message warns against retrying.
                throw new WriteVerificationException(AppLanguageManager.Format(
                    "写入确认未完成；结果未知，禁止自动重试。{0}",
                    "Write acknowledgement did not complete. The result is unknown; do not retry automatically. {0}",
                    AppLanguageManager.T(ex.Message)));
            }
            if (result.Error is not null)
            {
                ApplyQuality(DataQuality.UnknownWriteResult);
                // This message starts with the prefix that ReportError maps to UnknownWriteResult,
                // and the device rejection below starts with the one it maps to DeviceException;
                // changing these texts changes how the errors are classified.
                throw new InvalidOperationException("写入结果未知，禁止自动重试：" + result.Error.Message, result.Error);
            }
            if (result.Response?.Exception is { } writeException)
            {
                throw new InvalidOperationException($"设备拒绝写入：{writeException}");
            }
            if (!result.IsSuccess)
            {
                throw new WriteVerificationException(AppLanguageManager.Format(
                    "未收到有效的设备写入确认；结果未知，禁止自动重试。",
                    "No valid device write acknowledgement was received. The result is unknown; do not retry automatically."));
            }
            _eventSink("WRITE-ACK", $"{_device.Name}/{Name}: FC {(byte)request.Function:00}, Address {request.Address}, {result.Elapsed.TotalMilliseconds:F0} ms");

            RequestResult readback;
            try
            {
                // Reads the written range back at manual priority; WriteReadbackVerifier.Matches
                // must accept the reply, or the write is reported as unverified.
                readback = await _device.ExecuteReadAsync(WriteReadbackVerifier.CreateReadRequest(request), RequestPriority.ManualRead, _operationsCancellation.Token);
            }
            catch (Exception ex)
            {
                throw new WriteVerificationException(AppLanguageManager.Format(
                    "设备已确认写入，但目标地址回读未完成；结果未知，禁止自动重试。{0}",
                    "The device acknowledged the write, but target readback did not complete. The result is unknown; do not retry automatically. {0}",
                    AppLanguageManager.T(ex.Message)));
            }
            if (!WriteReadbackVerifier.Matches(request, readback))
            {
                throw new WriteVerificationException(
                    AppLanguageManager.Format(
                        "设备已确认写入，但目标地址回读未验证一致；禁止自动重试。{0}",
                        "The device acknowledged the write, but target readback could not verify the value. Do not retry automatically. {0}",
                        readback.Error is null ? "" : AppLanguageManager.T(readback.Error.Message)));
            }
            _eventSink("WRITE-OK", AppLanguageManager.Format(
                "{0}/{1}: 目标地址 {2} 的 {3} 个值已回读验证一致",
                "{0}/{1}: readback verified {3} values at target address {2}",
                _device.Name, Name, request.Address, request.Quantity));
            // The window is re-read only if its layout is unchanged since the write started. A
            // failed refresh is reported, but the status still says the write was verified.
            if (writeEpoch == _configurationEpoch)
            {
                try
                {
                    await ReadCoreAsync(_operationsCancellation.Token);
                }
                catch (OperationCanceledException) when (_operationsCancellation.IsCancellationRequested)
                {
                }
                catch (Exception ex)
                {
                    ReportError(ex);
                    Status = AppLanguageManager.Format(
                        "写入已回读验证；当前窗口刷新失败：{0}",
                        "Write verified by readback; refreshing this window failed: {0}",
                        AppLanguageManager.T(ex.Message));
                }
            }
        }
        catch (Exception ex)
        {
            telemetryResult = "failure";
            telemetryErrorCategory = MainViewModel.TelemetryErrorCategory(ex);
            ReportError(ex);
        }
        finally
        {
            if (writeConfirmed)
            {
                _telemetry.Track("write.completed", new Dictionary<string, object?>
                {
                    ["transport"] = TelemetryTransport(),
                    ["functionCode"] = ((byte)SelectedFunction.Function).ToString(),
                    ["result"] = telemetryResult,
                    ["durationBucket"] = MainViewModel.DurationBucket(DateTimeOffset.UtcNow - telemetryStarted),
                    ["errorCategory"] = telemetryErrorCategory
                });
            }
        }
    }

    private string TelemetryTransport() => MainViewModel.TransportName(_device);

    /// <summary>
    /// Maps a 0..1 success ratio to coarse telemetry buckets, checked from the top. For example,
    /// 0.999 or more gives "100", 0.8 gives "80_94", and any positive rate under 0.5 gives "1_49".
    /// </summary>
    private static string SuccessRateBucket(double rate) => rate switch
    {
        >= 0.999 => "100",
        >= 0.95 => "95_99",
        >= 0.8 => "80_94",
        >= 0.5 => "50_79",
        > 0 => "1_49",
        _ => "0"
    };

    /// <summary>
    /// Marks all rows Stale while keeping their last values on screen.
    /// </summary>
    public void MarkDisconnected() => ApplyQuality(DataQuality.Stale);
    /// <summary>
    /// Meant to be called periodically. It refreshes the live CSV counters, moves the freshness
    /// clock and downgrades Good data to Timeout once it is older than the threshold.
    /// </summary>
    public void RefreshDataAge(DateTimeOffset now)
    {
        if (_csvRecorder is { } csvRecorder)
        {
            UpdateRecordingStatus(csvRecorder);
        }

        _freshnessNow = now;
        RefreshFreshnessProperties();
        // Only Good data with a read time and at least one row can time out; other qualities are
        // left as they are.
        if (CurrentQuality != DataQuality.Good || _lastSuccessfulRead is null || DataRows.Count == 0) return;
        var interval = int.TryParse(Interval, out var milliseconds) ? milliseconds : 1000;
        // Uses the same three-interval rule with a 3 s floor as StaleThreshold. With "2000", data
        // last read 7 s ago is older than 6 s and becomes Timeout.
        var threshold = TimeSpan.FromMilliseconds(Math.Max(3000L, interval * 3L));
        if (now - _lastSuccessfulRead > threshold)
            ApplyQuality(DataQuality.Timeout);
    }

    /// <summary>
    /// Re-renders each row's address in the current notation and rebuilds the raw register table,
    /// whose labels also depend on it.
    /// </summary>
    private void RefreshDisplayedAddresses()
    {
        foreach (var row in DataRows)
        {
            row.UpdateDisplayAddress(
                ModbusAddressFormatter.Format(row.Address, AddressDisplayMode, SelectedFunction.Function));
        }

        RefreshRawRegisterRows();
    }

    /// <summary>
    /// Maps an error to a data quality, status text and ERROR event. A skipped poll only changes
    /// the status, so data quality is not degraded by a busy queue.
    /// </summary>
    private void ReportError(Exception ex)
    {
        if (ex is PollRequestSkippedException)
        {
            Status = "轮询队列繁忙，本周期已跳过";
            return;
        }
        // Write-uncertainty errors, found by type or by message prefix, become UnknownWriteResult.
        // Device exception and rejection prefixes become DeviceException. Everything else goes to
        // DataQualityClassifier.
        var quality = ex is WriteVerificationException || ex.Message.StartsWith("写入结果未知", StringComparison.Ordinal)
            ? DataQuality.UnknownWriteResult
            : ex.Message.StartsWith("设备异常", StringComparison.Ordinal)
                || ex.Message.StartsWith("设备拒绝写入", StringComparison.Ordinal)
                ? DataQuality.DeviceException
                : DataQualityClassifier.FromException(ex);
        ApplyQuality(quality);
        Status = "错误：" + ex.Message;
        _eventSink("ERROR", $"{_device.Name}/{Name}: {ex.Message.T()}");
    }

    private void RefreshCommands()
    {
        ReadOnceCommand.NotifyCanExecuteChanged();
        StartPollingCommand.NotifyCanExecuteChanged();
        StopPollingCommand.NotifyCanExecuteChanged();
        TogglePollingCommand.NotifyCanExecuteChanged();
        StartRecordingCommand.NotifyCanExecuteChanged();
        StopRecordingCommand.NotifyCanExecuteChanged();
        ToggleRecordingCommand.NotifyCanExecuteChanged();
        ClearTrendCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Only the first call starts disposal; later calls return a ValueTask over the same task. The
    /// flag is set before the core starts so command guards see IsClosing at once.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        if (_disposeTask is null)
        {
            Interlocked.Exchange(ref _disposeStarted, 1);
            _disposeTask = DisposeCoreAsync();
            OnPropertyChanged(nameof(IsClosing));
        }

        return new ValueTask(_disposeTask);
    }

    /// <summary>
    /// Cancels single reads and writes, then waits for polling to stop, the read command and the
    /// current write. The nested finally blocks make sure recording is finished, alarms are closed,
    /// the device handler is removed and the token source is disposed even if an earlier step
    /// throws.
    /// </summary>
    private async Task DisposeCoreAsync()
    {
        RefreshRunActionState();
        try
        {
            _operationsCancellation.Cancel();
            // The token is cancelled first so these tasks can end promptly instead of waiting for
            // device timeouts.
            await Task.WhenAll(StopPollingAsync(), ReadOnceCommand.ExecutionTask, _writeTask);
        }
        finally
        {
            try
            {
                await StopRecordingAsync();
            }
            finally
            {
                // Alarms are closed before the tracker is cleared, so clearing transitions are
                // still published for every active alarm.
                try { ClosePointAlarms("窗口关闭"); }
                finally
                {
                    _device.PropertyChanged -= DeviceRunStateChanged;
                    _alarmTracker.Clear();
                    _operationsCancellation.Dispose();
                }
            }
        }
    }
    /// <summary>
    /// Exposes the epoch so callers can pass it back as expectedRevision and detect that the layout
    /// changed between a preview and an apply.
    /// </summary>
    public long ConfigurationRevision => _configurationEpoch;
    public bool IsClosing => _disposeStarted != 0;
    public ParameterListModel ParameterList => _parameterList ??= new(this);

    /// <summary>
    /// Validates the defaults on their own and against every point definition before any field
    /// changes. Errors name the failing point, and nothing is committed when validation fails.
    /// </summary>
    public void ApplyInlineDefaults(PointDefaults defaults)
    {
        var request = CreateReadRequest();
        // Resolving against empty settings checks the defaults themselves, so a bad default is
        // reported without a point name.
        PointConfiguration.Resolve(defaults, new PointSettings());
        var definitions = CapturePointDefinitions();
        foreach (var definition in definitions)
        {
            try
            {
                PointConfiguration.Resolve(defaults, definition.Settings);
            }
            catch (Exception ex) when (ex is ArgumentException or OverflowException)
            {
                throw new ArgumentException(AppLanguageManager.Format(
                    "参数 {0}：{1}",
                    "Point {0}: {1}",
                    definition.Name,
                    AppLanguageManager.T(ex.Message)));
            }
        }
        var layout = PointConfiguration.BuildLayout(request.Address, request.Quantity, defaults, definitions, !IsRegisterTask);

        // The fields are written directly, and the layout was built from the new defaults.
        // OnPropertyChanged with an empty name then refreshes every binding at once.
        SetDefaultFields(defaults);
        CommitLayout(layout, sourceChanged: false);
        OnPropertyChanged(string.Empty);
        _eventSink("CONFIG", Name + ": 分组默认配置已应用");
    }

    public bool IsRegisterTask => SelectedFunction.Function is ModbusFunction.ReadHoldingRegisters or ModbusFunction.ReadInputRegisters;
    public string LowHysteresis { get => _lowHysteresis; set { if (Set(ref _lowHysteresis, value)) RefreshDefaultConfiguration(); } }
    public string HighHysteresis { get => _highHysteresis; set { if (Set(ref _highHysteresis, value)) RefreshDefaultConfiguration(); } }
    public string ConsecutiveSamples { get => _consecutiveSamples; set { if (Set(ref _consecutiveSamples, value)) RefreshDefaultConfiguration(); } }
    public string DecimalPlaces { get => _decimalPlaces; set { if (Set(ref _decimalPlaces, value)) RefreshDefaultConfiguration(); } }
    public PointAnalysisRow? SelectedPointAnalysis { get => _selectedPointAnalysis; set => Set(ref _selectedPointAnalysis, value); }
    public Guid? TrendPointId { get => _trendPointId; set { if (Set(ref _trendPointId, value)) { OnPropertyChanged(nameof(TrendDataRow)); NotifyTrendLabel(); } } }
    /// <summary>
    /// Falls back to the first row when no id is set or the id matches no current row, so the trend
    /// shows something whenever rows exist.
    /// </summary>
    public DataRow? TrendDataRow
    {
        get => DataRows.FirstOrDefault(row => TrendPointId is { } id && row.PointId == id) ?? DataRows.FirstOrDefault();
        // A null assignment is ignored, so the trend point cannot be cleared through this setter.
        set { if (value is not null) { TrendPointId = value.PointId; _eventSink("CONFIG", Name + ": 趋势点位 " + value.Name); } }
    }

    public string TrendLabel => TrendDataRow is { } row ? $"{Name} / {row.Name} ({row.Unit})" : Name;

    /// <summary>
    /// Lists the stored definitions with no visible row, meaning points outside the current read
    /// range, as "address: name" pairs.
    /// </summary>
    public string InactivePointSummary => AppLanguageManager.Format(
        "范围外停用点位：{0}",
        "Inactive points outside the read range: {0}",
        string.Join(", ", _pointDefinitions.Where(p => DataRows.All(r => r.PointId != p.PointId)).Select(p => $"{p.ProtocolAddress}: {p.Name}")));

    /// <summary>
    /// Packs the current default fields for layout building and validation; values stay as the text
    /// the user typed.
    /// </summary>
    public PointDefaults GetPointDefaults() => new()
    {
        DataType = DisplayDataType,
        ByteOrder = ByteOrder,
        Scale = Scale,
        EngineeringOffset = Offset,
        Unit = Unit,
        LowAlarm = LowAlarm,
        HighAlarm = HighAlarm,
        LowHysteresis = LowHysteresis,
        HighHysteresis = HighHysteresis,
        ConsecutiveSamples = ConsecutiveSamples,
        DecimalPlaces = DecimalPlaces
    };

    /// <summary>
    /// Keeps the stored order and the inactive definitions, but replaces each visible point with
    /// its row's live definition so row edits such as renames are included. Duplicate point ids
    /// among the rows would make ToDictionary throw.
    /// </summary>
    public IReadOnlyList<WorkspaceDataPoint> CapturePointDefinitions()
    {
        var visible = DataRows.ToDictionary(row => row.PointId, row => row.Definition);
        return [.. _pointDefinitions.Select(p => visible.GetValueOrDefault(p.PointId, p))];
    }

    /// <summary>
    /// Ignores selected rows that are not in this window.
    /// </summary>
    public void RestoreDefaultPointNames(IEnumerable<DataRow> selected)
    {
        foreach (var row in selected.Where(DataRows.Contains)) row.SetName(DefaultPointName(row.DisplayAddress), false);
        OnPropertyChanged(nameof(PointNames));
        _eventSink("CONFIG", Name + ": 已恢复选中点位默认名称");
    }

    /// <summary>
    /// With copy set, every point gets a fresh id and the trend id is mapped through the same
    /// table, so the copy keeps its trend point without sharing ids. WasPolling is always false for
    /// a copy.
    /// </summary>
    public WorkspacePollingTask CaptureConfiguration(bool copy = false)
    {
        var ids = CapturePointDefinitions().ToDictionary(p => p.PointId, p => copy ? Guid.NewGuid() : p.PointId);
        return new WorkspacePollingTask
        {
            WindowId = copy ? Guid.NewGuid() : WindowId,
            Name = Name,
            FunctionCode = (byte)SelectedFunction.Function,
            UnitId = UnitId,
            Address = Address,
            AddressDisplayMode = AddressDisplayMode.ToString(),
            Quantity = Quantity,
            IntervalMilliseconds = Interval,
            WasPolling = !copy && IsPolling,
            DisplayDataType = DisplayDataType.ToString(),
            ByteOrder = ByteOrder.ToString(),
            Scale = Scale,
            Offset = Offset,
            Unit = Unit,
            BulkWriteValues = BulkWriteValues,
            PointNames = PointNames,
            LowAlarm = LowAlarm,
            HighAlarm = HighAlarm,
            LowHysteresis = LowHysteresis,
            HighHysteresis = HighHysteresis,
            ConsecutiveSamples = ConsecutiveSamples,
            DecimalPlaces = DecimalPlaces,
            TrendPointId = TrendDataRow is { } trend && ids.TryGetValue(trend.PointId, out var trendId) ? trendId : null,
            Points = [.. CapturePointDefinitions().Select(p => p with { PointId = ids[p.PointId] })]
        };
    }

    /// <summary>
    /// Loads a saved window into this one. Fields are restored with row rebuilding suspended, then
    /// ApplyPointDefinitions builds the rows once from the saved points.
    /// </summary>
    public void RestoreConfiguration(WorkspacePollingTask saved, bool copy = false)
    {
        // Active alarms of the rows about to be dropped are ended while the window id and rows
        // still name them.
        ClosePointAlarms("配置变更");
        // While suspended, setters such as UnitId and Quantity notify but do not invalidate data
        // or rebuild rows against half-restored fields.
        _suspendPointUpdates = true;
        try
        {
            WindowId = copy ? Guid.NewGuid() : saved.WindowId;
            Name = saved.Name;
            UnitId = saved.UnitId;
            Quantity = saved.Quantity;
            Interval = saved.IntervalMilliseconds;
            // Single throws when the saved function code is not one of the four read functions,
            // and Enum.Parse throws for an unknown notation; either exception propagates after the
            // flag is reset.
            _selectedFunction = ReadFunctions.Single(f => (int)f.Function == saved.FunctionCode);
            _addressDisplayMode = Enum.Parse<AddressDisplayMode>(saved.AddressDisplayMode);
            _address = saved.Address;
            SetDefaultFields(saved.GetPointDefaults());
            BulkWriteValues = saved.BulkWriteValues;
            _pointDefinitions = [];
            DataRows.Clear();
            _pointNames = saved.PointNames;
            _trendPointId = saved.TrendPointId;
        }
        finally
        {
            _suspendPointUpdates = false;
        }
        ApplyPointDefinitions(saved.Points, saved.PointNames, copy);
        OnPropertyChanged(string.Empty);
    }

    /// <summary>
    /// Replaces all point definitions and rebuilds the rows. A point without a protocol address is
    /// placed at the start address plus its offset; for example, start 100 and offset 3 give 103.
    /// </summary>
    public void ApplyPointDefinitions(IReadOnlyCollection<WorkspaceDataPoint>? points, string? legacyPointNames = null, bool copy = false)
    {
        var start = ModbusAddressFormatter.Parse(Address, AddressDisplayMode, SelectedFunction.Function);
        _pointDefinitions = points?.Select(p => p with
        {
            PointId = copy ? Guid.NewGuid() : p.PointId,
            ProtocolAddress = p.ProtocolAddress ?? start + p.Offset
        }).ToList() ?? [];
        // Alarms of the current rows end before those rows are cleared, while the rows still
        // identify them.
        ClosePointAlarms("配置变更");
        DataRows.Clear();
        RebuildDataPoints();
        // Legacy comma-separated names are applied only when there are no point definitions to
        // carry names.
        if ((points is null || points.Count == 0) && !string.IsNullOrWhiteSpace(legacyPointNames))
        {
            ApplyLegacyPointNames(legacyPointNames);
        }
        // In a copy the point ids are new, so the saved trend id is remapped to the new point at
        // the same protocol address, or cleared if there is none.
        if (copy && points is not null && _trendPointId is { } oldId)
        {
            var old = points.FirstOrDefault(p => p.PointId == oldId);
            _trendPointId = old is null
                ? null
                : _pointDefinitions.FirstOrDefault(p => p.ProtocolAddress == (old.ProtocolAddress ?? start + old.Offset))?.PointId;
        }
    }

    /// <summary>
    /// Builds the layout that the given changes would produce, without committing anything.
    /// Additions whose id already exists are skipped, and the settings replace those of matching
    /// points.
    /// </summary>
    public PointLayout PreviewPointChanges(
        IReadOnlyDictionary<Guid, PointSettings> settings,
        IEnumerable<WorkspaceDataPoint>? additions = null)
    {
        var definitions = CapturePointDefinitions().ToList();
        if (additions is not null)
        {
            foreach (var definition in additions)
            {
                if (definitions.All(p => p.PointId != definition.PointId))
                {
                    definitions.Add(definition);
                }
            }
        }

        definitions = [.. definitions.Select(p =>
            settings.TryGetValue(p.PointId, out var changed)
                ? p with { Settings = changed }
                : p)];
        var request = CreateReadRequest();
        return PointConfiguration.BuildLayout(
            request.Address,
            request.Quantity,
            GetPointDefaults(),
            definitions,
            !IsRegisterTask);
    }

    /// <summary>
    /// Commits the previewed layout while keeping the data source, so cached values are re-decoded
    /// with the new settings instead of being discarded.
    /// </summary>
    public void ApplyPointChanges(
        IReadOnlyDictionary<Guid, PointSettings> settings,
        IEnumerable<WorkspaceDataPoint>? additions = null)
    {
        var layout = PreviewPointChanges(settings, additions);
        CommitLayout(layout, sourceChanged: false);
        _eventSink("CONFIG", $"{Name}: 点位配置已应用 ({settings.Count})");
    }

    /// <summary>
    /// Applies a parse type and byte order to one row, or to many rows from a start address. It is
    /// refused when the revision moved or the parse is not available for the cached data.
    /// </summary>
    public void ApplyParseImmediately(
        DataRow row,
        DisplayDataType type,
        ByteOrder? order,
        bool allPoints,
        long expectedRevision,
        int? parseStartAddress = null)
    {
        if (expectedRevision != ConfigurationRevision)
        {
            throw new ArgumentException("配置已变化，请重新选择解析方式。");
        }
        // A null order becomes the enum default before normalisation. The check below needs cached
        // register data, since PreviewParses is empty without it.
        var normalized = PointValueCodec.NormalizeByteOrder(type, order.GetValueOrDefault());
        if (!IsRegisterTask || !PreviewParses(row, row.Configuration).Any(p => p.IsAvailable && p.DataType == type && p.ByteOrder == normalized))
        {
            throw new ArgumentException("此解析方式当前不可用。");
        }
        if (allPoints)
        {
            if (parseStartAddress is null)
            {
                throw new ArgumentException("批量应用前请选择起始地址。");
            }
            ApplyBulkParse(type, normalized, parseStartAddress.Value, expectedRevision);
            return;
        }
        var selectedAddress = row.Address;
        // The row's definition is passed as an addition so the override applies even if the row is
        // missing from the captured definitions.
        ApplyPointChanges(new Dictionary<Guid, PointSettings>
        {
            [row.PointId] = row.Definition.Settings with
            {
                ParseMode = PointSettingMode.Override,
                DataType = type,
                ByteOrder = normalized
            }
        }, [row.Definition]);
        // Rows are rebuilt, so the selection is restored to the row now covering the old address.
        // For example, a Float32 override at 100 spans 100 and 101 and is found by the containment
        // test.
        SelectedDataRow = DataRows.FirstOrDefault(point =>
            point.Address <= selectedAddress && selectedAddress < point.Address + point.RegisterCount);
        Status = AppLanguageManager.Format(
            "已应用到当前参数：{0}",
            "Applied to this point: {0}",
            $"{type} · {PointValueCodec.OrderLabel(type, normalized)}");
    }

    /// <summary>
    /// Returns the protocol start address and count of the current read request.
    /// </summary>
    public (int Start, int Count) GetBulkParseReadRange()
    {
        var request = CreateReadRequest();
        return (request.Address, request.Quantity);
    }

    public PointLayout PreviewBulkParse(DisplayDataType type, ByteOrder order, int protocolStart, long expectedRevision) =>
        CreateBulkParsePlan(type, order, protocolStart, expectedRevision).Layout;

    /// <summary>
    /// Checks in order that the window is open, that the revision matches and that this is a
    /// register task, then plans the layout from the current defaults and definitions.
    /// </summary>
    private PointBulkParsePlan CreateBulkParsePlan(DisplayDataType type, ByteOrder order, int protocolStart, long expectedRevision)
    {
        if (_disposeStarted != 0)
        {
            throw new ArgumentException("当前分组已关闭，不能应用解析设置。");
        }
        if (expectedRevision != ConfigurationRevision)
        {
            throw new ArgumentException("配置已变化，请重新选择解析方式。");
        }
        if (!IsRegisterTask)
        {
            throw new ArgumentException("此解析方式当前不可用。");
        }
        var request = CreateReadRequest();
        var normalized = PointValueCodec.NormalizeByteOrder(type, order);
        return PointBulkParsePlanner.BuildLayout(
            request.Address,
            request.Quantity,
            GetPointDefaults(),
            CapturePointDefinitions(),
            protocolStart,
            type,
            normalized);
    }

    /// <summary>
    /// Commits the plan while keeping the source, selects the row at the start address and reports
    /// how many points were set and how many individual overrides were replaced.
    /// </summary>
    public void ApplyBulkParse(DisplayDataType type, ByteOrder order, int protocolStart, long expectedRevision)
    {
        var plan = CreateBulkParsePlan(type, order, protocolStart, expectedRevision);
        CommitLayout(plan.Layout, sourceChanged: false);
        SelectedDataRow = DataRows.FirstOrDefault(point => point.Address == protocolStart);
        OnPropertyChanged(string.Empty);
        var protocolText = ModbusAddressFormatter.Format(protocolStart, AddressDisplayMode, SelectedFunction.Function);
        Status = AppLanguageManager.Format(
            "已从 {0} 应用 {1} · {2} 个参数，覆盖原独立解析 {3} 项",
            "Applied {1} from {0} · {2} points; replaced {3} individual parse settings",
            protocolText,
            $"{type} · {PointValueCodec.OrderLabel(type, order)}",
            plan.PointCount,
            plan.OverriddenParseCount);
        _eventSink("CONFIG", $"{_device.Name}/{Name}: {Status}");
    }

    /// <summary>
    /// Validates a draft of the window settings against the same limits as reads and polling: a
    /// name of 1..200 characters, an interval of at least 50 ms and a unit id of 1..247. It then
    /// builds the draft's layout from the current point definitions.
    /// </summary>
    public PointLayout PreviewWindowConfiguration(WorkspacePollingTask draft)
    {
        if (string.IsNullOrWhiteSpace(draft.Name) || draft.Name.Length > 200) throw new ArgumentException("窗口名称无效。");
        if (!int.TryParse(draft.IntervalMilliseconds, out var interval) || interval < 50) throw new ArgumentException("轮询周期不能小于 50 ms。");
        if (!byte.TryParse(draft.UnitId, out var unit) || unit is 0 or > 247) throw new ArgumentException("Slave ID 必须是 1..247。");
        var function = (ModbusFunction)draft.FunctionCode;
        var address = ModbusAddressFormatter.Parse(draft.Address, Enum.Parse<AddressDisplayMode>(draft.AddressDisplayMode), function);
        if (!ushort.TryParse(draft.Quantity, out var quantity)) throw new ArgumentException("数量格式不正确。");
        // The request is discarded, so only an exception from it has any effect here.
        ModbusCodec.CreateRead(unit, function, address, quantity);
        // Function codes 1 and 2 build a bit layout; 3 and 4 build a register layout.
        return PointConfiguration.BuildLayout(address, quantity, draft.GetPointDefaults(), CapturePointDefinitions(), draft.FunctionCode is 1 or 2);
    }

    public void ApplyWindowConfiguration(WorkspacePollingTask draft)
    {
        var layout = PreviewWindowConfiguration(draft);
        var request = CreateReadRequest();
        // The source counts as changed when unit, function, protocol start or quantity differ.
        // Unit and quantity are compared as text, so "01" against "1" counts as a change and
        // discards the cached data.
        var sourceChanged = draft.UnitId != UnitId
            || draft.FunctionCode != (int)SelectedFunction.Function
            || request.Address != ModbusAddressFormatter.Parse(draft.Address, Enum.Parse<AddressDisplayMode>(draft.AddressDisplayMode), (ModbusFunction)draft.FunctionCode)
            || draft.Quantity != Quantity;
        _suspendPointUpdates = true;
        try
        {
            _name = draft.Name;
            _unitId = draft.UnitId;
            _quantity = draft.Quantity;
            _interval = draft.IntervalMilliseconds;
            _selectedFunction = ReadFunctions.Single(f => (int)f.Function == draft.FunctionCode);
            _addressDisplayMode = Enum.Parse<AddressDisplayMode>(draft.AddressDisplayMode);
            _address = draft.Address;
            SetDefaultFields(draft.GetPointDefaults());
        }
        finally
        {
            _suspendPointUpdates = false;
        }
        CommitLayout(layout, sourceChanged);
        OnPropertyChanged(string.Empty);
        _eventSink("CONFIG", Name + ": 分组默认配置已应用");
    }

    /// <summary>
    /// Writes the default fields without notifications or rebuilds; every caller raises a full
    /// property refresh afterwards.
    /// </summary>
    private void SetDefaultFields(PointDefaults defaults)
    {
        _displayDataType = defaults.DataType;
        _byteOrder = defaults.ByteOrder;
        _scale = defaults.Scale;
        _offset = defaults.EngineeringOffset;
        _unit = defaults.Unit;
        _lowAlarm = defaults.LowAlarm;
        _highAlarm = defaults.HighAlarm;
        _lowHysteresis = defaults.LowHysteresis;
        _highHysteresis = defaults.HighHysteresis;
        _consecutiveSamples = defaults.ConsecutiveSamples;
        _decimalPlaces = defaults.DecimalPlaces;
    }

    /// <summary>
    /// Rebuilds the rows for a default-field change unless a restore or apply is writing several
    /// fields at once.
    /// </summary>
    private void RefreshDefaultConfiguration()
    {
        if (!_suspendPointUpdates) RebuildDataPoints();
    }

    /// <summary>
    /// Called when the unit, address, quantity or function changes. The epoch bump makes in-flight
    /// reads drop their replies; cached bytes, samples, alarms and row values are cleared, and
    /// quality becomes Stale.
    /// </summary>
    private void InvalidatePointSource()
    {
        if (_suspendPointUpdates) return;
        _configurationEpoch++;
        _lastRegisterData = [];
        _lastSuccessfulRead = null;
        _pointSamples.Clear();
        ClosePointAlarms("采集来源变更");
        foreach (var row in DataRows) row.ClearSample();
        ApplyQuality(DataQuality.Stale);
        RefreshPointAnalysis();
        OnPropertyChanged(nameof(LastUpdateText));
        RefreshFreshnessProperties();
    }

    /// <summary>
    /// Rebuilds the rows from the current fields. Parse and range errors only set Status, so a
    /// half-typed address leaves the previous rows in place.
    /// </summary>
    private void RebuildDataPoints()
    {
        if (_suspendPointUpdates) return;
        try
        {
            var request = CreateReadRequest();
            var layout = PointConfiguration.BuildLayout(request.Address, request.Quantity, GetPointDefaults(), CapturePointDefinitions(), !IsRegisterTask);
            CommitLayout(layout, false);
        }
        catch (Exception ex) when (ex is ArgumentException or OverflowException or FormatException)
        {
            Status = ex.Message;
        }
    }

    /// <summary>
    /// Installs a new layout as DataRows. Alarms end for rows that leave, whose alarm rule version
    /// changes, or all rows when the source changed. Kept rows carry their values over, and the
    /// selection and trend labels are restored afterwards.
    /// </summary>
    private void CommitLayout(PointLayout layout, bool sourceChanged)
    {
        var selectedId = SelectedDataRow?.PointId;
        var previousRows = DataRows.ToDictionary(row => row.PointId);
        // Although named previousActive, this map is keyed from layout.Active, the incoming
        // points; the loop checks each existing row against it.
        var previousActive = layout.Active.ToDictionary(p => p.Definition.PointId);
        foreach (var previousRow in previousRows.Values)
        {
            if (sourceChanged
                || !previousActive.TryGetValue(previousRow.PointId, out var nextPoint)
                || nextPoint.Configuration.RuleVersion != previousRow.Configuration.RuleVersion)
            {
                // The reason is "configuration changed" when the point leaves or still has a
                // threshold, and "rule closed" when it stays but has no low or high alarm left.
                EndPointAlarm(previousRow,
                    !previousActive.TryGetValue(previousRow.PointId, out var previousPoint)
                    || previousPoint.Configuration.LowAlarm is not null
                    || previousPoint.Configuration.HighAlarm is not null
                        ? "配置变更"
                        : "规则关闭");
            }
        }
        // Any in-flight read started under the old layout is discarded when it returns.
        _configurationEpoch++;
        if (sourceChanged)
        {
            _lastRegisterData = [];
            _lastSuccessfulRead = null;
            _pointSamples.Clear();
            CurrentQuality = DataQuality.Stale;
        }
        _pointDefinitions = [.. layout.Definitions];
        DataRows.Clear();
        foreach (var point in layout.Active)
        {
            var register = point.Definition.ProtocolAddress!.Value;
            var displayAddress = ModbusAddressFormatter.Format(register, AddressDisplayMode, SelectedFunction.Function);
            var row = new DataRow(
                point.RegisterOffset,
                register,
                displayAddress,
                point.Definition.IsCustomName ? point.Definition.Name : DefaultPointName(displayAddress),
                IsRegisterTask ? point.Configuration.Unit : "",
                point.Definition,
                point.Configuration,
                isBit: !IsRegisterTask);
            // When the source is unchanged, a row with the same point id inherits its previous
            // value and state, so a settings change does not blank the display.
            if (!sourceChanged && previousRows.TryGetValue(row.PointId, out var oldRow))
                row.CopyStateFrom(oldRow);
            // Each new row reports renames so the trend label refreshes and a CONFIG event is
            // logged.
            row.PropertyChanged += (_, args) =>
            {
                if (args.PropertyName == nameof(DataRow.Name))
                {
                    NotifyTrendLabel();
                    _eventSink("CONFIG", $"{Name}: 点位名称已修改");
                }
            };
            DataRows.Add(row);
        }
        // Drops samples for points that are no longer visible.
        var visibleIds = DataRows.Select(r => r.PointId).ToHashSet();
        foreach (var id in _pointSamples.Keys.Where(id => !visibleIds.Contains(id)).ToArray())
            _pointSamples.Remove(id);
        // Restores the selection by point id; it becomes null if that point left the layout.
        SelectedDataRow = DataRows.FirstOrDefault(row => row.PointId == selectedId);
        RefreshRawRegisterRows();
        RecalculateCachedValues();
        OnPropertyChanged(nameof(PointNames));
        OnPropertyChanged(nameof(IsRegisterTask));
        OnPropertyChanged(nameof(InactivePointSummary));
        OnPropertyChanged(nameof(TrendDataRow));
        NotifyTrendLabel();
    }

    private void NotifyTrendLabel()
    {
        OnPropertyChanged(nameof(TrendLabel));
    }

    /// <summary>
    /// Re-decodes the cached register bytes with each row's current configuration, so scale or type
    /// changes show at once without a new read. The row keeps its present alarm state.
    /// </summary>
    private void RecalculateCachedValues()
    {
        if (IsRegisterTask && _lastRegisterData.Length > 0 && _lastSuccessfulRead is { } at)
        {
            foreach (var row in DataRows)
            {
                var sample = PointSampleDecoder.Decode(_lastRegisterData,
                    new ResolvedPoint(row.Definition, row.Configuration, row.Offset), at, CurrentQuality);
                _pointSamples[row.PointId] = sample;
                row.ApplySample(sample, row.AlarmState);
            }
        }
        RefreshPointAnalysis();
    }

    /// <summary>
    /// Applies a reply to the rows. Bit tasks map one bit per row; register tasks decode each row,
    /// evaluate its alarm and store the sample.
    /// </summary>
    private void Render(ModbusRequest request, byte[] data)
    {
        // ReadCoreAsync sets _lastSuccessfulRead just before this call, so the fallback to the
        // current time applies only to other callers.
        var timestamp = _lastSuccessfulRead ?? DateTimeOffset.Now;
        if (!IsRegisterTask)
        {
            _lastRegisterData = [];
            foreach (var row in DataRows)
            {
                // Bits are packed eight per byte, starting with the lowest bit. For example, row
                // offset 10 reads byte 1, bit 2.
                var bit = (data[row.Offset / 8] & (1 << (row.Offset % 8))) != 0;
                row.UpdateValue(
                    bit ? "ON" : "OFF",
                    bit ? "1" : "0",
                    bit ? "0x01" : "0x00",
                    bit ? 1 : 0,
                    "",
                    "NORMAL",
                    "Transparent",
                    timestamp);
            }
            RefreshPointAnalysis();
            return;
        }
        // Copies the reply so the cache does not share the caller's array.
        _lastRegisterData = [.. data];
        foreach (var row in DataRows)
        {
            var point = new ResolvedPoint(row.Definition, row.Configuration, row.Offset);
            var sample = PointSampleDecoder.Decode(data, point, timestamp, DataQuality.Good);
            _pointSamples[row.PointId] = sample;
            // Creates the evaluator on the point's first decoded sample.
            var evaluator = _pointAlarms.GetValueOrDefault(row.PointId) ?? (_pointAlarms[row.PointId] = new());
            var alarm = evaluator.Evaluate(sample);
            // Alarm transitions are published only for Good samples. A row that changes quality
            // while its alarm is not Normal also gets a quality-change notice.
            if (sample.Quality == DataQuality.Good) PublishPointAlarm(row, alarm, sample.DisplayValue, timestamp);
            if (row.Quality != sample.Quality && alarm != AlarmLevel.Normal)
            {
                PublishAlarmQuality(row, alarm, sample.Quality);
            }
            row.ApplySample(sample, alarm.ToString().ToUpperInvariant());
        }
        RefreshRawRegisterRows();
        RefreshPointAnalysis();
    }

    /// <summary>
    /// Lists one row per register in the read range, with its raw hex or "--" and the name of the
    /// point covering it. Bit tasks and unparsable quantities leave the table empty.
    /// </summary>
    private void RefreshRawRegisterRows()
    {
        RawRegisterRows.Clear();
        if (!IsRegisterTask || !ushort.TryParse(Quantity, out var quantity))
        {
            return;
        }

        var start = ModbusAddressFormatter.Parse(Address, AddressDisplayMode, SelectedFunction.Function);
        for (var index = 0; index < quantity; index++)
        {
            var address = start + index;
            var point = DataRows.FirstOrDefault(row => address >= row.Address && address < row.Address + row.RegisterCount);
            // Register i needs bytes 2i and 2i+1. With 10 cached bytes, indexes 0..4 show hex and
            // index 5 shows "--".
            var raw = index * 2 + 2 <= _lastRegisterData.Length
                ? "0x" + Convert.ToHexString(_lastRegisterData.AsSpan(index * 2, 2))
                : "--";
            RawRegisterRows.Add(new RawRegisterRow(
                index,
                address,
                ModbusAddressFormatter.Format(address, AddressDisplayMode, SelectedFunction.Function),
                raw,
                point?.Name ?? AppLanguageManager.T("未配置")));
        }
    }

    /// <summary>
    /// Rebuilds the analysis table for the selected row: one bit entry, a no-data entry, or every
    /// exact parse of the cached bytes at the row's offset. The previously picked parse is kept
    /// when it still exists.
    /// </summary>
    private void RefreshPointAnalysis()
    {
        var selectedType = SelectedPointAnalysis?.ParseType;
        var selectedOrder = SelectedPointAnalysis?.ParseOrder;
        PointAnalysisRows.Clear();
        if (SelectedDataRow is null)
        {
            NotifyPointAnalysisSummary();
            return;
        }
        if (!IsRegisterTask)
        {
            PointAnalysisRows.Add(new PointAnalysisRow(
                "Bit", "—", 1,
                SelectedDataRow.HexValue, SelectedDataRow.SignedOrBit, SelectedDataRow.Value, true,
                "当前位值", true));
        }
        else if (_lastRegisterData.Length == 0)
        {
            PointAnalysisRows.Add(new PointAnalysisRow(
                "—", "—", 0, "--", "--", "--", false, "尚无有效原始数据", false));
        }
        else
        {
            foreach (var result in DataPointMultiParser.ParseExact(
                _lastRegisterData,
                SelectedDataRow.Offset,
                SelectedDataRow.Configuration.Scale,
                SelectedDataRow.Configuration.EngineeringOffset,
                SelectedDataRow.Configuration.DecimalPlaces))
            {
                // A parse is current when its type matches the row's configuration and either it
                // has no byte order or its order also matches.
                var current = result.DataType == SelectedDataRow.Configuration.DataType
                    && (!result.ByteOrder.HasValue || result.ByteOrder == SelectedDataRow.Configuration.ByteOrder);
                PointAnalysisRows.Add(new PointAnalysisRow(
                    result.DataType.ToString(),
                    PointValueCodec.OrderLabel(result.DataType, result.ByteOrder.GetValueOrDefault()),
                    result.RegisterCount,
                    result.RawHex,
                    result.RawValue,
                    result.EngineeringValue,
                    result.IsAvailable,
                    current ? "当前" : result.Status,
                    current,
                    result.DataType,
                    result.ByteOrder));
            }
        }
        // Falls back to the current parse when the earlier choice no longer appears.
        SelectedPointAnalysis = PointAnalysisRows.FirstOrDefault(p =>
            p.ParseType == selectedType && p.ParseOrder == selectedOrder) ?? CurrentPointAnalysis;
        NotifyPointAnalysisSummary();
    }

    /// <summary>
    /// Returns every exact parse of the cached bytes at the row's offset using the given
    /// configuration, or none before any register data exists.
    /// </summary>
    public IReadOnlyList<PointParseResult> PreviewParses(DataRow row, EffectivePointConfiguration configuration) =>
        _lastRegisterData.Length == 0
            ? []
            : DataPointMultiParser.ParseExact(_lastRegisterData, row.Offset, configuration.Scale,
                configuration.EngineeringOffset, configuration.DecimalPlaces);

    private void NotifyPointAnalysisSummary()
    {
        OnPropertyChanged(nameof(CurrentPointAnalysis));
        OnPropertyChanged(nameof(HasCurrentPointAnalysis));
        OnPropertyChanged(nameof(SelectedPointRawRegisters));
        OnPropertyChanged(nameof(PointAnalysisTitle));
    }

    /// <summary>
    /// Returns the hex of up to four registers starting at the offset, separated by spaces. With 10
    /// cached bytes, offset 1 starts at byte 2 and shows four registers, while offset 4 shows one.
    /// Out-of-range offsets give an empty string.
    /// </summary>
    private string RawRegisterText(int registerOffset)
    {
        var byteOffset = registerOffset * 2;
        if (byteOffset < 0 || byteOffset >= _lastRegisterData.Length)
        {
            return "";
        }

        var byteCount = Math.Min(8, _lastRegisterData.Length - byteOffset);
        return string.Join(" ", Enumerable.Range(0, byteCount / 2)
            .Select(index => Convert.ToHexString(_lastRegisterData.AsSpan(byteOffset + index * 2, 2))));
    }

    /// <summary>
    /// After each successful read, adds a trend point for the trend row when its value is Good and
    /// finite, then writes every row to the active CSV recorder and refreshes its counters.
    /// </summary>
    private void CaptureSamples(ModbusRequest request)
    {
        var now = _lastSuccessfulRead ?? DateTimeOffset.Now;
        var trend = TrendDataRow;
        if (trend?.Quality == DataQuality.Good && double.IsFinite(trend.NumericValue))
        {
            TrendPoints.Add(new TrendPoint(
                now, trend.NumericValue, trend.PointId, trend.Name,
                trend.Unit, trend.Configuration.EngineeringVersion));
            // Keeps only the newest 600 trend points by removing the oldest first.
            while (TrendPoints.Count > 600)
                TrendPoints.RemoveAt(0);
            ClearTrendCommand.NotifyCanExecuteChanged();
        }
        if (_csvRecorder is null)
        {
            return;
        }

        foreach (var row in DataRows)
        {
            RecordPoint(row, now);
        }

        UpdateRecordingStatus(_csvRecorder);
    }

    /// <summary>
    /// Writes one row to the active recorder. Register rows also carry every available parse of
    /// their bytes, and thresholds are written as "Disabled" when unset or for bit tasks. Rows are
    /// skipped while the unit id does not parse.
    /// </summary>
    private void RecordPoint(DataRow row, DateTimeOffset timestamp)
    {
        if (_csvRecorder is null || !byte.TryParse(UnitId, out var unitId)) return;
        var configuration = row.Configuration;
        var allResults = IsRegisterTask && _lastRegisterData.Length > 0
            ? DataPointMultiParser.ParseExact(_lastRegisterData, row.Offset, configuration.Scale, configuration.EngineeringOffset, configuration.DecimalPlaces)
                .ToDictionary(p => p.Key, p => p.IsAvailable ? p.EngineeringValue : "")
            : null;
        _csvRecorder.TryRecord(new DataRecord(timestamp, _device.Name, Name, unitId,
            (byte)SelectedFunction.Function, row.Address, row.Name, row.SignedOrBit, row.Value, row.Unit,
            row.Quality.ToString(), IsRegisterTask ? configuration.DataType.ToString() : "Bit",
            IsRegisterTask ? PointValueCodec.OrderLabel(configuration.DataType, configuration.ByteOrder) : "—",
            (double)configuration.Scale, (double)configuration.EngineeringOffset,
            row.HexValue, IsRegisterTask ? "" : row.SignedOrBit,
            allResults, row.PointId.ToString(), configuration.ConfigurationVersion,
            IsRegisterTask ? (configuration.LowAlarm?.ToString(CultureInfo.InvariantCulture) ?? "Disabled") : "Disabled",
            IsRegisterTask ? (configuration.HighAlarm?.ToString(CultureInfo.InvariantCulture) ?? "Disabled") : "Disabled",
            configuration.Scale.ToString(CultureInfo.InvariantCulture),
            configuration.EngineeringOffset.ToString(CultureInfo.InvariantCulture),
            configuration.LowHysteresis.ToString(CultureInfo.InvariantCulture),
            configuration.HighHysteresis.ToString(CultureInfo.InvariantCulture),
            configuration.ConsecutiveSamples));
    }

    /// <summary>
    /// The key changes whenever the window id, point id or alarm rule version changes, so an alarm
    /// raised under an old rule is tracked apart from the new one.
    /// </summary>
    private string PointAlarmKey(DataRow row) => $"{WindowId:N}:{row.PointId:N}:{row.Configuration.RuleVersion}";

    /// <summary>
    /// The tracker turns the level into transitions, and each one becomes a notification.
    /// Activations carry the new level; other transitions carry the level being left.
    /// </summary>
    private void PublishPointAlarm(
        DataRow row,
        AlarmLevel level,
        string value,
        DateTimeOffset timestamp,
        string reason = "")
    {
        foreach (var transition in _alarmTracker.Evaluate(PointAlarmKey(row), level, timestamp))
        {
            _alarmSink(new AlarmNotification(transition.Key, _device.Name, Name, row.Name,
                row.DisplayAddressRange, value, row.Unit,
                transition.Kind == AlarmTransitionKind.Activated ? transition.Current : transition.Previous,
                transition.Kind, timestamp, row.PointId, row.Configuration.RuleVersion,
                row.Configuration.LowAlarm, row.Configuration.HighAlarm, reason));
        }
    }

    /// <summary>
    /// Publishing Normal makes the tracker emit clearing transitions for active alarms. The point's
    /// evaluator and the row's alarm state are dropped, so the next sample is evaluated from
    /// scratch.
    /// </summary>
    private void EndPointAlarm(DataRow row, string reason)
    {
        PublishPointAlarm(row, AlarmLevel.Normal, row.Value, DateTimeOffset.Now, reason);
        _pointAlarms.Remove(row.PointId);
        row.ClearAlarm();
    }

    /// <summary>
    /// Ends the alarm of every current row with the same reason, such as closing the window or
    /// changing the configuration.
    /// </summary>
    private void ClosePointAlarms(string reason)
    {
        foreach (var row in DataRows)
        {
            EndPointAlarm(row, reason);
        }
    }

    /// <summary>
    /// Reports a quality change for a row in alarm without changing its alarm level.
    /// </summary>
    private void PublishAlarmQuality(DataRow row, AlarmLevel level, DataQuality quality)
    {
        _alarmSink(new AlarmNotification(
            PointAlarmKey(row), _device.Name, Name, row.Name, row.DisplayAddressRange,
            row.Value, row.Unit, level, AlarmTransitionKind.QualityChanged, DateTimeOffset.Now,
            row.PointId, row.Configuration.RuleVersion,
            row.Configuration.LowAlarm, row.Configuration.HighAlarm, "", quality));
    }

    /// <summary>
    /// Sets the window quality and pushes it to every row. Rows in HIGH or LOW alarm get a quality
    /// notice when their quality actually changes.
    /// </summary>
    private void ApplyQuality(DataQuality quality)
    {
        CurrentQuality = quality;
        foreach (var row in DataRows)
        {
            var changed = row.Quality != quality;
            if (changed && row.AlarmState is "HIGH" or "LOW")
            {
                PublishAlarmQuality(row, row.AlarmState == "HIGH" ? AlarmLevel.High : AlarmLevel.Low, quality);
            }
            row.SetQuality(quality);
            // Link/Protocol loss keeps historical values. Any future successful sample
            // must drive its configured hysteresis/debounce again; polling alone must
            // not reuse the previous HIGH/LOW state merely because data is stale.
            if (quality != DataQuality.Good && _pointAlarms.TryGetValue(row.PointId, out var evaluator))
                evaluator.ResetPending();
            // A row that just became non-Good is written to the CSV at once, so the recording
            // shows when data degraded even without a successful read.
            if (changed && quality != DataQuality.Good)
            {
                RecordPoint(row, DateTimeOffset.Now);
            }
        }
    }

    /// <summary>
    /// Confirms that a register write starts at the row's address and covers only whole points with
    /// the same encoding. It throws when the row left the layout or its configuration version
    /// changed.
    /// </summary>
    public void ValidatePointWrite(DataRow row, ushort targetAddress, int registerCount, string version)
    {
        if (!DataRows.Contains(row) || row.Configuration.ConfigurationVersion != version)
            throw new ArgumentException("点位配置已变化，请重新打开写入预览。");
        if (registerCount < 1 || targetAddress != row.Address)
            throw new ArgumentException("写入必须从所选参数起始地址开始。");
        // Walks point by point from the start. For example, a Float32 row at 100 with a count of 4
        // needs another point at 102 with the same encoding that ends by 104; a gap, a different
        // encoding or a point running past the end is refused.
        var end = (long)targetAddress + registerCount;
        var cursor = (int)targetAddress;
        while (cursor < end)
        {
            var point = DataRows.FirstOrDefault(p => p.Address == cursor);
            if (point is null || !point.Configuration.SameEncoding(row.Configuration) || cursor + point.RegisterCount > end)
                throw new ArgumentException("批量写入范围包含不同解析配置或不完整参数，请按点位分别写入。");
            cursor += point.RegisterCount;
        }
    }
}
