/*
 * Supplies the WPF binding layer: a change-notifying base class, view models for alarm events and
 * navigation tree nodes, and two ICommand implementations. The alarm and navigation view models
 * derive from BindableBase. They raise PropertyChanged by hand for computed properties, which have
 * no setters of their own. Navigation nodes compute every status and badge value on read from the
 * device and polling-task view models they hold, so the owner must call RefreshStatus after those
 * change. AsyncCommand disables itself while its task runs.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using Renvatec.Application;




using Renvatec.Presentation.Wpf.Localization;

namespace Renvatec.Presentation.Wpf;

public abstract class BindableBase : System.ComponentModel.INotifyPropertyChanged
{
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Compares with the default equality comparer and, only when the value differs, stores it and
    /// notifies under the caller's property name. The bool result lets callers raise notifications
    /// for dependent properties only on a real change.
    /// </summary>
    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(name));
    }
}

/// <summary>
/// Wraps one AlarmNotification. Value, end reason, quality and the recovery and acknowledgement
/// times are held locally so they can change later, while the other properties read straight from
/// the notification.
/// </summary>
public sealed class AlarmEventViewModel : BindableBase
{
    private AlarmNotification _alarm;
    private DateTimeOffset? _recoveredAt;
    private DateTimeOffset? _acknowledgedAt;
    private string _value;
    private string _endReason;
    private Renvatec.Domain.DataQuality _quality;

    /// <summary>
    /// A new event starts with no recovery or acknowledgement time and an empty end reason, so it
    /// is active and unacknowledged.
    /// </summary>
    public AlarmEventViewModel(AlarmNotification notification)
    {
        _alarm = notification;
        _value = _alarm.Value;
        _endReason = "";
        _quality = _alarm.Quality;
    }

    public string Key => _alarm.Key;
    public DateTimeOffset OccurredAt => _alarm.Timestamp;
    public DateTimeOffset? RecoveredAt
    {
        get => _recoveredAt;
        // State depends on RecoveredAt, so it is re-notified only when the timestamp actually
        // changed.
        private set { if (Set(ref _recoveredAt, value)) OnPropertyChanged(nameof(State)); }
    }
    public DateTimeOffset? AcknowledgedAt
    {
        get => _acknowledgedAt;
        // The literal names the computed IsAcknowledged property, which has no setter to notify
        // for itself.
        private set { if (Set(ref _acknowledgedAt, value)) OnPropertyChanged("IsAcknowledged"); }
    }
    public bool IsAcknowledged => AcknowledgedAt is not null;
    public string Device => _alarm.Device;
    public string Window => _alarm.Window;
    public string Point => _alarm.Point;
    public string Address => _alarm.Address;
    public string Value { get => _value; private set => Set(ref _value, value); }
    public string Unit => _alarm.Unit;
    public string ConfigurationVersion => _alarm.ConfigurationVersion;
    /// <summary>
    /// Picks LowAlarm for a Low level and HighAlarm for every other level, and formats it with the
    /// invariant culture so the decimal separator ignores the user's locale. A missing threshold
    /// yields an empty string; for example, a High level with HighAlarm 80.5 gives "80.5".
    /// </summary>
    public string Threshold => (_alarm.Level == AlarmLevel.Low ? _alarm.LowAlarm : _alarm.HighAlarm)?.ToString(CultureInfo.InvariantCulture) ?? "";
    public Guid PointId => _alarm.PointId;
    public string EndReason { get => _endReason; private set => Set(ref _endReason, value); }
    /// <summary>
    /// These labels are literals and are not passed through AppLanguageManager.
    /// </summary>
    public string Level => _alarm.Level switch
    {
        AlarmLevel.Low => "低限",
        AlarmLevel.High => "高限",
        _ => "正常"
    };
    public bool IsActive => RecoveredAt is null;
    public string State
    {
        get
        {
            // Recovered events split on whether an end reason was given, and active events on
            // whether quality is Good. For example, Recover(t, "12") gives the first label, while
            // Recover(t, "12", "manual") gives the second.
            if (!IsActive) return string.IsNullOrEmpty(EndReason) ? "已恢复" : "已结束";
            return _quality == Renvatec.Domain.DataQuality.Good ? "活动" : "活动，数据不可用";
        }
    }

    /// <summary>
    /// Has no equality check, so State is notified on every call.
    /// </summary>
    public void SetQuality(Renvatec.Domain.DataQuality quality)
    {
        _quality = quality;
        OnPropertyChanged(nameof(State));
    }

    /// <summary>
    /// Value and EndReason are assigned before RecoveredAt, so the State notification fired by
    /// RecoveredAt's setter already sees the new reason. A second call overwrites the timestamp,
    /// value and reason.
    /// </summary>
    public void Recover(DateTimeOffset timestamp, string value, string reason = "")
    {
        Value = value;
        EndReason = reason;
        RecoveredAt = timestamp;
        OnPropertyChanged(nameof(IsActive));
        OnPropertyChanged(nameof(State));
    }

    public void Acknowledge(DateTimeOffset timestamp)
    {
        // The ??= keeps the first acknowledgement time, so later calls change nothing and raise no
        // notification.
        AcknowledgedAt ??= timestamp;
    }
}

public enum NavigationNodeKind { Section, Device, Station, RegisterGroup }

/// <summary>
/// One node of the navigation tree. Kind decides which of Device, Task and UnitId the computed
/// status properties consult.
/// </summary>
public sealed class NavigationNodeViewModel : BindableBase
{
    private bool _isExpanded;
    private bool _isSelected;

    public NavigationNodeViewModel(string key, NavigationNodeKind kind, string name, DeviceViewModel? device, PollingTaskViewModel? task, string unitId)
    {
        Key = key;
        Kind = kind;
        Name = name;
        Device = device;
        Task = task;
        UnitId = unitId;
    }

    public string Key { get; }
    public NavigationNodeKind Kind { get; }
    public string Name { get; }
    public DeviceViewModel? Device { get; }
    public PollingTaskViewModel? Task { get; }
    public string UnitId { get; }
    public ObservableCollection<NavigationNodeViewModel> Children { get; } = new();
    public bool IsExpanded { get => _isExpanded; set => Set(ref _isExpanded, value); }
    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }

    /// <summary>
    /// Arm order matters: Section always wins, then an alarm overrides the connection or polling
    /// state. HasActiveAlarm is false for Device nodes, so they always show their connection state.
    /// </summary>
    public string StatusGlyph => Kind switch
    {
        NavigationNodeKind.Section => "",
        _ when HasActiveAlarm => "!",
        NavigationNodeKind.Device => Device?.IsConnected == true ? "●" : "○",
        NavigationNodeKind.Station => StationTasks.Any(task => task.IsPolling) ? "●" : "○",
        NavigationNodeKind.RegisterGroup => Task?.IsPolling == true ? "●" : "○",
        _ => "○"
    };

    public string StatusBrush => Kind switch
    {
        NavigationNodeKind.Section => "Transparent",
        _ when HasActiveAlarm => "#B7791F",
        NavigationNodeKind.Device => Device?.IsConnected == true ? "#147D64" : "#E53935",
        NavigationNodeKind.Station => StationTasks.Any(task => task.IsPolling) ? "#147D64" : "#7A8793",
        NavigationNodeKind.RegisterGroup => Task?.IsPolling == true ? "#147D64" : "#7A8793",
        _ => "#7A8793"
    };

    /// <summary>
    /// Unlike the glyph, a Device node's text ignores alarms. For example, a station with three
    /// tasks, two polling and no alarm, gives "2/3 polling" in English.
    /// </summary>
    public string StatusText => Kind switch
    {
        NavigationNodeKind.Section => "",
        NavigationNodeKind.Device => Device?.IsConnected == true ? "已连接" : "未连接",
        NavigationNodeKind.Station when HasActiveAlarm => AppLanguageManager.Format("{0}组 · 报警", "{0} groups · Alarm", StationTasks.Count),
        NavigationNodeKind.Station when StationTasks.Any(task => task.IsPolling) => AppLanguageManager.Format("{0}/{1} 轮询", "{0}/{1} polling", StationTasks.Count(task => task.IsPolling), StationTasks.Count),
        NavigationNodeKind.Station => AppLanguageManager.Format("{0}组", "{0} groups", StationTasks.Count),
        NavigationNodeKind.RegisterGroup when HasActiveAlarm => "报警",
        NavigationNodeKind.RegisterGroup when Task is { IsRecording: true, IsPolling: true } => "轮询 · REC",
        NavigationNodeKind.RegisterGroup when Task?.IsRecording == true => "REC",
        NavigationNodeKind.RegisterGroup when Task?.IsPolling == true => "轮询中",
        _ => "已停止"
    };

    /// <summary>
    /// A register group's badge reuses StatusText, so both show the same words.
    /// </summary>
    public string BadgeText => Kind switch
    {
        NavigationNodeKind.Station => "ID " + UnitId,
        NavigationNodeKind.RegisterGroup => StatusText,
        _ => ""
    };

    public string BadgeBackground => Kind switch
    {
        NavigationNodeKind.Station => "#1976D2",
        NavigationNodeKind.RegisterGroup when HasActiveAlarm => "#FFF0D9",
        NavigationNodeKind.RegisterGroup when Task?.IsRecording == true => "#EDE7F6",
        NavigationNodeKind.RegisterGroup when Task?.IsPolling == true => "#E5F6EF",
        _ => "#EEF1F4"
    };

    public string BadgeForeground => Kind switch
    {
        NavigationNodeKind.Station => "White",
        NavigationNodeKind.RegisterGroup when HasActiveAlarm => "#A15C00",
        NavigationNodeKind.RegisterGroup when Task?.IsRecording == true => "#6F42C1",
        NavigationNodeKind.RegisterGroup when Task?.IsPolling == true => "#147D64",
        _ => "#68737D"
    };

    public string StatusToolTip => Kind switch
    {
        NavigationNodeKind.Device => Device is null
            ? Name
            : $"{Device.Name} · {AppLanguageManager.T(Device.Status)} · {AppLanguageManager.T(Device.HealthStatus)}",
        NavigationNodeKind.Station => AppLanguageManager.Format("从站 {0} · {1} 个寄存器分组", "Slave {0} · {1} register groups", UnitId, StationTasks.Count),
        NavigationNodeKind.RegisterGroup when Task is not null => AppLanguageManager.Format(
            "{0} · {1} {2} · 数量 {3} · {4}",
            "{0} · {1} {2} · Quantity {3} · {4}",
            Task.Name, AppLanguageManager.T(Task.AddressLabel), Task.Address, Task.Quantity, AppLanguageManager.T(Task.Status)),
        _ => Name
    };

    /// <summary>
    /// Only section and station names go through translation; device and group names are shown as
    /// given.
    /// </summary>
    public string DisplayName => Kind is NavigationNodeKind.Section or NavigationNodeKind.Station
        ? AppLanguageManager.T(Name)
        : Name;

    /// <summary>
    /// Rebuilt on every read by filtering the device's tasks on an exactly matching UnitId, and
    /// empty without a device. One property evaluation may scan Device.Tasks several times.
    /// </summary>
    private List<PollingTaskViewModel> StationTasks => Device?.Tasks.Where(task => task.UnitId == UnitId).ToList() ?? new List<PollingTaskViewModel>();

    /// <summary>
    /// Only AlarmState values exactly "LOW" or "HIGH" count, so any other string, including
    /// lowercase, is no alarm.
    /// </summary>
    private bool HasActiveAlarm => Kind switch
    {
        NavigationNodeKind.RegisterGroup => Task is not null && Task.DataRows.Any(row => row.AlarmState is "LOW" or "HIGH"),
        NavigationNodeKind.Station => StationTasks.Any(task => task.DataRows.Any(row => row.AlarmState is "LOW" or "HIGH")),
        _ => false
    };

    /// <summary>
    /// Notifies only the status-derived properties, not Name or DisplayName. It then recurses, so
    /// one call on a root refreshes the whole subtree.
    /// </summary>
    public void RefreshStatus()
    {
        OnPropertyChanged(nameof(StatusGlyph));
        OnPropertyChanged(nameof(StatusBrush));
        OnPropertyChanged(nameof(StatusText));
        OnPropertyChanged(nameof(BadgeText));
        OnPropertyChanged(nameof(BadgeBackground));
        OnPropertyChanged(nameof(BadgeForeground));
        OnPropertyChanged(nameof(StatusToolTip));
        foreach (var child in Children)
            child.RefreshStatus();
    }
}

/// <summary>
/// Without a canExecute delegate the command is always enabled. CanExecuteChanged fires only when a
/// caller invokes NotifyCanExecuteChanged.
/// </summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;
    public void Execute(object? parameter) => _execute();
    public event EventHandler? CanExecuteChanged;
    public void NotifyCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

public sealed class AsyncCommand : ICommand
{
    private readonly Func<Task> _execute;
    private readonly Func<bool>? _canExecute;
    private bool _running;

    public AsyncCommand(Func<Task> execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
        ExecutionTask = Task.CompletedTask;
    }

    public Task ExecutionTask { get; private set; }

    /// <summary>
    /// _running keeps the command disabled for the whole of a run, whatever canExecute returns.
    /// </summary>
    public bool CanExecute(object? parameter) => !_running && (_canExecute?.Invoke() ?? true);

    /// <summary>
    /// ICommand.Execute returns void, so this is async void. An exception from the task is rethrown
    /// at the await and leaves the method, but finally still clears _running first.
    /// </summary>
    public async void Execute(object? parameter)
    {
        // Execute can be called directly without a prior CanExecute check, so the guard blocks
        // overlapping runs.
        if (!CanExecute(parameter)) return;
        _running = true;
        // Notifying before the work starts lets bound controls disable themselves immediately.
        NotifyCanExecuteChanged();
        try
        {
            // The stored task lets callers await the current run, and it stays the last task after
            // completion. If _execute throws before returning a task, the previous value remains.
            ExecutionTask = _execute();
            await ExecutionTask;
        }
        finally
        {
            _running = false;
            NotifyCanExecuteChanged();
        }
    }

    public event EventHandler? CanExecuteChanged;
    public void NotifyCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
