/*
 * Opens a saved workspace project, possibly recovered from a backup, and replaces the view model's
 * whole live state with it. Device modes and handshakes are checked first, then any bus scan is
 * stopped and awaited, the old devices are disposed and every cache, selection, scan, traffic and
 * alarm list is cleared. Devices and their polling tasks are then rebuilt from the file, toolbar
 * flags and selection are restored, and status, an event log entry and telemetry are emitted.
 * Navigation and commands are refreshed last, after the new state is complete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Renvatec.Application;
using Renvatec.Domain;
using Renvatec.Presentation.Wpf.Localization;

namespace Renvatec.Presentation.Wpf;

public sealed partial class MainViewModel : BindableBase, IAsyncDisposable
{
    public async Task<WorkspaceLayout> OpenProjectAsync(string path)
    {
        // The result can carry a project read from a backup copy; its LoadedFromBackup flag picks
        // the status text further down.
        WorkspaceProjectLoadResult loadResult = await _projectStore.LoadWithRecoveryAsync(path);
        WorkspaceProject project = loadResult.Project;
        // Enum.Parse throws on an unknown mode or handshake name; every device is parsed here, before
        // the current workspace is torn down, so such a file leaves the open project as it was.
        foreach (WorkspaceDevice device in project.Devices)
        {
            Enum.Parse<ConnectionMode>(device.ConnectionMode);
            Enum.Parse<SerialHandshake>(device.Handshake, ignoreCase: true);
        }
        // The scan is cancelled and then awaited, so it has finished before the devices and scan
        // results it could touch are disposed and cleared.
        CancelActiveScan();
        await WaitForBusScanAsync();
        // Each old device is disposed and awaited in turn, and only then is the collection
        // emptied.
        foreach (DeviceViewModel existing in Devices.ToArray())
        {
            await existing.DisposeAsync();
        }

        // Every per-device cache and selection is cleared, so no entry can point at a disposed
        // device or a stale navigation key.
        Devices.Clear();
        _lastSelectedTasks.Clear();
        _lastSelectedStationTasks.Clear();
        _expandedNavigationKeys.Clear();
        _knownNavigationKeys.Clear();
        _selectedNavigationKey = null;
        SelectedDevice = null;
        ScanResults.Clear();
        BusScanResultDevice = null;
        BusScanProgressDevice = null;
        ClearTraffic();
        AlarmEvents.Clear();
        _activeAlarmEvents.Clear();
        AlarmView.Refresh();
        foreach (WorkspaceDevice device in project.Devices)
        {
            // Both enum parses were already checked above, so they cannot throw here.
            DeviceViewModel item = new DeviceViewModel(device.Name, AddEvent, OnTraffic, null)
            {
                Mode = Enum.Parse<ConnectionMode>(device.ConnectionMode),
                Host = device.Host,
                TcpPort = device.TcpPort,
                TcpConnectTimeoutMilliseconds = device.TcpConnectTimeoutMilliseconds,
                TcpResponseTimeoutMilliseconds = device.TcpResponseTimeoutMilliseconds,
                TcpRequestIntervalMilliseconds = device.TcpRequestIntervalMilliseconds,
                TcpNoDelay = device.TcpNoDelay,
                TcpKeepAlive = device.TcpKeepAlive,
                AutoReconnect = device.AutoReconnect,
                ReconnectDelayMilliseconds = device.ReconnectDelayMilliseconds,
                MaximumReconnectAttempts = device.MaximumReconnectAttempts,
                SerialPortName = device.SerialPortName,
                BaudRate = device.BaudRate,
                Parity = device.Parity,
                DataBits = device.DataBits,
                StopBits = device.StopBits,
                ResponseTimeoutMilliseconds = device.ResponseTimeoutMilliseconds,
                WriteTimeoutMilliseconds = device.WriteTimeoutMilliseconds,
                RequestIntervalMilliseconds = device.RequestIntervalMilliseconds,
                Handshake = Enum.Parse<SerialHandshake>(device.Handshake, ignoreCase: true),
                DtrEnable = device.DtrEnable,
                RtsEnable = device.RtsEnable,
                ReadBufferSize = device.ReadBufferSize,
                WriteBufferSize = device.WriteBufferSize,
            };
            Devices.Add(item);
            foreach (WorkspacePollingTask task in device.Tasks)
            {
                item.Tasks.Add(RestoreTask(task, item, task.UnitId, task.Name, false));
            }
        }
        // Counters start after what was loaded; for example, 3 devices with 2, 4 and 1 tasks give
        // a device number of 4 and a task number of 8.
        _deviceNumber = Devices.Count + 1;
        _taskNumber = Devices.Sum(device => device.Tasks.Count) + 1;
        ShowFileToolbar = project.Layout.ShowFileToolbar;
        ShowConnectionToolbar = project.Layout.ShowConnectionToolbar;
        ShowRunToolbar = project.Layout.ShowRunToolbar;
        ShowRecordToolbar = project.Layout.ShowRecordToolbar;
        ShowPointTableToolbar = project.Layout.ShowPointTableToolbar;
        IsCompactToolbar = project.Layout.IsCompactToolbar;
        ShowPointAnalysisView = project.Layout.ShowPointAnalysisView;
        // ElementAtOrDefault yields null for an out-of-range index, so index 5 with 3 devices
        // falls back to the first device; with no devices the selection stays null.
        SelectedDevice = Devices.ElementAtOrDefault(project.Layout.SelectedDeviceIndex) ?? Devices.FirstOrDefault();
        // The same fallback applies to tasks, and a null device leaves the task null.
        SelectedTask = SelectedDevice?.Tasks.ElementAtOrDefault(project.Layout.SelectedTaskIndex) ?? SelectedDevice?.Tasks.FirstOrDefault();
        // The path is resolved against the current directory, but the status text shows only the
        // file name.
        CurrentProjectPath = Path.GetFullPath(path);
        ProjectStatus = AppLanguageManager.Format("已打开 · {0} · 安全状态", "Opened · {0} · Safe state", Path.GetFileName(path));
        if (loadResult.LoadedFromBackup)
        {
            // This replaces the status set just above.
            ProjectStatus = AppLanguageManager.Format("主工程损坏，已恢复备份 · {0} · 安全状态", "Primary project damaged; backup recovered · {0} · Safe state", Path.GetFileName(path));
        }
        AddEvent("PROJECT", AppLanguageManager.Format("已打开工程：全部连接断开、轮询停止、写入保护开启 · {0}", "Project opened: all devices disconnected, polling stopped, write protection enabled · {0}", CurrentProjectPath));
        // Only bucketed counts are sent, not exact device or task numbers.
        _telemetry.Track("project.opened", new Dictionary<string, object>
        {
            ["result"] = "success",
            ["deviceCountBucket"] = CountBucket(Devices.Count),
            ["taskCountBucket"] = CountBucket(Devices.Sum(device => device.Tasks.Count))
        });
        // The tree is rebuilt only after devices, selection and the cleared navigation keys are
        // all in place.
        RebuildNavigationTree();
        RefreshCommands();
        // Returns the saved layout object; of its contents, only the toolbar and view flags and
        // the selection indexes are applied here.
        return project.Layout;
    }
}
