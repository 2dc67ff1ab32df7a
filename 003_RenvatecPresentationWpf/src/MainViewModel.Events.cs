/*
 * Turns alarm transitions from polling tasks into a newest-first alarm history and keeps the
 * workspace of devices, slave stations and register groups editable and navigable. Alarm callbacks
 * are marshalled onto `_uiContext`. Open alarms are tracked by notification key in
 * `_activeAlarmEvents`, so a later quality change or end can find their row in `AlarmEvents`.
 * Workspace edits (add, remove, copy, paste) change `Devices` or `device.Tasks`, then usually call
 * `ResetNavigationSelection`, `RebuildNavigationTree`, `AddEvent` and `RefreshCommands` in that
 * order. Copy and paste go through `WorkspaceDevice`/`WorkspacePollingTask` snapshots. Navigation
 * remembers the last chosen group per device and per (device, unit id) station.
 */
using System.Linq;
using Renvatec.Application;
using Renvatec.Domain;
using Renvatec.Protocol;
using Renvatec.Presentation.Wpf.Localization;

namespace Renvatec.Presentation.Wpf;

public sealed partial class MainViewModel
{
    /// <summary>
    /// Every polling task is built with this method as its alarm callback, so it may run off the UI
    /// thread. All work is posted to `_uiContext` so the bound collections only change on the UI
    /// thread.
    /// </summary>
    private void OnAlarmTransition(AlarmNotification notification)
    {
        _uiContext.Post(_ =>
        {
            // Any kind other than `Activated` or `QualityChanged` is treated as the alarm ending.
            // It only has an effect when the key is still in `_activeAlarmEvents`.
            if (notification.Kind == AlarmTransitionKind.Activated)
            {
                var alarmEvent = new AlarmEventViewModel(notification);
                _activeAlarmEvents[notification.Key] = alarmEvent;
                // New alarms go to index 0, so `AlarmEvents` is ordered newest first. The export
                // reverses it for chronological output.
                AlarmEvents.Insert(0, alarmEvent);
                AddEvent("ALARM", $"{notification.Device}/{notification.Window}/{notification.Point}: {notification.Level} {notification.Value} {notification.Unit}");
            }
            else if (notification.Kind == AlarmTransitionKind.QualityChanged)
            {
                // A quality change for a key that is not currently active is ignored.
                if (_activeAlarmEvents.TryGetValue(notification.Key, out var existing))
                    existing.SetQuality(notification.Quality);
            }
            else if (_activeAlarmEvents.Remove(notification.Key, out var existingAlarm))
            {
                // `Remove` with `out` drops the key and returns its row in one step, so the same
                // key can activate again later as a new row.
                existingAlarm.Recover(notification.Timestamp, notification.Value, notification.EndReason);
                // An empty `EndReason` means a normal recovery with value and unit. Otherwise the
                // alarm ended for a stated reason, which is translated and logged as ALARM-END.
                if (string.IsNullOrEmpty(notification.EndReason))
                    AddEvent("RECOVERY", AppLanguageManager.Format("{0}/{1}/{2}: 已恢复 {3} {4}", "{0}/{1}/{2}: recovered {3} {4}", notification.Device, notification.Window, notification.Point, notification.Value, notification.Unit));
                else
                    AddEvent("ALARM-END", $"{notification.Device}/{notification.Window}/{notification.Point}: {AppLanguageManager.T(notification.EndReason)}");
            }
            // Caps the history at 5000 rows by dropping the last, i.e. oldest, recovered rows one
            // at a time. Active rows are never trimmed, so if every row beyond the cap is active,
            // the loop stops and the list stays larger.
            while (AlarmEvents.Count > 5000)
            {
                var lastRecovered = AlarmEvents.LastOrDefault(item => !item.IsActive);
                if (lastRecovered is null) break;
                AlarmEvents.Remove(lastRecovered);
            }
            // Re-runs the view's filter/sort, lets bound buttons re-query CanExecute, and updates
            // the active count after every transition kind.
            AlarmView.Refresh();
            RefreshAlarmCommands();
            OnPropertyChanged(nameof(ActiveAlarmCount));
        }, null);
    }

