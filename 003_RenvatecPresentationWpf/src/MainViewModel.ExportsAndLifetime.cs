/*
 * Handles the view model's file exports, project saving, periodic status refresh and shutdown,
 * plus the telemetry bucketing helpers they share. Each export shows a save dialog, writes the
 * file, records an event through AddEvent and tracks telemetry with counts reduced to coarse
 * buckets by CountBucket. The status timer tick re-evaluates the license and then calls
 * RefreshGlobalStatus, which updates data ages, navigation status, summary properties and the
 * enabled state of every command. The Ui* predicates back those commands' CanExecute checks, and
 * several of them read _disposeStarted so that nothing new starts once DisposeAsync has begun.
 * DisposeAsync runs one teardown task that cancels work, waits for scans and in-flight commands,
 * and then disposes devices and owned resources.
 */
using Renvatec.Application;
using Renvatec.Domain;
using Renvatec.Infrastructure;
using Renvatec.Presentation.Wpf.Localization;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Threading;

namespace Renvatec.Presentation.Wpf;

public sealed partial class MainViewModel : BindableBase, IAsyncDisposable
{
    /// <summary>
    /// Returns quietly when no device is selected or the dialog is cancelled. Only the first 12
    /// tasks of the selected device contribute rows, one row per trend point, so a device with 20
    /// tasks exports trends for tasks 1 to 12 only.
    /// </summary>
    private void ExportTrend()
    {
        if (SelectedDevice is null)
        {
            return;
        }
        Microsoft.Win32.SaveFileDialog dialog = new()
        {
            Title = "Export trend data",
            Filter = "CSV files (*.csv)|*.csv",
            FileName = $"modbus-trend-{DateTime.Now:yyyyMMdd-HHmmss}.csv"
        };
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // Timestamps use the round-trip "O" format and values use the invariant culture, so a
        // value is always written as 1.5 and never 1,5, which would split the column. Text fields
        // go through Csv, so a device named Pump, 2 stays in one column.
        List<string> lines = ["Timestamp,Device,Series,Value,Unit,PointId,ConfigurationVersion"];
        foreach (PollingTaskViewModel task in SelectedDevice.Tasks.Take(12))
        {
            lines.AddRange(task.TrendPoints.Select(point => string.Join(",",
                point.Timestamp.ToString("O"),
                Csv(SelectedDevice.Name),
                Csv(task.Name),
                point.Value.ToString(CultureInfo.InvariantCulture),
                Csv(point.Unit),
                Csv(point.PointId.ToString()),
                Csv(point.ConfigurationVersion))));
        }
        // Passing true to UTF8Encoding makes the file start with a UTF-8 byte-order mark, so
        // readers that check for it decode non-ASCII device and task names correctly.
        File.WriteAllLines(dialog.FileName, lines, new UTF8Encoding(true));
        AddEvent("EXPORT", AppLanguageManager.Format("趋势数据已导出：{0}", "Trend exported: {0}", dialog.FileName));
        // Telemetry records only the export type and result, never the file path or any device
        // data.
        _telemetry.Track("export.completed", new Dictionary<string, object?> { ["exportType"] = "trend", ["result"] = "success" });
    }

