/*
 * Keeps one editor row per data row of a polling task and a filtered VisibleRows collection for
 * display. Refresh reconciles Rows with Task.DataRows by PointId, reusing editors and moving them
 * into data-row order. RefreshFilters then rebuilds VisibleRows in the same order using only
 * removes, inserts and moves. Search-text and relevant row changes are throttled through a timer,
 * while the two toggle filters refresh immediately. Edits go back through Task.ApplyPointChanges
 * keyed by point id.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Threading;
using Renvatec.Application;
using Renvatec.Presentation.Wpf.Localization;

namespace Renvatec.Presentation.Wpf;

/// <summary>单个 Device/Function 的参数列表模型。</summary>
public sealed class ParameterListModel : BindableBase
{
    private string _status = "";
    private string _searchText = "";
    private bool _statusIsError;
    private bool _abnormalOnly;
    private bool _favoritesOnly;
    /// <summary>
    /// Started by RequestFilterRefresh only when idle and stopped by RefreshFilters, so a burst of
    /// changes produces one refresh 150 ms after the first change.
    /// </summary>
    private readonly DispatcherTimer _filterTimer;

    public PollingTaskViewModel Task { get; }
    public ObservableCollection<ParameterRowEditor> Rows { get; } = [];
    public ParameterRowEditor Defaults { get; }
    /// <summary>
    /// This row stays visible even when it stops matching, so an edit in progress does not
    /// disappear.
    /// </summary>
    internal ParameterRowEditor? ActiveEditingRow { get; set; }
    public string SearchText
    {
        get => _searchText;
        set { if (Set(ref _searchText, value)) RequestFilterRefresh(); }
    }
    /// <summary>仅显示配置异常的点位。</summary>
    public bool AbnormalOnly
    {
        get => _abnormalOnly;
        set { if (Set(ref _abnormalOnly, value)) RefreshFilters(); }
    }
    /// <summary>仅显示收藏点位。</summary>
    public bool FavoritesOnly
    {
        get => _favoritesOnly;
        set { if (Set(ref _favoritesOnly, value)) RefreshFilters(); }
    }
    public ObservableCollection<ParameterRowEditor> VisibleRows { get; } = [];
    public bool HasFilters => !string.IsNullOrWhiteSpace(SearchText) || AbnormalOnly || FavoritesOnly;
    public bool HasNoMatches => VisibleRows.Count == 0;
    public string VisibleCountText => Localization.AppLanguageManager.Format("显示 {0} / {1} 个点位", "Showing {0} of {1} points", VisibleRows.Count, Rows.Count);
    public string NoMatchesText => Rows.Count == 0 ? Localization.AppLanguageManager.Format("当前分组暂无点位", "No points in this group") : Localization.AppLanguageManager.Format("没有匹配的点位，可清除筛选后查看全部。", "No matching points. Clear the filters to view all points.");
    /// <summary>
    /// Assigning through the setter always marks the text as an error, which selects the red brush.
    /// </summary>
    public string InlineStatusText { get => _status; set => ReportInlineStatus(value, true); }
    public string InlineStatusBrush => _statusIsError ? "#C5221F" : "#147D64";
    public IReadOnlyList<ParameterRowEditor> SelectedRows { get; set; } = [];

    internal void ReportInlineStatus(string text, bool isError = false) { _statusIsError = isError; Set(ref _status, text, nameof(InlineStatusText)); OnPropertyChanged(nameof(InlineStatusBrush)); }

    public ParameterListModel(PollingTaskViewModel task)
    {
        Task = task;
        Defaults = new(this, null);
        _filterTimer = new(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(150) };
        _filterTimer.Tick += (_, _) => RefreshFilters();
        // An empty property name means every property changed, so it also triggers a full refresh.
        task.PropertyChanged += (_, e) => { if (e.PropertyName is "" or nameof(PollingTaskViewModel.PointNames) or nameof(PollingTaskViewModel.IsRegisterTask)) Refresh(); };
        Refresh();
    }

    public string SourceKey => $"{Task.WindowId}/{Task.UnitId}/{Task.SelectedFunction.Function}";

    public void ApplyMany(IEnumerable<ParameterRowEditor> rows, PointSettings? settings)
    {
        try
        {
            // Default rows are skipped, and an empty selection returns without touching the task.
            var editable = rows.Where(r => !r.IsDefault).ToArray();
            if (editable.Length == 0) return;
            // When settings is null, each row gets its own new PointSettings. A duplicate PointId
            // makes ToDictionary throw ArgumentException, which the handler below reports.
            Task.ApplyPointChanges(editable.ToDictionary(r => r.PointId, _ => settings ?? new PointSettings()));
            InlineStatusText = "";
        }
        catch (Exception ex) when (ex is ArgumentException or OverflowException) { InlineStatusText = Localization.AppLanguageManager.T(ex.Message); }
    }

    /// <summary>同步设备返回的轮询点位；行顺序与数据行保持一致。</summary>
    public void Refresh()
    {
        Defaults.Refresh();
        var active = Task.DataRows.Select(r => r.PointId).ToHashSet();
        // Stale editors are unsubscribed and detached before removal so they stop requesting
        // filter refreshes.
        foreach (var row in Rows.Where(r => !active.Contains(r.PointId)).ToArray()) { row.PropertyChanged -= RowChanged; row.Detach(); Rows.Remove(row); }
        var existing = Rows.ToDictionary(r => r.PointId);
        for (var index = 0; index < Task.DataRows.Count; index++)
        {
            var item = Task.DataRows[index];
            if (!existing.TryGetValue(item.PointId, out var row))
            {
                row = new ParameterRowEditor(this, item);
                row.PropertyChanged += RowChanged;
                // Earlier positions are already in order, so inserting at the index is in range.
                // For example, Rows [A,C] with data [A,B,C] inserts B at 1.
                Rows.Insert(index, row);
            }
            else
            {
                // Reused editors are moved into data-row order and rebound to the current data
                // row.
                if (Rows.IndexOf(row) != index) Rows.Move(Rows.IndexOf(row), index);
                row.Rebind(item);
            }
        }
        RefreshFilters();
    }

    /// <summary>
    /// Only changes that can alter filter results request a refresh.
    /// </summary>
    private void RowChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) { if (e.PropertyName is "" or nameof(ParameterRowEditor.Name) or nameof(ParameterRowEditor.Address) or nameof(ParameterRowEditor.IsFavorite) or nameof(ParameterRowEditor.IsAbnormal)) RequestFilterRefresh(); }

    internal void RequestFilterRefresh()
    {
        if (!_filterTimer.IsEnabled) _filterTimer.Start();
    }

    /// <summary>清除全部筛选，保留当前 Device/Function 与完整参数列表。</summary>
    public void ClearFilters()
    {
        // Fields are set directly so the setters do not each trigger a refresh; a single
        // RefreshFilters runs at the end and also cancels any pending timer tick.
        _searchText = "";
        _abnormalOnly = _favoritesOnly = false;
        OnPropertyChanged(nameof(SearchText));
        OnPropertyChanged(nameof(AbnormalOnly));
        OnPropertyChanged(nameof(FavoritesOnly));
        RefreshFilters();
    }

    /// <summary>按最新模型重建筛选视图。</summary>
    public void RefreshFilters()
    {
        _filterTimer.Stop();
        // A null separator splits on whitespace. Every term must match, case-insensitively, the
        // name, the address text or the source's numeric address. For example, "temp 40" needs
        // both terms to match.
        var terms = SearchText.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Because && binds tighter than ||, the active row and rows with a field being edited
        // bypass all filters.
        var matching = Rows.Where(row => row == ActiveEditingRow || row.AllFields.Any(field => field.IsEditing) || (!AbnormalOnly || row.IsAbnormal) && (!FavoritesOnly || row.IsFavorite) && terms.All(term => row.Name.Contains(term, StringComparison.OrdinalIgnoreCase) ||
            row.Address.Contains(term, StringComparison.OrdinalIgnoreCase) || row.Source?.Address.ToString(CultureInfo.InvariantCulture).Contains(term, StringComparison.OrdinalIgnoreCase) == true)).ToArray();
        var matchingIds = matching.Select(row => row.PointId).ToHashSet();
        // Non-matching rows are removed first, so the loop below only needs inserts and moves to
        // make VisibleRows equal matching in order.
        foreach (var row in VisibleRows.Where(row => !matchingIds.Contains(row.PointId)).ToArray()) VisibleRows.Remove(row);
        for (var index = 0; index < matching.Length; index++)
        {
            var row = matching[index];
            if (index < VisibleRows.Count && ReferenceEquals(VisibleRows[index], row)) continue;
            var current = VisibleRows.IndexOf(row);
            if (current < 0) VisibleRows.Insert(index, row); else VisibleRows.Move(current, index);
        }
        OnPropertyChanged(nameof(VisibleCountText));
        OnPropertyChanged(nameof(HasFilters));
        OnPropertyChanged(nameof(HasNoMatches));
        OnPropertyChanged(nameof(NoMatchesText));
    }

    public void ApplySelectedField(string key, PointSetting setting)
    {
        // Each selected non-default row's current settings are copied with one key replaced.
        // Single requires exactly one data row per selected point id.
        var changes = SelectedRows.Where(r => !r.IsDefault).ToDictionary(r => r.PointId, r =>
            ParameterRowEditor.Replace(Task.DataRows.Single(p => p.PointId == r.PointId).Definition.Settings, key, setting));
        if (changes.Count > 0) Task.ApplyPointChanges(changes);
    }
}
