/*
 * Runs a Modbus register scan against one device from a WPF view. It turns the text inputs into a
 * validated scan definition, streams per-address evidence from RegisterAddressScanner, and feeds
 * that evidence into result rows and merged address segments. StartCommand runs the scan as a
 * tracked task. A shared cancellation source lets the stop command, a license change, disposal or
 * CancelAndWaitAsync end it. Status and address-range filters act on the default collection views,
 * and those views also decide which rows Export writes to CSV. Scan inputs are loaded from and
 * saved to a per-device preference store.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Data;
using Microsoft.Win32;
using Renvatec.Application;
using LicenseManager = Renvatec.Application.LicenseManager;
using Renvatec.Domain;
using Renvatec.Presentation.Wpf.Localization;
using Renvatec.Protocol;

namespace Renvatec.Presentation.Wpf;

public sealed class RegisterScanViewModel : BindableBase, IDisposable
{
    private readonly DeviceViewModel _device;
    private readonly LicenseManager _licenseManager;
    /// <summary>
    /// Optional callback for large ranges; the scan is abandoned only when it returns false.
    /// </summary>
    private readonly Func<RegisterScanDefinition, bool>? _confirmLargeScan;
    /// <summary>
    /// The running scan's cancellation source, shared by StartAsync, Stop, CancelAndWaitAsync, the
    /// license handler and Dispose; null when no scan is running.
    /// </summary>
    private CancellationTokenSource? _cancellation;
    /// <summary>
    /// The task of the current scan, kept so CancelAndWaitAsync can await its completion.
    /// </summary>
    private Task? _activeScanTask;
    private string _unitId;
    private string _requestInterval;
    private bool _isScanning;
    private double _progress;
    private RegisterResultFilter _selectedFilter;
    private RegisterScanSegmentRow? _selectedSegment;
    private ModbusFunction _selectedFunction = ModbusFunction.ReadHoldingRegisters;
    private string _startAddress = "0";
    private string _endAddress = "999";
    private string _batchSize = "64";
    private string _retryCount = "1";
    private string _filterStartAddress = "";
    private string _filterEndAddress = "";

    public IReadOnlyList<ReadFunctionOption> Functions { get; } =
    [
        new(AppLanguageManager.Format("03 · 读保持寄存器", "03 · Read Holding Registers"), ModbusFunction.ReadHoldingRegisters),
        new(AppLanguageManager.Format("04 · 读输入寄存器", "04 · Read Input Registers"), ModbusFunction.ReadInputRegisters)
    ];

    /// <summary>
    /// Filled in chunks through AddRange instead of per row, which keeps collection-change
    /// notifications down during long scans.
    /// </summary>
    public BulkObservableCollection<RegisterScanRow> Results { get; } = [];
    public ObservableCollection<RegisterScanSegmentRow> Segments { get; } = [];

    public IReadOnlyList<RegisterResultFilterOption> FilterOptions { get; } =
    [
        new(AppLanguageManager.Format("全部结果", "All Results"), RegisterResultFilter.All),
        new(AppLanguageManager.Format("仅可读取", "Readable Only"), RegisterResultFilter.Readable),
        new(AppLanguageManager.Format("仅异常", "Errors Only"), RegisterResultFilter.Errors),
        new(AppLanguageManager.Format("仅超时", "Timeouts Only"), RegisterResultFilter.Timeout)
    ];

    public RegisterScanViewModel(
        DeviceViewModel device,
        LicenseManager licenseManager,
        string? initialUnitId = null,
        Func<RegisterScanDefinition, bool>? confirmLargeScan = null)
    {
        _device = device ?? throw new ArgumentNullException(nameof(device));
        _licenseManager = licenseManager ?? throw new ArgumentNullException(nameof(licenseManager));
        _confirmLargeScan = confirmLargeScan;
        var preferences = RegisterScanPreferencesStore.Load(_device.ScanPreferenceKey);
        // A valid caller-supplied unit id (1..247) wins over the saved preference, and "1" is the
        // last fallback; for example "0" or "abc" falls through to the preference.
        _unitId = byte.TryParse(initialUnitId, out var initialUnit) && initialUnit is >= 1 and <= 247
            ? initialUnit.ToString(CultureInfo.InvariantCulture)
            : preferences?.UnitId ?? "1";
        // A stored function is accepted only if it is FC03 or FC04, so any other saved value
        // resets to holding registers.
        _selectedFunction = preferences?.Function is ModbusFunction.ReadHoldingRegisters or ModbusFunction.ReadInputRegisters
            ? preferences.Function
            : ModbusFunction.ReadHoldingRegisters;
        _startAddress = preferences?.StartAddress ?? "0";
        _endAddress = preferences?.EndAddress ?? "999";
        _batchSize = preferences?.BatchSize ?? "64";
        // Without saved preferences, serial devices default to a longer interval (50 ms) than
        // others (20 ms).
        _requestInterval = preferences?.RequestInterval ?? (device.IsSerial ? "50" : "20");
        _retryCount = preferences?.RetryCount ?? "1";

        // Start and Stop are mutually exclusive on IsScanning; Clear and Export also need at least
        // one result.
        StartCommand = new AsyncCommand(StartTrackedAsync, () => !IsScanning);
        StopCommand = new RelayCommand(Stop, () => IsScanning);
        ClearCommand = new RelayCommand(Clear, () => !IsScanning && Results.Count > 0);
        ExportCommand = new RelayCommand(Export, () => !IsScanning && Results.Count > 0);

        // The default views wrap the live collections, so the filters below change only what is
        // shown and exported, never the stored rows.
        ResultsView = CollectionViewSource.GetDefaultView(Results);
        ResultsView.Filter = FilterResult;
        SegmentsView = CollectionViewSource.GetDefaultView(Segments);
        SegmentsView.Filter = FilterSegment;
        _licenseManager.SnapshotChanged += OnLicenseSnapshotChanged;
    }

    public string DeviceName => _device.Name;
    public DeviceViewModel Device => _device;
    public string DeviceStatus => _device.Status;
    public ICollectionView ResultsView { get; }
    public ICollectionView SegmentsView { get; }

    public string UnitId { get => _unitId; set => Set(ref _unitId, value); }
    public ModbusFunction SelectedFunction { get => _selectedFunction; set => Set(ref _selectedFunction, value); }
    public string StartAddress { get => _startAddress; set => Set(ref _startAddress, value); }
    public string EndAddress { get => _endAddress; set => Set(ref _endAddress, value); }
    public string BatchSize { get => _batchSize; set => Set(ref _batchSize, value); }
    public string RequestInterval { get => _requestInterval; set => Set(ref _requestInterval, value); }
    public string RetryCount { get => _retryCount; set => Set(ref _retryCount, value); }

    public RegisterResultFilter SelectedFilter
    {
        get => _selectedFilter;
        set
        {
            // Views are refreshed only when Set reports an actual change, so re-selecting the same
            // filter does no work.
            if (!Set(ref _selectedFilter, value)) return;
            RefreshViews();
        }
    }

    public string FilterStartAddress
    {
        get => _filterStartAddress;
        set { if (Set(ref _filterStartAddress, value)) RefreshViews(); }
    }

    public string FilterEndAddress
    {
        get => _filterEndAddress;
        set { if (Set(ref _filterEndAddress, value)) RefreshViews(); }
    }

    public RegisterScanSegmentRow? SelectedSegment { get => _selectedSegment; set => Set(ref _selectedSegment, value); }

    public bool IsScanning
    {
        get => _isScanning;
        private set
        {
            // Every command's availability depends on IsScanning, so all four must be re-queried
            // whenever it flips.
            if (!Set(ref _isScanning, value)) return;
            StartCommand.NotifyCanExecuteChanged();
            StopCommand.NotifyCanExecuteChanged();
            ClearCommand.NotifyCanExecuteChanged();
            ExportCommand.NotifyCanExecuteChanged();
        }
    }

    public double Progress { get => _progress; private set => Set(ref _progress, value); }

    private string _progressText = "0/0 · 0%";
    public string ProgressText { get => _progressText; private set => Set(ref _progressText, value); }

    private string _statusText = "等待扫描";
    public string StatusText { get => _statusText; private set => Set(ref _statusText, value); }

    private string _requestProgressText = "总线请求 0";
    public string RequestProgressText { get => _requestProgressText; private set => Set(ref _requestProgressText, value); }

    public AsyncCommand StartCommand { get; }
    public RelayCommand StopCommand { get; }
    public RelayCommand ClearCommand { get; }
    public RelayCommand ExportCommand { get; }

    /// <summary>
    /// Parses and range-checks every text input; each failure throws ArgumentException whose
    /// message StartAsync shows in StatusText. After these checks the definition runs its own
    /// Validate.
    /// </summary>
    private RegisterScanDefinition CreateDefinition()
    {
        if (!(byte.TryParse(UnitId, out var unitId) && unitId is >= 1 and <= 247))
            throw new ArgumentException("Slave ID 必须是 1..247。");
        if (!ushort.TryParse(StartAddress, out var startAddress))
            throw new ArgumentException("起始地址必须是 0..65535。");
        if (!ushort.TryParse(EndAddress, out var endAddress) || endAddress < startAddress)
            throw new ArgumentException("结束地址必须是 0..65535，且不能小于起始地址。");
        // The batch limit of 125 matches the Modbus maximum register count for one FC03/FC04 read.
        if (!(ushort.TryParse(BatchSize, out var batchSize) && batchSize is >= 1 and <= 125))
            throw new ArgumentException("每批数量必须是 1..125。");
        if (!(int.TryParse(RequestInterval, out var intervalMilliseconds) && intervalMilliseconds is >= 0 and <= 60_000))
            throw new ArgumentException("请求间隔必须是 0..60000 ms。");
        if (!(int.TryParse(RetryCount, out var retryCount) && retryCount is >= 0 and <= 10))
            throw new ArgumentException("重试次数必须是 0..10。");

        var definition = new RegisterScanDefinition(
            unitId,
            SelectedFunction,
            startAddress,
            endAddress,
            batchSize,
            TimeSpan.FromMilliseconds(intervalMilliseconds),
            retryCount);
        definition.Validate();
        return definition;
    }

    /// <summary>
    /// Runs one whole scan. Every early exit, including a thrown validation error or a declined
    /// large scan, still passes through finally, which clears IsScanning and releases the exclusive
    /// lease.
    /// </summary>
    private async Task StartAsync()
    {
        CancellationTokenSource? cancellation = null;
        IDisposable? scanLease = null;
        List<RegisterScanRow>? pendingRows = null;
        try
        {
            // License and polling checks come before taking the lease, so a refused start never
            // holds the device.
            if (!_licenseManager.IsAllowed(Capability.RegisterScanning, out var reason))
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(reason)
                    ? "当前许可证未开启寄存器扫描。"
                    : reason);
            if (_device.Tasks.Any(task => task.IsPolling))
                throw new InvalidOperationException("请先停止该设备的所有轮询任务再扫描。");
            scanLease = _device.BeginExclusiveScan();

            var definition = CreateDefinition();
            // With no callback the comparison is null == false, which is false, so large scans
            // proceed without asking.
            if (definition.TotalRegisters > 10_000 && _confirmLargeScan?.Invoke(definition) == false)
            {
                StatusText = "已取消大范围扫描";
                return;
            }
            // Preferences are saved only after validation and confirmation, so rejected inputs
            // never overwrite good ones.
            RegisterScanPreferencesStore.Save(_device.ScanPreferenceKey, new RegisterScanPreferences(
                UnitId, SelectedFunction, StartAddress, EndAddress, BatchSize, RequestInterval, RetryCount));
            // The source is published before IsScanning turns true, so Stop is never enabled
            // without something to cancel.
            cancellation = new CancellationTokenSource();
            _cancellation = cancellation;
            IsScanning = true;
            Results.Clear();
            Segments.Clear();
            ExportCommand.NotifyCanExecuteChanged();
            Progress = 0;
            ProgressText = $"0/{definition.TotalRegisters} · 0%";
            RequestProgressText = "总线请求 0";
            StatusText = "正在连接 " + DeviceName + "…";

            var session = await _device.GetSessionAsync(cancellation.Token);
            var scanner = new RegisterAddressScanner(session);
            var completed = 0;
            var readable = 0;
            var unsupported = false;
            var started = DateTime.UtcNow;
            var lastProgressUpdate = DateTime.MinValue;
            // Rows are buffered here and flushed in chunks of 128 (the local batchSize, unrelated
            // to the Modbus batch size).
            pendingRows = new List<RegisterScanRow>(128);
            const int batchSize = 128;

            // Progress<T> posts reports to the context it was created on, so this text update runs
            // on that context.
            var progress = new Progress<RegisterScanProgress>(value =>
            {
                RequestProgressText = $"总线请求 {value.RequestsSent} · 当前地址块 {value.Address}–{value.Address + value.Quantity - 1} · 拆分层级 {value.SplitDepth}";
            });

            await foreach (var evidence in scanner.ScanAsync(definition, cancellation.Token, progress))
            {
                var row = RegisterScanRow.From(definition.Function, evidence);
                pendingRows.Add(row);
                // Segments are updated per row, while Results lag by up to one buffered chunk.
                AppendSegment(row);

                if (pendingRows.Count >= batchSize)
                {
                    Results.AddRange(pendingRows);
                    pendingRows.Clear();
                }

                completed++;
                if (evidence.Status == RegisterScanStatus.Readable) readable++;
                if (evidence.Status == RegisterScanStatus.Unsupported) unsupported = true;

                var now = DateTime.UtcNow;
                // The first row always updates because lastProgressUpdate starts at MinValue.
                // After that, updates happen on the last register, every 64th register, or once
                // 100 ms have passed.
                if (completed == definition.TotalRegisters || completed % 64 == 0 ||
                    now - lastProgressUpdate >= TimeSpan.FromMilliseconds(100))
                {
                    Progress = completed * 100d / definition.TotalRegisters;
                    var elapsed = now - started;
                    // Remaining time is the elapsed time scaled by remaining/completed; for
                    // example 10 s for 250 of 1000 registers gives 10 × 750 / 250 = 30 s.
                    var remaining = TimeSpan.FromTicks((long)((double)(elapsed.Ticks * (definition.TotalRegisters - completed)) / completed));
                    ProgressText = $"{completed}/{definition.TotalRegisters} · {Progress:F0}% · 预计剩余 {remaining:mm\\:ss}";
                    StatusText = $"正在扫描地址 {evidence.Address}/{definition.EndAddress} · 可读取 {readable}";
                    lastProgressUpdate = now;
                }
            }

            // Flushes the final partial chunk and clears it, so finally does not add these rows a
            // second time.
            Results.AddRange(pendingRows);
            pendingRows.Clear();
            ExportCommand.NotifyCanExecuteChanged();
            StatusText = unsupported
                ? "扫描已停止 · 从站不支持 " + FormatFunction(definition.Function)
                : $"扫描完成 · 共 {completed} 个地址 · 可读取 {readable}";
        }
        catch (OperationCanceledException)
        {
            StatusText = "扫描已取消";
        }
        catch (Exception ex)
        {
            StatusText = "扫描失败：" + ex.Message;
        }
        finally
        {
            // Preserve any in-flight evidence before releasing the scan lock.
            // This also covers cancellation that happens while a final batch is
            // still being collected but before the UI flush reached it.
            if (pendingRows is { Count: > 0 })
                Results.AddRange(pendingRows);
            ExportCommand.NotifyCanExecuteChanged();
            IsScanning = false;
            scanLease?.Dispose();
            // The shared field is cleared only if it still holds this run's source, and the source
            // is disposed after IsScanning is already false.
            if (ReferenceEquals(_cancellation, cancellation)) _cancellation = null;
            cancellation?.Dispose();
        }
    }

    /// <summary>
    /// Records the running task before awaiting it, so CancelAndWaitAsync can find a scan that is
    /// still in progress.
    /// </summary>
    private Task StartTrackedAsync()
    {
        var task = StartAsync();
        _activeScanTask = task;
        return AwaitAndClearAsync(task);
    }

    private async Task AwaitAndClearAsync(Task task)
    {
        try { await task; }
        finally { if (ReferenceEquals(_activeScanTask, task)) _activeScanTask = null; }
    }

    /// <summary>
    /// Only requests cancellation; StartAsync observes it through the token and reports the
    /// cancelled state itself.
    /// </summary>
    private void Stop() => _cancellation?.Cancel();

    /// <summary>
    /// Cancels and then waits for the scan to finish its finally block, so the lease and
    /// collections are settled when this returns.
    /// </summary>
    public async Task CancelAndWaitAsync()
    {
        _cancellation?.Cancel();
        var task = _activeScanTask;
        if (task is not null)
        {
            try { await task; }
            catch (OperationCanceledException) { }
        }
    }

    /// <summary>
    /// The snapshot argument is ignored; permission is re-queried, and a running scan is cancelled
    /// once scanning is no longer allowed.
    /// </summary>
    private void OnLicenseSnapshotChanged(LicenseSnapshot snapshot)
    {
        if (!_licenseManager.IsAllowed(Capability.RegisterScanning, out _))
            _cancellation?.Cancel();
    }

    /// <summary>
    /// Resets results and progress texts; ClearCommand is re-queried here because emptying Results
    /// changes its condition without touching IsScanning.
    /// </summary>
    private void Clear()
    {
        Results.Clear();
        Segments.Clear();
        Progress = 0;
        ProgressText = "0/0 · 0%";
        RequestProgressText = "总线请求 0";
        StatusText = "等待扫描";
        ExportCommand.NotifyCanExecuteChanged();
        ClearCommand.NotifyCanExecuteChanged();
    }

    private void Export()
    {
        var dialog = new SaveFileDialog
        {
            Title = AppLanguageManager.T("导出寄存器扫描结果"),
            Filter = AppLanguageManager.T("CSV 文件 (*.csv)|*.csv"),
            FileName = $"register-scan-{DateTime.Now:yyyyMMdd-HHmmss}.csv"
        };
        if (dialog.ShowDialog() != true) return;

        var lines = new List<string>
        {
            "Device,SlaveId,Function,ProtocolAddress,TraditionalAddress,Status,Hex,Unsigned,Signed,Exception,Detail,ResponseTimeMs,Timestamp"
        };
        // Exports what the filtered view currently shows, in view order, not every collected row.
        var rows = ResultsView.Cast<RegisterScanRow>().ToArray();
        // Text fields are quoted through Csv, while the address, numeric values and response time
        // are written as they are.
        lines.AddRange(rows.Select(row => string.Join(",", new object[]
        {
            Csv(DeviceName), Csv(UnitId), Csv(row.Function), row.ProtocolAddress, Csv(row.TraditionalAddress),
            Csv(row.Status), Csv(row.HexValue), row.UnsignedValue, row.SignedValue, Csv(row.Exception),
            Csv(row.Detail), row.ResponseTimeMilliseconds, Csv(row.Timestamp)
        })));
        // UTF8Encoding(true) writes a byte-order mark at the start of the file.
        try { File.WriteAllLines(dialog.FileName, lines, new UTF8Encoding(true)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A locked file or a folder without write access is reported in the status line.
            StatusText = $"导出失败：{ex.Message}";
            return;
        }
        StatusText = $"已导出 {rows.Length} 条扫描结果：{dialog.FileName}";
    }

    /// <summary>
    /// Consecutive rows that the last segment accepts are merged into it. Append returns a segment
    /// that is written back in place, raising a replace notification; otherwise a new segment
    /// starts.
    /// </summary>
    private void AppendSegment(RegisterScanRow row)
    {
        if (Segments.Count > 0 && Segments[^1].CanAppend(row))
        {
            Segments[^1] = Segments[^1].Append(row);
            return;
        }
        Segments.Add(RegisterScanSegmentRow.From(row));
    }

    /// <summary>
    /// A row must match both the status filter and the inclusive address range.
    /// </summary>
    private bool FilterResult(object item)
    {
        if (item is not RegisterScanRow row || !MatchesStatus(row.StatusCode)) return false;
        var (start, end) = FilterRange();
        return row.ProtocolAddress >= start && row.ProtocolAddress <= end;
    }

    /// <summary>
    /// A segment is shown when its span overlaps the range; for example 100–199 against filter
    /// 150–300 passes because 199 ≥ 150 and 100 ≤ 300.
    /// </summary>
    private bool FilterSegment(object item)
    {
        if (item is not RegisterScanSegmentRow segment || !MatchesStatus(segment.StatusCode)) return false;
        var (start, end) = FilterRange();
        return segment.EndAddress >= start && segment.StartAddress <= end;
    }

    /// <summary>
    /// "Errors" means anything not readable, so timeouts and other failure statuses are included.
    /// </summary>
    private bool MatchesStatus(RegisterScanStatus status) => SelectedFilter switch
    {
        RegisterResultFilter.Readable => status == RegisterScanStatus.Readable,
        RegisterResultFilter.Errors => status != RegisterScanStatus.Readable,
        RegisterResultFilter.Timeout => status == RegisterScanStatus.Timeout,
        _ => true
    };

    /// <summary>
    /// Empty or unparsable bounds fall back to 0 and 65535, which covers every address.
    /// </summary>
    private (ushort Start, ushort End) FilterRange()
    {
        var start = ushort.TryParse(FilterStartAddress, out var parsedStart) ? parsedStart : (ushort)0;
        var end = ushort.TryParse(FilterEndAddress, out var parsedEnd) ? parsedEnd : ushort.MaxValue;
        // An inverted range becomes (65535, 0), which no single result row's address can satisfy.
        return start > end ? (ushort.MaxValue, (ushort)0) : (start, end);
    }

    private void RefreshViews()
    {
        ResultsView.Refresh();
        SegmentsView.Refresh();
    }

    /// <summary>
    /// Wraps the value in quotes and doubles inner quotes, so a"b becomes "a""b".
    /// </summary>
    private static string Csv(string value) => "\"" + value.Replace("\"", "\"\"") + "\"";

    /// <summary>
    /// Any function other than holding registers is labelled FC04.
    /// </summary>
    private static string FormatFunction(ModbusFunction function) => function == ModbusFunction.ReadHoldingRegisters
        ? "FC03"
        : "FC04";

    /// <summary>
    /// Unsubscribes from license changes and requests cancellation without waiting;
    /// CancelAndWaitAsync is the awaiting variant.
    /// </summary>
    public void Dispose()
    {
        _licenseManager.SnapshotChanged -= OnLicenseSnapshotChanged;
        _cancellation?.Cancel();
    }
}

/// <summary>
/// Pairs a display label with its filter value for the filter selector.
/// </summary>
public sealed record RegisterResultFilterOption(string DisplayName, RegisterResultFilter Value);