    /// <summary>
    /// Returns the chosen file path, or null when the user cancels the dialog. Exceptions from
    /// building or exporting reach the caller, and in that case no event, telemetry or remembered
    /// directory is recorded.
    /// </summary>
    public async Task<string?> ExportStationPointTableAsync(DeviceViewModel device, string unitId)
    {
        ArgumentNullException.ThrowIfNull(device);
        WorkspaceDevice workspaceDevice = CaptureDevice(device, copy: false);
        // Each character that is invalid in a file name is replaced with an underscore, so A/B
        // becomes A_B.
        string safeDeviceName = string.Concat(device.Name.Select(character => Path.GetInvalidFileNameChars().Contains(character) ? '_' : character));
        // A unit ID that parses as a byte is zero-padded to three digits, so "7" becomes "007".
        // Values outside 0 to 255, such as "300", and non-numeric IDs are used unchanged.
        string safeStationName = byte.TryParse(unitId, out byte station) ? station.ToString("D3", CultureInfo.InvariantCulture) : unitId;
        StationPointTable table = StationPointTableBuilder.Build(workspaceDevice, unitId, DateTimeOffset.Now);
        // The default folder falls back in this order: the folder of the last point-table export,
        // then the folder of the current project file, then My Documents.
        string defaultDirectory = _pointTableExportDirectory
            ?? (CurrentProjectPath is { } projectPath ? Path.GetDirectoryName(projectPath) : null)
            ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        string defaultPath = Path.Combine(defaultDirectory, $"{safeDeviceName}_从站{safeStationName}_点位表.xlsx");
        StationPointTableExportWindow dialog = new(table, defaultPath)
        {
            Owner = System.Windows.Application.Current?.MainWindow
        };
        if (dialog.ShowDialog() != true)
        {
            return null;
        }

        // Excluding inactive points drops those carrying the out-of-range inactive status and
        // renumbers Sequence from 1, so the numbering stays contiguous. For example, sequences 1,
        // 2, 3 with point 2 inactive become 1, 2. Groups are not filtered, so the group count
        // reported below is unchanged.
        if (!dialog.IncludeInactivePoints)
        {
            table = table with
            {
                Points = table.Points
                    .Where(static point => point.Status != "范围外停用")
                    .Select(static (point, index) => point with { Sequence = index + 1 })
                    .ToArray()
            };
        }

        // The export runs on the thread pool so the UI thread stays responsive. The following
        // lines update UI-bound state, so they rely on the await resuming on the dispatcher.
        await Task.Run(() => StationPointTableExporter.Export(dialog.FilePath, table));
        // The folder is remembered only after a successful export and becomes the first choice for
        // the next default path.
        _pointTableExportDirectory = Path.GetDirectoryName(dialog.FilePath);
        AddEvent("EXPORT", AppLanguageManager.Format("从站点位表已导出：{0}", "Slave point table exported: {0}", dialog.FilePath));
        _telemetry.Track("export.completed", new Dictionary<string, object?>
        {
            ["exportType"] = "station-point-table",
            ["result"] = "success",
            ["taskCountBucket"] = CountBucket(table.Groups.Count),
            ["pointCountBucket"] = CountBucket(table.Points.Count)
        });
        return dialog.FilePath;
    }

    /// <summary>
    /// Window geometry and toolbar flags are copied from the caller's layout, while the selection
    /// indices come from the view model. IndexOf returns -1 for an item not in the list, and that
    /// is clamped to 0. FavoriteDeviceNames is always saved empty.
    /// </summary>
    public async Task SaveProjectAsync(string path, WorkspaceLayout windowLayout)
    {
        WorkspaceLayout layout = new()
        {
            Left = windowLayout.Left,
            Top = windowLayout.Top,
            Width = windowLayout.Width,
            Height = windowLayout.Height,
            Maximized = windowLayout.Maximized,
            SelectedDeviceIndex = SelectedDevice is null ? 0 : Math.Max(0, Devices.IndexOf(SelectedDevice)),
            SelectedTaskIndex = SelectedDevice is null || SelectedTask is null ? 0 : Math.Max(0, SelectedDevice.Tasks.IndexOf(SelectedTask)),
            SelectedMainTabIndex = windowLayout.SelectedMainTabIndex,
            ShowFileToolbar = windowLayout.ShowFileToolbar,
            ShowConnectionToolbar = windowLayout.ShowConnectionToolbar,
            ShowRunToolbar = windowLayout.ShowRunToolbar,
            ShowRecordToolbar = windowLayout.ShowRecordToolbar,
            ShowPointTableToolbar = windowLayout.ShowPointTableToolbar,
            IsCompactToolbar = windowLayout.IsCompactToolbar,
            ShowPointAnalysisView = windowLayout.ShowPointAnalysisView,
            FavoriteDeviceNames = []
        };
        WorkspaceProject project = new()
        {
            SavedAtUtc = DateTimeOffset.UtcNow,
            Devices = Devices.Select(device => CaptureDevice(device, copy: false)).ToList(),
            Layout = layout
        };
        // CurrentProjectPath and the status text change only after the store finishes saving. If
        // SaveAsync throws, both keep their previous values.
        await _projectStore.SaveAsync(path, project);
        CurrentProjectPath = Path.GetFullPath(path);
        ProjectStatus = AppLanguageManager.Format("已保存 · {0} · {1:HH:mm:ss}", "Saved · {0} · {1:HH:mm:ss}", Path.GetFileName(path), DateTime.Now);
        AddEvent("PROJECT", AppLanguageManager.Format("工程已原子保存：{0}", "Project saved atomically: {0}", CurrentProjectPath));
        _telemetry.Track("project.saved", new Dictionary<string, object?>
        {
            ["result"] = "success",
            ["deviceCountBucket"] = CountBucket(Devices.Count),
            ["taskCountBucket"] = CountBucket(Devices.Sum(static device => device.Tasks.Count))
        });
    }

