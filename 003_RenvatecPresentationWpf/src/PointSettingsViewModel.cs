/*
 * Drives the point settings dialog for one or more data rows of a polling task. It wraps a
 * PointConfigurationEditorViewModel seeded with the rows' settings and rebuilds the preview each
 * time the editor raises Changed. The rebuild patches every row's settings, has the task preview
 * the changes and the first row's parse candidates, and sets the preview text and CanApply. Both
 * the preview and Apply first check that the task's configuration revision still matches the one
 * captured at construction.
 */
using System.Collections.ObjectModel;
using System.Windows;
using Renvatec.Application;
using Renvatec.Protocol;
using Renvatec.Presentation.Wpf.Localization;

namespace Renvatec.Presentation.Wpf;

public sealed class PointSettingsViewModel : BindableBase
{
    private readonly PollingTaskViewModel _task;
    private readonly DataRow[] _rows;
    private readonly long _revision;
    private bool _canApply;
    private PointParseResult? _selectedCandidate;
    private string _previewText = "";

    public ObservableCollection<PointParseResult> Candidates { get; } = [];
    public PointSettingsViewModel(PollingTaskViewModel task, DataRow[] rows)
    {
        _task = task;
        _rows = rows;
        // CheckRevision compares against this value, so the dialog stops previewing and applying
        // once the task's configuration has changed.
        _revision = task.ConfigurationRevision;
        Editor = new PointConfigurationEditorViewModel(task.GetPointDefaults(), [.. rows.Select(r => r.Definition.Settings)]);
        Editor.Changed += RefreshPreview;
        RefreshPreview();
    }

    public PointConfigurationEditorViewModel Editor { get; }
    public bool IsSingle => _rows.Length == 1;
    public string TargetText => _rows.Length == 1 ? _rows[0].Name : "批量配置 {0} 个参数".Format("Configure {0} points", _rows.Length);
    public string RangeText => string.Join("; ", _rows.Select(r => $"{r.Name}: {r.DisplayAddressRange}"));
    public string PreviewText { get => _previewText; private set => Set(ref _previewText, value); }
    public bool CanApply { get => _canApply; private set => Set(ref _canApply, value); }
    public PointParseResult? SelectedCandidate { get => _selectedCandidate; set => Set(ref _selectedCandidate, value); }

    /// <summary>
    /// Gives one patched PointSettings per row, keyed by PointId; a duplicate PointId makes
    /// ToDictionary throw ArgumentException, which RefreshPreview catches.
    /// </summary>
    private Dictionary<Guid, PointSettings> Changes() => _rows.ToDictionary(r => r.PointId, r => Editor.Patch(r.Definition.Settings));
    private void CheckRevision()
    {
        // An ArgumentException here lands in RefreshPreview's catch, which shows the message and
        // disables Apply.
        if (_task.ConfigurationRevision != _revision) throw new ArgumentException("配置已变化，请关闭后重新打开设置。");
    }

    public void RefreshPreview()
    {
        try {
            CheckRevision();
            var changes = Changes();
            var preview = _task.PreviewPointChanges(changes, _rows.Select(r => r.Definition));
            // Only the first row drives the candidates and the value text; the other rows count
            // only in the affected total and the merge list.
            var first = PointConfiguration.Resolve(_task.GetPointDefaults(), changes[_rows[0].PointId]);
            var previous = SelectedCandidate?.Key;
            Candidates.Clear();
            foreach (var p in _task.PreviewParses(_rows[0], first)) Candidates.Add(p);
            // The engineering candidate matches the resolved data type, and a candidate with a
            // null order matches any order.
            var engineering = Candidates.FirstOrDefault(p => p.DataType == first.DataType && (p.ByteOrder is null || p.ByteOrder == first.ByteOrder));
            // After the rebuild, the previous choice is kept by Key; otherwise the engineering
            // candidate is selected.
            SelectedCandidate = Candidates.FirstOrDefault(p => p.Key == previous) ?? engineering;
            PreviewText = "预览：{0}；工程值 {1} {2}；下限 {3}，上限 {4}。影响 {5} 个参数。".Format("Preview: {0}; value {1} {2}; low {3}, high {4}. Affects {5} points.", first.ParseLabel, engineering?.EngineeringValue ?? "等待有效数据".T(), first.Unit, first.LowAlarm?.ToString() ?? "关闭".Format("Disabled"), first.HighAlarm?.ToString() ?? "关闭".Format("Disabled"), _rows.Length);
            if (preview.Merged.Count > 0) PreviewText += "\n" + "合并未编辑的默认点位：{0}".Format("Merge untouched default points: {0}", string.Join(", ", preview.Merged.Select(p => p.ProtocolAddress)));
            // A batch can be applied only once the parse block or at least one field is selected;
            // single and defaults edits are always applicable.
            CanApply = !Editor.IsBatch || Editor.ParseSelected || Editor.Fields.Any(f => f.Selected);
        }
        catch (Exception ex) when (ex is ArgumentException or OverflowException) { PreviewText = ex.Message.T(); CanApply = false; }
    }

    public void Apply()
    {
        // Apply does not catch, so a stale revision reaches the caller as an ArgumentException.
        CheckRevision();
        _task.ApplyPointChanges(Changes(), _rows.Select(r => r.Definition));
    }
    public void AdoptSelected()
    {
        var candidate = SelectedCandidate;
        // Missing or unavailable candidates are ignored; otherwise AdoptParse raises Changed,
        // which refreshes the preview.
        if (candidate is { IsAvailable: true })
            Editor.AdoptParse(candidate.DataType, candidate.ByteOrder);
    }
}