    private void AcknowledgeSelectedAlarm()
    {
        // With no selection this does nothing, but the view and commands are still refreshed.
        SelectedAlarmEvent?.Acknowledge(DateTimeOffset.Now);
        AlarmView.Refresh();
        RefreshAlarmCommands();
    }

    private void AcknowledgeAllAlarms()
    {
        // One timestamp is shared by every row acknowledged in this pass, recovered rows included.
        var acknowledgedAt = DateTimeOffset.Now;
        foreach (var alarmEvent in AlarmEvents.Where(item => !item.IsAcknowledged))
            alarmEvent.Acknowledge(acknowledgedAt);
        AlarmView.Refresh();
        RefreshAlarmCommands();
    }

    private void ClearRecoveredAlarmHistory()
    {
        // `ToArray` snapshots the rows first, because removing from the collection while
        // enumerating it would throw. Only recovered rows go; active rows and `_activeAlarmEvents`
        // are untouched.
        foreach (var alarmEvent in AlarmEvents.Where(item => !item.IsActive).ToArray())
            AlarmEvents.Remove(alarmEvent);
        AlarmView.Refresh();
        RefreshAlarmCommands();
    }

    private void ExportAlarms()
    {
        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = AppLanguageManager.T("导出报警事件"),
            Filter = AppLanguageManager.T("CSV 文件 (*.csv)|*.csv"),
            FileName = $"modbus-alarms-{DateTime.Now:yyyyMMdd-HHmmss}.csv"
        };
        // Cancelling the dialog writes nothing, logs nothing and sends no telemetry.
        if (dialog.ShowDialog() != true) return;
        // Column order here must match the field order of the row array below.
        var rows = new List<string> { "OccurredAt,RecoveredAt,AcknowledgedAt,State,Level,Device,Window,Point,Address,Value,Unit,PointId,ConfigurationVersion,Threshold,EndReason" };
        // `Reverse` yields oldest first. Timestamps use the round-trip "O" format, and unset
        // recovery/acknowledge times become empty fields. Every field passes through `Csv`.
        rows.AddRange(AlarmEvents.Reverse().Select(item => string.Join(",", new[] {
            Csv(item.OccurredAt.ToString("O")), Csv(item.RecoveredAt?.ToString("O") ?? ""), Csv(item.AcknowledgedAt?.ToString("O") ?? ""),
            Csv(item.State), Csv(item.Level), Csv(item.Device), Csv(item.Window), Csv(item.Point), Csv(item.Address), Csv(item.Value), Csv(item.Unit),
            Csv(item.PointId.ToString()), Csv(item.ConfigurationVersion), Csv(item.Threshold), Csv(item.EndReason)})));
        // `UTF8Encoding(true)` writes a byte order mark at the start of the file. An I/O exception
        // here propagates before the event log and telemetry lines run.
        File.WriteAllLines(dialog.FileName, rows, new System.Text.UTF8Encoding(true));
        AddEvent("EXPORT", AppLanguageManager.Format("报警事件已导出：{0}", "Alarm events exported: {0}", dialog.FileName));
        _telemetry.Track("export.completed", new Dictionary<string, object> { ["exportType"] = "alarms", ["result"] = "success" });
    }

    /// <summary>
    /// Called after any change to the alarm list or its acknowledgement state, so the four alarm
    /// buttons re-evaluate whether they are enabled.
    /// </summary>
    private void RefreshAlarmCommands()
    {
        AcknowledgeAlarmCommand.NotifyCanExecuteChanged();
        AcknowledgeAllAlarmsCommand.NotifyCanExecuteChanged();
        ClearAlarmHistoryCommand.NotifyCanExecuteChanged();
        ExportAlarmsCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The toolbar entry points differ only in connection mode: Modbus TCP here, Modbus RTU for
    /// serial.
    /// </summary>
    private void AddDevice() => AddDevice(ConnectionMode.ModbusTcp);
    private void AddSerialDevice() => AddDevice(ConnectionMode.ModbusRtu);

    private void AddDevice(ConnectionMode mode)
    {
        // Post-increment, so numbers are never reused after a device is deleted.
        var number = _deviceNumber++;
        var device = new DeviceViewModel(AppLanguageManager.Format("设备 {0}", "Device {0}", number), AddEvent, OnTraffic)
        {
            Mode = mode
        };
        Devices.Add(device);
        SelectedDevice = device;
        // Every new device starts with one register group on unit id "1". That call also selects
        // it, rebuilds the tree and refreshes commands.
        AddTaskToStation(device, "1");
    }

    private async Task RemoveDeviceAsync()
    {
        // With no selected device this is a no-op.
        if (SelectedDevice is not { } device)
            return;

        // The device is disposed before it is dropped from `Devices` and the selection memory.
        await device.DisposeAsync();
        _ = Devices.Remove(device);
        // Purges remembered selections keyed by this device. `ToArray` is needed because entries
        // are removed while iterating the keys.
        _ = _lastSelectedTasks.Remove(device);
        foreach (var key in _lastSelectedStationTasks.Keys.Where(key => ReferenceEquals(key.Device, device)).ToArray())
            _ = _lastSelectedStationTasks.Remove(key);
        // Falls back to the first remaining device, or null when the workspace is now empty.
        SelectedDevice = Devices.FirstOrDefault();
        ResetNavigationSelection();
        RebuildNavigationTree();
        AddEvent("WORKSPACE", AppLanguageManager.Format("已删除设备 {0}", "Device deleted: {0}", device.Name));
    }

    /// <summary>
    /// `_selectedStationUnitId` is only set while a station node is selected. Otherwise it is null
    /// and the new group keeps its default unit id.
    /// </summary>
    private void AddTask() => AddTaskToStation(SelectedDevice, _selectedStationUnitId);

    /// <summary>把一个新的寄存器分组加到指定从站下。每个新建的分组名不会重叠。</summary>
    public void AddTaskToStation(DeviceViewModel device, string? unitId)
    {
        if (device == null)
            return;
        // `_taskNumber` is shared by all devices, so default group names stay unique across the
        // workspace, not just per device.
        var task = new PollingTaskViewModel(AppLanguageManager.Format("寄存器分组 {0}", "Register Group {0}", _taskNumber++), device, _confirmation, AddEvent, CheckCapabilityForOperation, OnAlarmTransition, _telemetry);
        // A null or blank unit id leaves the group's default unit id in place.
        if (!string.IsNullOrWhiteSpace(unitId))
            task.UnitId = unitId;
        device.Tasks.Add(task);
        SelectedDevice = device;
        SelectedTask = task;
        ResetNavigationSelection();
        RebuildNavigationTree();
        AddEvent("WORKSPACE", AppLanguageManager.Format("在 {0} 新建 {1}", "Created {1} on {0}", device.Name, task.Name));
        RefreshCommands();
    }

    /// <summary>
    /// 把一段连续的寄存器地址范围按当前设备的最大读长自动拆分并创建为多个寄存器分组。
    /// 返回值为创建的任务数。
    /// </summary>
    public int AddTasksFromRegisterScan(DeviceViewModel device, byte unitId, ModbusFunction function, ushort startAddress, int quantity)
    {
        // Validation: the device must already be in this workspace, and the unit id must be
        // 1..247. Only FC03/FC04 are allowed, and the range must end at or below 65535. For
        // example, start 65500 with quantity 36 ends at 65535 and passes, while 37 fails.
        ArgumentNullException.ThrowIfNull(device);
        if (!Devices.Contains(device))
            throw new ArgumentException("设备不属于当前工作区。", nameof(device));
        if (unitId is 0 or > 247)
            throw new ArgumentOutOfRangeException(nameof(unitId));
        if (function is not (ModbusFunction.ReadHoldingRegisters or ModbusFunction.ReadInputRegisters))
            throw new ArgumentOutOfRangeException(nameof(function));
        if (quantity <= 0 || (long)startAddress + quantity - 1 > ushort.MaxValue)
            throw new ArgumentOutOfRangeException(nameof(quantity));
        // Splits into ranges of at most 125 registers each, so 300 registers need at least three
        // groups.
        var ranges = RegisterTaskRangePlanner.Split(startAddress, quantity, maximumQuantity: 125);
        for (var index = 0; index < ranges.Count; index++)
        {
            var range = ranges[index];
            // Relies on `AddTaskToStation` leaving the new group in `SelectedTask`. The range
            // values are then written onto that group.
            AddTaskToStation(device, unitId.ToString());
            var task = SelectedTask ?? throw new InvalidOperationException("无法创建寄存器分组。");
            // The name shows an inclusive end address. For example, start 100 with quantity 125
            // becomes "100-224".
            task.Name = AppLanguageManager.Format("扫描结果 {0} {1}-{2}", "Scan Result {0} {1}-{2}", function == ModbusFunction.ReadHoldingRegisters ? "FC03" : "FC04", range.StartAddress, range.StartAddress + range.Quantity - 1);
            task.SelectedFunction = task.ReadFunctions.Single(option => option.Function == function);
            // The address is stored as the raw zero-based protocol address taken from the range.
            task.AddressDisplayMode = AddressDisplayMode.ProtocolZeroBased;
            task.Address = range.StartAddress.ToString();
            task.Quantity = range.Quantity.ToString();
        }
        // One group is created per range, so the range count is the number of groups added.
        return ranges.Count;
    }

    /// <summary>删除指定设备下的某个 Slave ID 站点（含其全部数据窗口）。</summary>
    public async Task RemoveStationAsync(DeviceViewModel device, string unitId)
    {
        // Matches unit ids by exact string. `ToArray` snapshots the list because the loop removes
        // from `device.Tasks`. An unknown unit id returns without logging.
        var tasks = device.Tasks.Where(task => task.UnitId == unitId).ToArray();
        if (tasks.Length == 0)
            return;
        foreach (var task in tasks)
        {
            await task.DisposeAsync();
            _ = device.Tasks.Remove(task);
            // The device-level memory is cleared only if it pointed at one of the removed groups.
            if (ReferenceEquals(_lastSelectedTasks.GetValueOrDefault(device), task))
                _ = _lastSelectedTasks.Remove(device);
        }
        _ = _lastSelectedStationTasks.Remove((device, unitId));
        // Also drops any other station entry of this device whose remembered group was among those
        // removed.
        foreach (var key in _lastSelectedStationTasks.Keys.Where(key => ReferenceEquals(key.Device, device) && tasks.Contains(_lastSelectedStationTasks[key])).ToArray())
            _ = _lastSelectedStationTasks.Remove(key);
        SelectedDevice = device;
        // Picks the remembered or first remaining group, or null if the device is now empty.
        SelectedTask = GetPreferredTask(device);
        ResetNavigationSelection();
        RebuildNavigationTree();
        AddEvent("WORKSPACE", AppLanguageManager.Format("已删除 {0} 的从站 {1}（{2} 个寄存器分组）", "Deleted slave {1} of {0} ({2} register groups)", device.Name, unitId, tasks.Length));
        RefreshCommands();
    }

    public void CopyDevice(DeviceViewModel device)
    {
        // Stores a snapshot, so edits to the source device after copying do not affect later
        // pastes. Pasting can be repeated.
        _copiedDevice = CaptureDevice(device, copy: true);
        AddEvent("WORKSPACE", AppLanguageManager.Format("已复制设备 {0}", "Device copied: {0}", device.Name));
    }

    public void PasteDevice()
    {
        if (_copiedDevice is null)
            return;
        // The "-copy" name is made unique case-insensitively. As the log message says, the
        // restored device starts disconnected.
        var device = RestoreDevice(_copiedDevice, UniqueDeviceName(_copiedDevice.Name + "-copy"));
        Devices.Add(device);
        SelectedDevice = device;
        SelectedTask = device.Tasks.FirstOrDefault();
        ResetNavigationSelection();
        RebuildNavigationTree();
        AddEvent("WORKSPACE", AppLanguageManager.Format("已粘贴设备 {0}（保持断开，轮询未启动）", "Device pasted: {0} (disconnected, polling stopped)", device.Name));
        RefreshCommands();
    }

    public void CopyStation(DeviceViewModel device, string unitId)
    {
        // Copies every group on that unit id. An unknown unit yields an empty list, which leaves
        // `CanPasteStation` false.
        _copiedStationTasks = device.Tasks
            .Where(task => task.UnitId == unitId)
            .Select(CaptureTask)
            .ToList();
        AddEvent("WORKSPACE", AppLanguageManager.Format("已复制 {0} 的从站 {1}", "Copied slave {1} of {0}", device.Name, unitId));
    }

    public void PasteStation(DeviceViewModel targetDevice)
    {
        if (_copiedStationTasks is not { Count: > 0 })
            return;
        // Unit ids that do not parse count as 0, which is never a candidate, so they block
        // nothing.
        var used = targetDevice.Tasks.Select(task => byte.TryParse(task.UnitId, out var id) ? id : (byte)0).ToHashSet();
        // Takes the lowest free id in 1..247. If used is {1,2,4}, the result is 3. If all are
        // used, `FirstOrDefault` returns 0.
        var unitId = Enumerable.Range(1, 247).Select(value => (byte)value).FirstOrDefault(id => !used.Contains(id));
        if (unitId == 0)
            throw new InvalidOperationException("当前设备已没有可用的 Slave ID。");
        PollingTaskViewModel? pasted = null;
        foreach (var saved in _copiedStationTasks)
        {
            // Every pasted group gets the same new unit id, and its name gets "-copy" without a
            // uniqueness check.
            var task = RestoreTask(saved, targetDevice, unitId.ToString(), saved.Name + "-copy");
            targetDevice.Tasks.Add(task);
            // The first pasted group becomes the selection.
            pasted ??= task;
        }
        SelectedDevice = targetDevice;
        SelectedTask = pasted;
        ResetNavigationSelection();
        RebuildNavigationTree();
        AddEvent("WORKSPACE", AppLanguageManager.Format("已粘贴为 {0} 的从站 {1}", "Pasted as slave {1} of {0}", targetDevice.Name, unitId));
        RefreshCommands();
    }

    public bool CanPasteDevice => _copiedDevice is not null;
    public bool CanPasteStation => _copiedStationTasks is { Count: > 0 };

    /// <summary>
    /// The `copy` flag is forwarded to each group's `CaptureConfiguration`. Mode and handshake are
    /// stored as enum names.
    /// </summary>
    private WorkspaceDevice CaptureDevice(DeviceViewModel device, bool copy = true) => new()
    {
        Name = device.Name, ConnectionMode = device.Mode.ToString(), Host = device.Host, TcpPort = device.TcpPort,
        TcpConnectTimeoutMilliseconds = device.TcpConnectTimeoutMilliseconds,
        TcpResponseTimeoutMilliseconds = device.TcpResponseTimeoutMilliseconds, TcpRequestIntervalMilliseconds = device.TcpRequestIntervalMilliseconds, TcpNoDelay = device.TcpNoDelay, TcpKeepAlive = device.TcpKeepAlive, AutoReconnect = device.AutoReconnect,
        ReconnectDelayMilliseconds = device.ReconnectDelayMilliseconds, MaximumReconnectAttempts = device.MaximumReconnectAttempts, SerialPortName = device.SerialPortName, BaudRate = device.BaudRate,
        Parity = device.Parity, DataBits = device.DataBits, StopBits = device.StopBits, ResponseTimeoutMilliseconds = device.ResponseTimeoutMilliseconds,
        WriteTimeoutMilliseconds = device.WriteTimeoutMilliseconds, RequestIntervalMilliseconds = device.RequestIntervalMilliseconds, Handshake = device.Handshake.ToString(),
        DtrEnable = device.DtrEnable, RtsEnable = device.RtsEnable, ReadBufferSize = device.ReadBufferSize, WriteBufferSize = device.WriteBufferSize,
        Tasks = device.Tasks.Select(task => task.CaptureConfiguration(copy)).ToList()
    };

    private static WorkspacePollingTask CaptureTask(PollingTaskViewModel task) => task.CaptureConfiguration(copy: true);

    /// <summary>
    /// `Enum.Parse` throws on an unknown name. `ConnectionMode` is matched case-sensitively, while
    /// `Handshake` ignores case.
    /// </summary>
    private DeviceViewModel RestoreDevice(WorkspaceDevice saved, string name)
    {
        var device = new DeviceViewModel(name, AddEvent, OnTraffic)
        {
            Mode = Enum.Parse<ConnectionMode>(saved.ConnectionMode), Host = saved.Host, TcpPort = saved.TcpPort, TcpConnectTimeoutMilliseconds = saved.TcpConnectTimeoutMilliseconds,
            TcpResponseTimeoutMilliseconds = saved.TcpResponseTimeoutMilliseconds, TcpRequestIntervalMilliseconds = saved.TcpRequestIntervalMilliseconds, TcpNoDelay = saved.TcpNoDelay, TcpKeepAlive = saved.TcpKeepAlive, AutoReconnect = saved.AutoReconnect,
            ReconnectDelayMilliseconds = saved.ReconnectDelayMilliseconds, MaximumReconnectAttempts = saved.MaximumReconnectAttempts, SerialPortName = saved.SerialPortName,
            BaudRate = saved.BaudRate, Parity = saved.Parity, DataBits = saved.DataBits, StopBits = saved.StopBits, ResponseTimeoutMilliseconds = saved.ResponseTimeoutMilliseconds,
            WriteTimeoutMilliseconds = saved.WriteTimeoutMilliseconds, RequestIntervalMilliseconds = saved.RequestIntervalMilliseconds, Handshake = Enum.Parse<SerialHandshake>(saved.Handshake, true),
            DtrEnable = saved.DtrEnable, RtsEnable = saved.RtsEnable, ReadBufferSize = saved.ReadBufferSize, WriteBufferSize = saved.WriteBufferSize
        };
        foreach (var task in saved.Tasks)
            device.Tasks.Add(RestoreTask(task, device, task.UnitId, task.Name));
        return device;
    }

    private PollingTaskViewModel RestoreTask(WorkspacePollingTask saved, DeviceViewModel device, string unitId, string name, bool copy = true)
    {
        var task = new PollingTaskViewModel(name, device, _confirmation, AddEvent, CheckCapabilityForOperation, OnAlarmTransition, _telemetry);
        // `UnitId` and `Name` are assigned after `RestoreConfiguration`, so the caller's values
        // override whatever the snapshot holds.
        task.RestoreConfiguration(saved, copy);
        task.UnitId = unitId;
        task.Name = name;
        return task;
    }

    /// <summary>
    /// Appends -2, -3, … until no device name matches case-insensitively. For example, if "Device
    /// 1-copy" exists, the result is "Device 1-copy-2".
    /// </summary>
    private string UniqueDeviceName(string proposed)
    {
        var name = proposed;
        var suffix = 2;
        while (Devices.Any(device => string.Equals(device.Name, name, StringComparison.OrdinalIgnoreCase)))
            name = $"{proposed}-{suffix++}";
        return name;
    }

    private async Task RemoveTaskAsync()
    {
        // Needs both a selected group and a selected device, and removes the group from that
        // device's list.
        if (SelectedTask is not { } task || SelectedDevice is not { } device)
            return;

        await task.DisposeAsync();
        _ = device.Tasks.Remove(task);
        if (ReferenceEquals(_lastSelectedTasks.GetValueOrDefault(device), task))
            _ = _lastSelectedTasks.Remove(device);
        // Clears any station memory of this device that still points at the removed group.
        foreach (var key in _lastSelectedStationTasks.Keys.Where(key => ReferenceEquals(key.Device, device) && ReferenceEquals(_lastSelectedStationTasks[key], task)).ToArray())
            _ = _lastSelectedStationTasks.Remove(key);
        SelectedTask = GetPreferredTask(device);
        ResetNavigationSelection();
        RebuildNavigationTree();
        AddEvent("WORKSPACE", AppLanguageManager.Format("已删除数据窗口 {0}", "Data window deleted: {0}", task.Name));
        RefreshCommands();
    }

    public void SelectNavigationNode(NavigationNodeViewModel node)
    {
        if (node is null)
            return;
        // The key is recorded even for nodes that match no case below. Those only trigger the
        // context refresh.
        _selectedNavigationKey = node.Key;
        switch (node.Kind)
        {
            // Selecting a device node clears the station filter, so Add Task falls back to the
            // group's default unit id.
            case NavigationNodeKind.Device when node.Device is not null:
                _selectedStationUnitId = null;
                SelectDeviceAndTask(node.Device, GetPreferredTask(node.Device));
                break;
            case NavigationNodeKind.Station when node.Device is not null && node.UnitId is not null:
                // Keeps the station's unit id so Add Task creates the group under this station.
                _selectedStationUnitId = node.UnitId;
                SelectDeviceAndTask(node.Device, GetPreferredStationTask(node.Device, node.UnitId));
                break;
            case NavigationNodeKind.RegisterGroup when node.Task is not null:
                _selectedStationUnitId = null;
                SelectDeviceAndTask(node.Task.Device, node.Task);
                break;
        }

        RefreshInteractionContext();
    }

    private void SelectDeviceAndTask(DeviceViewModel device, PollingTaskViewModel? task)
    {
        if (!ReferenceEquals(SelectedDevice, device))
            SelectedDevice = device;
        SelectedTask = task;
    }

    /// <summary>
    /// A remembered group counts only while it is still in `device.Tasks`. Otherwise the first
    /// group, or null, is used.
    /// </summary>
    private PollingTaskViewModel? GetPreferredTask(DeviceViewModel? device) => device is null
        ? null
        : _lastSelectedTasks.TryGetValue(device, out var remembered) && device.Tasks.Contains(remembered)
            ? remembered
            : device.Tasks.FirstOrDefault();

    /// <summary>
    /// Also requires the remembered group to still carry this unit id, because a group's `UnitId`
    /// can be reassigned.
    /// </summary>
    private PollingTaskViewModel? GetPreferredStationTask(DeviceViewModel device, string unitId) => _lastSelectedStationTasks.TryGetValue((device, unitId), out var remembered) && device.Tasks.Contains(remembered) && remembered.UnitId == unitId
        ? remembered
        : device.Tasks.FirstOrDefault(candidate => candidate.UnitId == unitId);

    public void RefreshNavigationTree() => RebuildNavigationTree();

    private void RebuildNavigationTree()
    {
        // Captured before `Clear`, because the old nodes are gone afterwards.
        CaptureNavigationState();
        NavigationRoots.Clear();

        var devices = Devices.ToList();
        var hasSelection = false;
        foreach (var device in devices)
        {
            // Fallback selection is offered only until some device subtree already holds a
            // selected node, so at most one group is force-selected.
            var deviceNode = BuildDeviceNode(device, "root", allowFallbackSelection: !hasSelection);
            NavigationRoots.Add(deviceNode);
            hasSelection |= FlattenNavigation([deviceNode]).Any(node => node.IsSelected);
        }
    }

    private NavigationNodeViewModel BuildDeviceNode(DeviceViewModel device, string sectionKey, bool allowFallbackSelection)
    {
        var deviceIndex = Devices.IndexOf(device);
        // Keys are positional, for example "root/device:1/station:3/task:0". Removing a device or
        // group shifts the keys of the entries after it.
        var deviceKey = $"{sectionKey}/device:{deviceIndex}";
        var deviceNode = CreateNavigationNode(deviceKey, NavigationNodeKind.Device, device.Name, device, null, null, ReferenceEquals(device, SelectedDevice));
        // Stations are sorted numerically by unit id. Ids that do not parse sort last, and groups
        // keep their `device.Tasks` order within a station.
        var stations = device.Tasks.GroupBy(task => task.UnitId).OrderBy(group => int.TryParse(group.Key, out var id) ? id : int.MaxValue);
        foreach (var station in stations)
        {
            var stationKey = deviceKey + "/station:" + station.Key;
            var stationNode = CreateNavigationNode(stationKey, NavigationNodeKind.Station, "从站 " + station.Key, device, null, station.Key, station.Any(task => ReferenceEquals(task, SelectedTask)));
            foreach (var task in station)
            {
                // The index comes from the whole `device.Tasks` list, not from the position within
                // the station.
                var taskKey = $"{stationKey}/task:{device.Tasks.IndexOf(task)}";
                var taskNode = CreateNavigationNode(taskKey, NavigationNodeKind.RegisterGroup, task.Name, device, task, station.Key, defaultExpanded: false);
                // Marks the selected group, records its key, expands its device and station, and
                // stops any further fallback selection in this device.
                if (allowFallbackSelection && ReferenceEquals(task, SelectedTask))
                {
                    taskNode.IsSelected = true;
                    _selectedNavigationKey = taskKey;
                    deviceNode.IsExpanded = true;
                    stationNode.IsExpanded = true;
                    allowFallbackSelection = false;
                }
                stationNode.Children.Add(taskNode);
            }
            deviceNode.Children.Add(stationNode);
        }
        return deviceNode;
    }
}