    /// <summary>
    /// Events are kept newest first and capped at 1000 entries by trimming the oldest from the end.
    /// A "CONFIG" event also marks the project as having unsaved changes. The type is left-aligned
    /// and padded to 11 characters so the messages line up.
    /// </summary>
    private void AddEvent(string type, string message)
    {
        if (type == "CONFIG")
        {
            ProjectStatus = AppLanguageManager.T("工程有未保存修改");
        }
        Events.Insert(0, $"{DateTime.Now:HH:mm:ss.fff}  {type,-11} {message}");
        while (Events.Count > 1000)
        {
            Events.RemoveAt(Events.Count - 1);
        }
        UpdateOperationFeedback(type, message);
    }

    /// <summary>
    /// Raising CanExecuteChanged makes bound controls re-query the Ui* predicates. Because this
    /// runs on every status tick, a command whose predicate depends on timer-driven state needs its
    /// own line here.
    /// </summary>
    private void RefreshCommands()
    {
        AddTaskCommand.NotifyCanExecuteChanged();
        RemoveDeviceCommand.NotifyCanExecuteChanged();
        RemoveTaskCommand.NotifyCanExecuteChanged();
        ConnectCommand.NotifyCanExecuteChanged();
        DisconnectCommand.NotifyCanExecuteChanged();
        ConnectAllCommand.NotifyCanExecuteChanged();
        DisconnectAllCommand.NotifyCanExecuteChanged();
        StartAllPollingCommand.NotifyCanExecuteChanged();
        StopAllPollingCommand.NotifyCanExecuteChanged();
        ScanUnitsCommand.NotifyCanExecuteChanged();
        ScanBaudRatesCommand.NotifyCanExecuteChanged();
        SendManualRtuCommand.NotifyCanExecuteChanged();
        ScanRawBaudRatesCommand.NotifyCanExecuteChanged();
        RunManualSerialCycleCommand.NotifyCanExecuteChanged();
        ListenSerialCommand.NotifyCanExecuteChanged();
        ExportScanResultsCommand.NotifyCanExecuteChanged();
        ExportSerialHistoryCommand.NotifyCanExecuteChanged();
        ClearSerialHistoryCommand.NotifyCanExecuteChanged();
        StopScanCommand.NotifyCanExecuteChanged();
        ExportTrendCommand.NotifyCanExecuteChanged();
        ClearEventsCommand.NotifyCanExecuteChanged();
        RefreshAlarmCommands();
    }

    private void RefreshGlobalStatus()
    {
        // One timestamp is shared, so every task's data age and the feedback expiry are measured
        // against the same instant.
        DateTimeOffset now = DateTimeOffset.Now;
        foreach (PollingTaskViewModel task in Devices.SelectMany(static device => device.Tasks))
        {
            task.RefreshDataAge(now);
        }
        foreach (NavigationNodeViewModel root in NavigationRoots)
        {
            root.RefreshStatus();
        }
        OnPropertyChanged(nameof(ConnectedDeviceCount));
        OnPropertyChanged(nameof(PollingTaskCount));
        OnPropertyChanged(nameof(RecordingTaskCount));
        OnPropertyChanged(nameof(ActiveAlarmCount));
        OnPropertyChanged(nameof(CommunicationErrorCount));
        OnPropertyChanged(nameof(CommunicationSuccessRate));
        OnPropertyChanged(nameof(CurrentTaskStatus));
        RefreshCommands();
        RefreshInteractionContext();
        ExpireOperationFeedback(now);
    }

    /// <summary>
    /// Resets the traffic filters to empty text, and the direction filter to its value for all
    /// directions.
    /// </summary>
    private void ClearTrafficFilters()
    {
        TrafficDeviceFilter = "";
        TrafficDirectionFilter = "全部";
        TrafficFunctionFilter = "";
        TrafficTextFilter = "";
    }

    /// <summary>
    /// Maps the connection mode to a lowercase transport label for telemetry, and any mode not
    /// listed becomes "unknown".
    /// </summary>
    internal static string TransportName(DeviceViewModel device) => device.Mode switch
    {
        ConnectionMode.ModbusTcp => "tcp",
        ConnectionMode.ModbusRtu => "rtu",
        ConnectionMode.ModbusAscii => "ascii",
        ConnectionMode.ModbusTcpOverUdp => "udp",
        ConnectionMode.ModbusRtuOverTcp => "rtu_over_tcp",
        ConnectionMode.ModbusAsciiOverTcp => "ascii_over_tcp",
        ConnectionMode.ModbusAsciiOverUdp => "ascii_over_udp",
        _ => "unknown"
    };

    /// <summary>
    /// Each upper bound is exclusive: 1500 ms gives "500_1999ms", and exactly 2000 ms gives "2_9s".
    /// </summary>
    internal static string DurationBucket(TimeSpan duration)
    {
        double milliseconds = duration.TotalMilliseconds;
        return milliseconds < 100 ? "under_100ms"
            : milliseconds < 500 ? "100_499ms"
            : milliseconds < 2_000 ? "500_1999ms"
            : milliseconds < 10_000 ? "2_9s"
            : milliseconds < 60_000 ? "10_59s"
            : milliseconds < 300_000 ? "1_4m"
            : "5m_plus";
    }

    /// <summary>
    /// The first matching arm wins, so negative counts map to "0", 7 maps to "6_10", 1000 maps to
    /// "101_1000" and 1001 maps to "1000_plus".
    /// </summary>
    internal static string CountBucket(long count) => count switch
    {
        <= 0 => "0",
        <= 2 => "1_2",
        <= 5 => "3_5",
        <= 10 => "6_10",
        <= 50 => "11_50",
        <= 100 => "51_100",
        <= 1000 => "101_1000",
        _ => "1000_plus"
    };

    /// <summary>
    /// GetBaseException unwraps inner exceptions before the exception is classified. Arm order
    /// matters: TaskCanceledException derives from OperationCanceledException and so counts as
    /// "cancelled", FileNotFoundException counts as "io", and ArgumentNullException counts as
    /// "invalid_configuration". The type-name checks run only when none of the specific types
    /// matched.
    /// </summary>
    internal static string TelemetryErrorCategory(Exception exception)
    {
        Exception actual = exception.GetBaseException();
        return actual switch
        {
            OperationCanceledException => "cancelled",
            TimeoutException => "timeout",
            UnauthorizedAccessException => "permission_denied",
            IOException => "io",
            ArgumentException or FormatException => "invalid_configuration",
            _ when actual.GetType().Name.Contains("License", StringComparison.OrdinalIgnoreCase) => "license_denied",
            _ when actual.GetType().Name.Contains("Modbus", StringComparison.OrdinalIgnoreCase) => "protocol_exception",
            _ => "unknown"
        };
    }

    /// <summary>
    /// The first call sets _disposeStarted and starts the teardown, and every later call wraps the
    /// same task, so the teardown runs once and all callers await the same completion. Setting the
    /// flag first makes UiCanStart, UiCanConnect and UiCanConnectAll refuse new work right away.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        if (_disposeTask is null)
        {
            Interlocked.Exchange(ref _disposeStarted, 1);
            _disposeTask = DisposeCoreAsync();
        }
        return new ValueTask(_disposeTask);
    }

    /// <summary>
    /// Teardown order: the alarm summary is tracked while AlarmEvents is still intact, then the
    /// timer stops so no refresh runs mid-teardown, then the license event is unhooked and lifetime
    /// and scan cancellation are requested. The outer finally disposes devices even if waiting for
    /// scans or commands throws. The inner finally disposes the scan token source, the license
    /// manager and the lifetime source even if device disposal fails. Devices.ToArray takes a
    /// snapshot so the list can change without breaking enumeration.
    /// </summary>
    private async Task DisposeCoreAsync()
    {
        _telemetry.Track("alarm.summary", new Dictionary<string, object?>
        {
            ["activatedCountBucket"] = MainViewModel.CountBucket(AlarmEvents.Count),
            ["acknowledgedCountBucket"] = MainViewModel.CountBucket(AlarmEvents.Count(item => item.IsAcknowledged))
        });
        _statusTimer.Stop();
        _licenseManager.SnapshotChanged -= OnLicenseSnapshotChanged;
        _lifetimeCancellation.Cancel();
        CancelActiveScan();
        try
        {
            await WaitForBusScanAsync();
            await Task.WhenAll(ConnectCommand.ExecutionTask,
                ConnectAllCommand.ExecutionTask,
                DisconnectCommand.ExecutionTask,
                DisconnectAllCommand.ExecutionTask,
                RemoveDeviceCommand.ExecutionTask,
                RemoveTaskCommand.ExecutionTask);
        }
        finally
        {
            try
            {
                await Task.WhenAll(Devices.ToArray().Select(static device => device.DisposeAsync().AsTask()));
            }
            finally
            {
                // The scan token source is swapped to null before it is disposed, so it is
                // disposed only once and later readers see null.
                Interlocked.Exchange(ref _scanCancellation, null)?.Dispose();
                _licenseManager.Dispose();
                _lifetimeCancellation.Dispose();
            }
        }
    }

    bool UiCanStart() => UiCanStart(SelectedDevice);
    /// <summary>
    /// Starting a scan-type operation requires that disposal has not begun, that a device is given,
    /// that no bus scan or other scan is running, that the device has no exclusive scan, and that
    /// the license allows bus scanning.
    /// </summary>
    bool UiCanStart(DeviceViewModel? device) => _disposeStarted == 0 && device is not null && _busScanOperationDevice is null && !IsScanning && !device.IsExclusiveScanActive && CheckCapability(Capability.BusScanning).Allowed;
    bool UiCanStartSerial() => UiCanStartSerial(SelectedDevice);
    bool UiCanStartSerial(DeviceViewModel? device) => device?.IsSerial == true && UiCanStart(device);
    bool UiCanOperateProtocol() => UiCanOperateProtocol(SelectedDevice);
    bool UiCanOperateProtocol(DeviceViewModel? device) => UiCanStartSerial(device) && CheckCapability(Capability.SerialProtocolTools).Allowed;
    bool UiReadyForTask() => SelectedDevice is not null && !Busy && !SelectedDevice.IsExclusiveScanActive;
    bool UiCanSelectTask() => SelectedDevice is not null;
    bool UiCanRunTask() => SelectedTask is not null && !Busy;
    /// <summary>
    /// Connect checks _disposeStarted but Disconnect does not, so devices can still be disconnected
    /// during shutdown.
    /// </summary>
    bool UiCanConnect() => _disposeStarted == 0 && SelectedDevice is { IsConnected: false, IsExclusiveScanActive: false } && !Busy;
    bool UiCanDisconnect() => SelectedDevice is { IsConnected: true, IsExclusiveScanActive: false } && !Busy;
    bool UiCanConnectAll() => _disposeStarted == 0 && Devices.Any(device => !device.IsConnected) && !Busy;
    bool UiCanDisconnectAll() => Devices.Any(device => device.IsConnected) && !Busy && Devices.All(device => !device.IsExclusiveScanActive);
    void StartAll() => ExecuteAllPolling(start: true);
    /// <summary>
    /// Enabled when at least one task of any device can start polling; CanStopAllPolling below
    /// applies the same rule to stopping.
    /// </summary>
    bool CanStartAllPolling() => Devices.SelectMany(static device => device.Tasks).Any(static task => task.StartPollingCommand.CanExecute(null));
    void StopAll() => ExecuteAllPolling(start: false);
    bool CanStopAllPolling() => Devices.SelectMany(static device => device.Tasks).Any(static task => task.StopPollingCommand.CanExecute(null));
    bool UiCanExportScanResults() => ScanResults.Count > 0;
    bool UiCanExportSerialHistory() => SerialTrafficHistory.Count > 0;
    void UiClearSerialHistory() => SerialTrafficHistory.Clear();
    bool UiCanClearSerialHistory() => SerialTrafficHistory.Count > 0;
    bool UiCanStopScan() => IsScanning;
    bool UiCanExportTraffic() => TrafficRows.Count > 0;
    bool UiCanExportTrend() => SelectedDevice is not null;
    void UiClearEvents() => Events.Clear();
    bool UiCanAcknowledgeAlarm() => SelectedAlarmEvent is { IsAcknowledged: false };
    bool UiCanAcknowledgeAlarms() => AlarmEvents.Any(static item => !item.IsAcknowledged);
    bool UiCanClearResolvedAlarms() => AlarmEvents.Any(static item => !item.IsActive);
    bool UiCanExportAlarms() => AlarmEvents.Count > 0;
    void UiClearAlarmFilter() => AlarmFilter = "全部";

    /// <summary>
    /// The license is re-evaluated on every tick, but LicenseStatusText is re-announced only when a
    /// plan is present. The global refresh runs on every tick either way.
    /// </summary>
    void OnStatusTimerTick(object? sender, EventArgs e)
    {
        _licenseManager.Reevaluate();
        if (_licenseManager.Snapshot.Plan != LicensePlan.None)
        {
            OnPropertyChanged(nameof(LicenseStatusText));
        }
        RefreshGlobalStatus();
    }

    /// <summary>
    /// The value wrapped in quotes with each inner quote doubled, so a"b becomes "a""b".
    /// </summary>
    internal static string Csv(string value)
    {
        // The quotes keep commas and line breaks inside a single CSV field.
        return '"' + value.Replace("\"", "\"\"") + '"';
    }
}
